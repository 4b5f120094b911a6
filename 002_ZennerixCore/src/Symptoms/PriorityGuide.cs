using Zennerix.Core.Changes;

namespace Zennerix.Core.Symptoms;

public static class PriorityGuide
{
    /// <summary>
    /// Matches the 9 fallback in Of. Step treats any priority at or above this as locked.
    /// </summary>
    public const int Lock = 9;

    /// <summary>
    /// Unknown kinds fall back to the boot tiers. Any priority other than 1 or 2 gets the locked or
    /// unchanged label.
    /// </summary>
    public static string Tier(int p, string kind = "boot") => kind switch
    {
        "load"     => p == 1 ? "1순위 · 닫기 추천" : p == 2 ? "2순위 · 안 쓰면 닫기" : "잠금 · 닫지 않음",
        "move"     => p == 1 ? "1순위 · 옮기기 추천" : p == 2 ? "2순위 · 필요 없으면 옮기기" : "잠금 · 옮기지 않음",
        "programs" => p == 1 ? "1순위 · 먼저 확인" : p == 2 ? "2순위 · 다음 확인" : "그대로",
        _          => BootHelper.Tier(p),
    };

    /// <summary>시작 앱 결과 → 같은 우선순위 형태로 (부팅 후보 재사용).</summary>
    public static List<PriorityItem> FromBoot(IEnumerable<BootCandidate> list)
        => list.Select(c => new PriorityItem(c.Priority, c.Entry.Name, c.Reason)).ToList();

    /// <summary>부하 조언 → 우선순위.</summary>
    public static int Of(LoadAdvice a) => a switch { LoadAdvice.Close => 1, LoadAdvice.Ask => 2, _ => Lock };

    /// <summary>이동 조언 → 우선순위.</summary>
    public static int Of(MoveAdvice a) => a switch { MoveAdvice.Move => 1, MoveAdvice.Ask => 2, _ => Lock };

    /// <summary>설정 변경(설치·업데이트)을 우선순위로. 가장 최근 것이 1순위.</summary>
    public static List<PriorityItem> Programs(IEnumerable<ConfigChange> changes, DateTime nowUtc, int max = 10)
        => changes.Where(c => (c.Kind == ChangeKind.ProgramAdded || c.Kind == ChangeKind.ProgramUpdated) && c.IsOpen
                                && c.When <= nowUtc && c.When >= nowUtc.AddDays(-30))
                  .OrderByDescending(c => c.When).Take(max)
                  .Select(c =>
                  {
                      // Items are already within the last 30 days. Up to 7 days old ranks 1 and
                      // older ranks 2; for example, 3 days gives 1 and 10 days gives 2.
                      int p = (nowUtc - c.When).TotalDays <= 7 ? 1 : 2;
                      return new PriorityItem(p, c.Title,
                          $"{c.KindText} {c.When.ToLocalTime():MM-dd} ({Math.Max(0, (int)(nowUtc - c.When).TotalDays)}일 전)"
                          + (c.Kind == ChangeKind.ProgramUpdated && c.Before.Length > 0 ? $" · {c.Before} → {c.After}" : ""));
                  }).ToList();

    /// <summary>후보를 "지금 할 것" 단계 목록으로 묶는다 (0·9는 대상 아님). 통합 판정에서도 쓴다.</summary>
    public static string? Step(string what, IEnumerable<PriorityItem> items, string kind = "boot", int max = 8)
    {
        // Locked items stay in this list so they can be counted as "leave alone" below.
        var all   = items.ToList();                                                // 밴드 집계는 잠금까지 포함
        var order = all.Where(i => i.Priority < Lock).OrderBy(i => i.Priority).ToList();
        // Null only for empty input. A list of only locked items still returns text, ending with
        // the "nothing to change" line.
        if (all.Count == 0) return null;
        var lines = new List<string> { "초보자 추천 순서 — " + what + " (위에서부터 하나씩):" };
        lines.AddRange(order.Take(max).Select((i, n) => $"{n + 1}. [{Tier(i.Priority, kind)}] {i.Name} — {i.Why}"));
        if (order.Count > max) lines.Add($"… 그 밖 {order.Count - max}개는 위의 것을 하고도 그대로면 보세요.");
        int keep = all.Count(i => i.Priority >= Lock);
        if (keep > 0) lines.Add($"그대로 둘 것 {keep}개 (Windows·백신·장치 도구 등) — 건드리지 마세요.");
        if (order.Count == 0) lines.Add("지금 바꿀 만한 것이 없습니다 → 이 원인은 아닐 수 있어요.");
        return string.Join("\n", lines);
    }

