using System.Text.Json;
using System.Text.Json.Serialization;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Remediation;

/// <summary>
/// Counts for one method on one item. Error means the run failed; NoEffect means it ran but the
/// alert stayed.
/// </summary>
public sealed class MethodStat
{
    public int Tries { get; set; }
    public int Success { get; set; }
    public int Error { get; set; }      // 실행 실패
    public int NoEffect { get; set; }   // 실행은 됐는데 알림이 그대로
    public DateTime LastAt { get; set; }

    /// <summary>
    /// True only when there is at least one failure and no success. A single success clears it for
    /// good.
    /// </summary>
    [JsonIgnore] public bool Failed => NoEffect + Error > 0 && Success == 0;
}

/// <summary>
/// Ledger state for one item key, across sessions.
/// </summary>
public sealed class LedgerEntry
{
    public string Method { get; set; } = "";                       // 마지막으로 실행한 방법
    public DateTime LastActed { get; set; }
    public List<string> Counted { get; set; } = new();             // 이미 집계한 "세션ID|방법" + 조치 불가로 센 "x:세션ID"
    public int NoEffect { get; set; }                              // 현재 방법이 유효하지 않다고 판단된 연속 실패 수
    public int NotDone { get; set; }                               // 티켓은 생겼는데 조치하지 않은 연속 횟수
    public int NotDoneTotal { get; set; }                          // ⑥ 미조치 누계
    public DateTime? SnoozeUntil { get; set; }                     // NotDone≥2 면 적용. 이후 다시 고치면 해제
    public Dictionary<string, MethodStat> Methods { get; set; } = new();   // 방법별 집계
    public int Impossible { get; set; }                            // 분류상 조치 불가

    public string LastSession { get; set; } = "";
    public string Pending { get; set; } = "";            // 실행한 뒤 아직 결과를 못 본 방법 — 다음 점검에서 판정한다
    public bool ActedInLast { get; set; }               // 직전 점검에서 실제로 조치를 했나 — 안 했으면 NotDone 올림
}

/// 조치 장부 — 항목+방법 단위로 집계.
/// 실패·무시가 쌓이면 그 방법을 후보에서 빼고 다음 방법으로 넘어간다.
/// 같은 세션을 여러 번 불러와도 중복 집계하지 않는다.
public sealed class RemedyLedger
{
    public const string FileName = "조치장부.json";
    public static readonly TimeSpan Snooze = TimeSpan.FromDays(7);
    public static readonly TimeSpan SnoozeImportant = TimeSpan.FromDays(7);
    public static readonly TimeSpan BootJudgeAfter = TimeSpan.FromHours(12);
    public const int GiveUp = 1;     // 방법당 실패(NoEffect+Error)가 N 을 넘기면 후보에서 뺀다 — 첫 실패면 넘어간다
    public const int SnoozeAfter = 2;  // N번 연속 조치하지 않으면 보류한다
    public Dictionary<string, LedgerEntry> Items { get; set; } = new();

    public static RemedyLedger Load(string dir)
    {
        try
        {
            var p = Path.Combine(dir, FileName);
            // A missing, unreadable or malformed file yields an empty ledger. Other exceptions
            // propagate.
            return File.Exists(p)
                ? JsonSerializer.Deserialize<RemedyLedger>(File.ReadAllText(p)) ?? new RemedyLedger()
                : new RemedyLedger();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { return new RemedyLedger(); }
    }
    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var p = Path.Combine(dir, FileName);
        var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // The whole file is written to a temp path first, so the target is only replaced once the
        // write is complete.
        File.Move(tmp, p, overwrite: true);   // 쓰다 중단되어도 파일이 깨지지 않는다
    }

    /// <summary>항목의 조치 방식 — 실제로 낸 방법이 있으면 그것, 없으면 항목에서 추론. 사람 조치는 "manual".</summary>
    public static string MethodOf(RemedyItem i)
        => i.UsedMethod.Length > 0 ? i.UsedMethod
           : i.Fix is { } f ? "fix:" + f
           : i.HelperKind.Length > 0 ? "helper:" + i.HelperKind
           : "manual";