    /// <summary>중복 제거된 원인을 표시 순위표로 — 가능성만 = 4, 카드는 1·2·3. 통합 판정도 쓴다.</summary>
    public static Dictionary<string, int> CauseRanks(IEnumerable<CauseFinding> findings)
    {
        // Card causes get 1, 2, 3 in input order and stay at 3 after that. Possible-only causes
        // get 4 without advancing the count, so card, possible, card, card, card gives 1, 4, 2, 3,
        // 3. A repeated id keeps its last rank.
        var r = new Dictionary<string, int>();
        int n = 0;
        foreach (var f in findings)
            r[f.CauseId] = f.PossibleOnly ? 4 : Math.Min(3, ++n);
        return r;
    }

    /// <summary>
    /// 단계 줄 우선순위 → (표시, 자동실행 허용). 원인표 표가 기본 동작(1·2·3)이고 가능성만(4)은
    /// 적힌 대로만 — 자동실행은 1순위 + 낮은 위험(uri / fix는 Medium 이하)일 때만.
    /// </summary>
    public static (string Display, bool Auto) StepRank(int causePriority, string kind, Planning.Risk? risk = null)
    {
        // Auto needs rank 1 plus a uri step, or a fix with a known risk of Medium or lower. A null
        // risk never allows it.
        bool auto = causePriority == 1 && (kind == "uri" || (kind == "fix" && risk is { } r && r <= Planning.Risk.Medium));
        string tag = causePriority switch { 1 => auto ? "1순위 · 추천" : "1순위", 2 => "2순위", 3 => "3순위", _ => "가능성만" };
        return (tag, auto);
    }

    public static string What(string kind) => kind switch
    {
        "boot"     => "시작 앱 화면에서 이름을 찾아 '끔'으로",
        "load"     => "작업 관리자 [프로세스]에서 이름을 찾아 저장한 뒤 닫기",
        "move"     => "파일 탐색기에서 다른 드라이브·외장 드라이브로 옮기기",
        "programs" => "설치된 앱에서 이름을 찾아 증상이 시작된 때와 비교 → 의심되면 … > 수정·제거",
        _ => "",
    };

    /// <summary>도우미 복구가 가능한 원인의 주소만 매핑. 매핑되지 않으면 null = 옛 ms- 안내로만.</summary>
    public static string? HelperFor(string? uri, string causeId) => uri switch
    {
        "ms-settings:appsfeatures"  => causeId is "program-change" or "app-crash" ? "programs" : null,
        "ms-settings:startupapps"   => "boot",
        "taskmgr.exe"               => causeId is "high-mem" or "high-cpu" ? "load" : null,
        "ms-settings:storagesense"  => "move",
        _ => null,
    };

    /// <summary>
    /// 도우미가 위 안내 줄에 붙이는 한 줄. 3종 전부 *관찰·목록·되돌림만* — 실제 선택·변경은 사람 몫
    /// (도우미의 선택을 성능 개선으로 표현하거나 "옵션 값을 바꾼다"고 말하지 않는다).
    /// </summary>
    public static string? HelperText(string? helper) => helper switch
    {
        "boot"     => "Zennerix 가 끌 순서를 골라 주기 — 1순위부터 체크됨 (승인 · 되돌리기 가능)",
        "load"     => "Zennerix 가 닫을 순서를 골라 주기 — 많이 쓰는 것부터 (승인 · 강제 종료 없음)",
        "move"     => "Zennerix 가 옮길 순서를 골라 주기 — 오래된 큰 파일부터 (승인 · 지우지 않음)",
        _ => "",
    };
}