    /// <summary>보안·복구 항목인가 — 보류 기간을 따로 적용한다.</summary>
    public static bool Important(string key) => key.StartsWith("보안|", StringComparison.Ordinal) || key.StartsWith("복구|", StringComparison.Ordinal);

    /// <summary>
    /// Creates and stores an empty stat on first use, so callers always get a live object.
    /// </summary>
    static MethodStat Stat(LedgerEntry e, string m) => e.Methods.TryGetValue(m, out var s) ? s : e.Methods[m] = new MethodStat();

    /// <summary>
    /// Success clears the entry's failure streak for every method. A failure adds to the streak
    /// only when m is the current method. Pending is always cleared.
    /// </summary>
    static void Judge(LedgerEntry e, string m, bool ok, bool error, DateTime at)
    {
        var s = Stat(e, m);
        if (ok) { s.Success++; e.NoEffect = 0; }
        else if (error) { s.Error++; if (e.Method == m) e.NoEffect++; }
        else { s.NoEffect++; if (e.Method == m) e.NoEffect++; }
        s.LastAt = at;
        e.Pending = "";
    }

    /// <summary>하나의 조치 세션을 장부에 합친다. 같은 세션을 다시 불러와도 다시 집계하지 않는다
    /// (시도는 ActedAt 이 앞선 기록보다 나중일 때만 +1).</summary>
    public bool Absorb(RemedySession s)
    {
        bool changed = false;
        // Item keys of this session. The pass below treats a pending method whose item is absent
        // from a newer session as a success.
        var keys = s.Items.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        // 새 분류에서 빠진 항목은 고쳐진 것이다. 보류했던 방법은 효과 있음으로 확정한다.
        if (s.Id.Length > 0)
            foreach (var (_, e) in Items.Where(kv => kv.Value.Pending.Length > 0 && kv.Value.LastSession.Length > 0 && kv.Value.LastSession != s.Id && !keys.Contains(kv.Key)))
            { Judge(e, e.Pending, true, false, s.Created); e.LastSession = s.Id; changed = true; }
        foreach (var item in s.Items)
        {
            if (!Items.TryGetValue(item.Key, out var e))
            {
                // An item from a session without an Id that was never acted on creates no entry.
                if (item.ActedAt == null && s.Id.Length == 0) continue;   // 과거 분류는 초기 상태로 만들지 않는다
                Items[item.Key] = e = new LedgerEntry(); changed = true;
            }
            var m = MethodOf(item);
            // 이 세션에서 처음 보는 항목 — 보류 중인 방법은 효과 없음으로 판정하고, 직전 점검에서 조치하지 않았으면 미조치로 센다.
            // 재부팅이 필요한 방법은 BootJudgeAfter 가 지나기 전에는 판정하지 않는다.
            if (s.Id.Length > 0 && e.LastSession != s.Id)
            {
                // A method still pending when its item reappears in a new session is judged as
                // having no effect. Restart-dependent methods wait until BootJudgeAfter has passed
                // since LastActed: acting at 09:00 and rechecking at 15:00 is only 6h, so the
                // method stays pending.
                if (e.Pending.Length > 0 && (!NeedsBootMethod(e.Pending, item.Key) || s.Created - e.LastActed >= BootJudgeAfter)) Judge(e, e.Pending, false, false, s.Created);
                // NotDone rises only after the entry has already seen a session and nothing was
                // done in it. At SnoozeAfter (2) the item is snoozed from Created for 7 days and
                // the streak restarts at 0, while NotDoneTotal keeps growing.
                if (e.LastSession.Length > 0 && !e.ActedInLast && !item.NoFix) { e.NotDone++; e.NotDoneTotal++; if (e.NotDone >= SnoozeAfter) { e.SnoozeUntil = s.Created + (Important(item.Key) ? SnoozeImportant : Snooze); e.NotDone = 0; } }
                e.LastSession = s.Id; e.ActedInLast = false; changed = true;
            }
            // 조건 대기 항목은 장부를 비운다 — 남겨 두면 이후 점검에서 "조치 방식 검토 필요"로 보인다
            if (item.NoFix && item.NoFixReason.StartsWith("조건 대기 — ", StringComparison.Ordinal))
            {
                // Counted and Impossible are kept. Only the method history and the snooze state
                // are reset.
                if (e.Methods.Count > 0 || e.Pending.Length > 0 || e.NotDone > 0 || e.SnoozeUntil != null)
                { e.Methods.Clear(); e.Pending = ""; e.NoEffect = 0; e.NotDone = 0; e.SnoozeUntil = null; e.Method = ""; changed = true; }
                continue;
            }
            if (item.NoFix && item.NoFixReason.StartsWith("조치 불가", StringComparison.Ordinal))
            { var x = "x:" + s.Id; if (!e.Counted.Contains(x)) { e.Impossible++; e.Counted.Add(x); changed = true; } }
            if (item.ActedAt is { } acted)
            {
                e.ActedInLast = true; e.NotDone = 0; e.SnoozeUntil = null;
                // Tries rises only for an ActedAt newer than the stored one, so reloading the same
                // session never recounts. Switching methods restarts the consecutive-failure
                // streak.
                if (acted > e.LastActed) { if (e.Method != m) e.NoEffect = 0; e.LastActed = acted; e.Method = m; Stat(e, m).Tries++; e.Pending = m; changed = true; }
                // 실행하자마자 실패로 나온 것은 같은 세션 안에서 실행 실패로 판정한다.
                if (item.State == RemedyState.AutoFailed && e.Pending == m) { Judge(e, m, false, true, acted); changed = true; continue; }
                var sk = s.Id + "|" + m;
                // A verdict is given once per session and method, and only for the current method.
                // Restart-dependent items are skipped here and stay pending until a later session.
                if (s.VerifiedAt is { } v && !e.Counted.Contains(sk) && !e.Counted.Contains(s.Id) && e.Method == m && !NeedsBoot(item))
                {
                    if (item.State == RemedyState.Remaining) Judge(e, m, false, false, v);
                    else if (item.State is RemedyState.Resolved or RemedyState.HistoryPending) Judge(e, m, true, false, v);
                    else continue;  // 수동·진단 등 — 세션 결과를 못 본 것은 방법 판정에 쓰지 않는다
                    // Counted keeps only the 40 newest keys. Once older keys are removed,
                    // including "x:" markers, reloading that old session could count it again.
                    e.Counted.Add(sk); if (e.Counted.Count > 40) e.Counted.RemoveRange(0, e.Counted.Count - 40); changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>그 방법이 재부팅해야 알림이 사라지는 자동 조치인가 — 부팅·부팅 복구·서비스 재시작은 지금은 결과를 알 수 없어 다음 실행에 판정한다.
    /// 사람 조치(manual)는 재부팅을 요구하지 않는다.</summary>
    public static bool NeedsBootMethod(string m, string key)
        => m is "helper:boot" or "helper:bootfix" or "helper:restart"
           || (m.StartsWith("helper:", StringComparison.Ordinal) && AutoCoverage.NeedsRestart(m[7..]))
           || (m.StartsWith("fix:", StringComparison.Ordinal) && Enum.TryParse<FixKey>(m[4..], out var f) && FixCatalog.All.TryGetValue(f, out var i) && i.Reboot)
           || (key.StartsWith("성능|부팅", StringComparison.Ordinal));   // 부팅 항목은 재부팅해야 알림이 사라진다

    /// <summary>
    /// Combines the inferred method with the item key, so items under the boot performance key
    /// always wait for a restart.
    /// </summary>
    static bool NeedsBoot(RemedyItem i)
        => NeedsBootMethod(MethodOf(i), i.Key);

    /// <summary>항목별 마지막 조치 시각.</summary>
    public Dictionary<string, DateTime> FixedAt()
        => Items.Where(kv => kv.Value.LastActed > DateTime.MinValue).ToDictionary(kv => kv.Key, kv => kv.Value.LastActed);

    /// <summary>진행 종류별 총계</summary>
    public (int success, int error, int noEffect, int notdone, int impossible) Totals()
        => (Items.Values.Sum(e => e.Methods.Values.Sum(m => m.Success)),
            Items.Values.Sum(e => e.Methods.Values.Sum(m => m.Error)),
            Items.Values.Sum(e => e.Methods.Values.Sum(m => m.NoEffect)),
            Items.Values.Sum(e => e.NotDoneTotal), Items.Values.Sum(e => e.Impossible));

    /// <summary>방법 선택 점수 — 과거 성공률(라플라스 평활). 같은 조건이면 점수가 높은 방법을 쓴다.</summary>
    public double Score(string key, string method)
        => Items.TryGetValue(key, out var e) && e.Methods.TryGetValue(method, out var m)
            ? (m.Success + 1.0) / (m.Success + m.NoEffect + m.Error + 2.0) : 0.5;

    /// <summary>
    /// True once this method has failed on this item and has never succeeded.
    /// </summary>
    public bool Tried(string key, string method)
        => Items.TryGetValue(key, out var e) && e.Methods.TryGetValue(method, out var m) && m.Failed;

    /// <summary>
    /// The consecutive-failure count applies only to the method last run. For any other method it
    /// is 0.
    /// </summary>
    public int Failures(string key, string method)
        => Items.TryGetValue(key, out var e) && e.Method == method ? e.NoEffect : 0;

    /// <summary>
    /// Snoozed until strictly before SnoozeUntil. An item with no entry is never snoozed.
    /// </summary>
    public bool Snoozed(string key, DateTime now)
        => Items.TryGetValue(key, out var e) && e.SnoozeUntil is { } u && u > now;
}

/// <summary>되지 않은 조치를 계속 누르지 않게 — 실패가 쌓이면 에스컬레이션 안내를 내고, 못 고치는 하드웨어는 한 번만 안내한다.</summary>
public static class Escalation
{
    /// <summary>하드웨어 교체형 항목 — 조치로 고칠 수 없다(배터리 노후·메모리 용량 등).
    /// 더는 반복 안내하지 않고 "교체 요청"과 이유만 보여 준다. null 이면 일반 항목.</summary>
    public static string? HardwareReason(string key) => key switch
    {
        "하드웨어|배터리" => "배터리 노후는 소프트웨어로 고칠 수 없습니다. 사용 시간이 부족하면 배터리를 교체하세요 (서버 콘솔 '교체 요청'). 더는 조치하라고 묻지 않습니다.",
        "성능|Windows 설치 디스크 종류" => "하드디스크(HDD)는 소프트웨어로 빨라지지 않습니다. SSD 로 교체하면 부팅·실행이 크게 빨라집니다 (교체 요청). 더는 조치하라고 묻지 않습니다.",
        "성능|설치된 메모리" => "메모리 용량은 소프트웨어로 늘릴 수 없습니다. 느리면 메모리 증설을 검토하세요 (교체 요청). 더는 조치하라고 묻지 않습니다.",
        "하드웨어|CPU 온도" or "하드웨어|과열·전원 제한 (30일)" => "과열은 환풍구 먼지·쿨러 상태 문제라 소프트웨어로 고칠 수 없습니다. 환풍구를 막지 말고, 계속되면 청소·수리를 맡기세요. 더는 조치하라고 묻지 않습니다.",
        "하드웨어|메모리 진단" => "메모리 진단에서 오류가 나왔습니다. 메모리(RAM) 불량은 소프트웨어로 고칠 수 없습니다 — 제조사 점검·메모리 교체가 필요합니다 (교체 요청). 그 전까지 중요한 파일을 백업하세요. 더는 조치하라고 묻지 않습니다.",
        "장치|유선 랜 연결 속도" => "랜선·공유기 포트 문제는 소프트웨어로 고칠 수 없습니다. 랜선(CAT5e 이상)이나 공유기 포트를 바꿔 보세요. 더는 조치하라고 묻지 않습니다.",
        _ => null
    };

    /// <summary>조치는 되는데 알림이 그대로인 고객에게 보낼 다음 단계 안내.
    /// 같은 조치를 반복해도 효과가 없다고 알려 주고, 교체·수리가 필요하면 Escalate 를 켠다.</summary>
    public static (List<string> Lines, bool Escalate) Next(FixKey f, string key)
    {
        // Escalate is true only for blue-screen repair, disk scan and driver update, where
        // hardware is the likely cause.
        switch (f)
        {
            case FixKey.SystemRepair:
                if (key.Contains("블루스크린", StringComparison.Ordinal))
                    return (["시스템 파일 복구로는 해결되지 않았습니다 — 원인은 드라이버나 메모리일 가능성이 큽니다.",
                        "Windows 업데이트 → 고급 옵션 → 선택적 업데이트에서 드라이버(그래픽·칩셋·저장 장치)를 설치합니다.",
                        "Windows 메모리 진단(시작 → '메모리 진단')을 실행합니다 (다시 시작 필요).",
                        "그래도 계속되면 메모리·저장 장치 점검을 수리점에 맡기세요 (교체 요청)."], true);
                return (["시스템 파일 복구를 했지만 그대로입니다 — 같은 복구를 반복해도 효과가 없습니다.",
                    "Windows 설정 → 시스템 → 복구 → '이 PC 초기화' 대신 'Windows 업데이트로 문제 해결(현재 버전 다시 설치)'을 검토합니다 (파일·앱 유지).",
                    "그 전에 중요한 파일을 백업하세요."], false);
            case FixKey.ResetWU:
                return (["업데이트 구성요소 초기화로는 해결되지 않았습니다.",
                    "Windows 업데이트 → 업데이트 기록에서 실패한 업데이트 번호(KB…)를 확인합니다.",
                    "Microsoft Update 카탈로그(catalog.update.microsoft.com)에서 그 번호를 받아 직접 설치합니다.",
                    "C: 여유 공간이 10GB 이상인지 확인합니다."], false);
            case FixKey.DiskScan:
                return (["디스크 검사로는 오류 기록이 줄지 않았습니다 — 디스크 자체 고장일 수 있습니다.",
                    "지금 바로 중요한 파일을 백업하세요.",
                    "디스크 교체를 검토하세요 (교체 요청)."], true);
            case FixKey.ResetNetwork:
                return (["네트워크 초기화로는 해결되지 않았습니다.",
                    "공유기를 껐다 켜고, 랜선을 다른 포트에 꽂아 봅니다.",
                    "다른 PC 도 안 되면 인터넷 회선 문제입니다 — 통신사에 문의하세요."], false);
            case FixKey.ServiceRepair:
                return (["서비스 고치기로는 해결되지 않았습니다.",
                    "실패하는 서비스의 프로그램을 [설정 → 앱]에서 '수정'하거나 다시 설치합니다.",
                    "쓰지 않는 프로그램이면 제거합니다."], false);
            case FixKey.DriverUpdate:
                return (["Windows 업데이트의 드라이버로는 해결되지 않았습니다.",
                    "PC 제조사 지원 사이트(모델명으로 검색)에서 해당 장치 드라이버를 받아 설치합니다.",
                    "그래도 계속되면 장치 고장일 수 있습니다 — 수리를 맡기세요 (교체 요청)."], true);
            default:
                return (["같은 자동 조치를 했지만 그대로입니다 — 다시 실행하지 않습니다.",
                    "공급자(관리자)에게 이 보고서를 보내 확인을 받으세요."], false);
        }
    }
}
