namespace Zennerix.Core.Monitoring;

/// <summary>
/// 정비/자동 수리 창의 시간대 규칙.
/// </summary>
public static class MaintenanceRules
{
    public static readonly System.Collections.Generic.IReadOnlySet<Zennerix.Core.Planning.FixKey> Keys =
        new System.Collections.Generic.HashSet<Zennerix.Core.Planning.FixKey>
            { Zennerix.Core.Planning.FixKey.SystemRepair, Zennerix.Core.Planning.FixKey.ResetWU };
    public const int MinDays = 2;
    public const int IdleTicks = 2;
    public static readonly System.TimeSpan Cooldown = System.TimeSpan.FromDays(7);
    public const string DefaultHours = "12-13,19-23";

    /// <summary>창 목록 정규화 — "12-13,19-23". 비었거나 4개를 넘거나 형식·범위가 틀리면 null, 12시간 넘는 창은 null.</summary>
    public static string Normalize(string hours)
    {
        var raw = (hours ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries |
                                           System.StringSplitOptions.TrimEntries);
        // An empty list and more than four windows are both rejected.
        if (raw.Length > 4 || raw.Length == 0) return null;
        var wins = new System.Collections.Generic.List<string>();
        foreach (var r in raw)
        {
            // Spaces and the hour suffix are stripped before parsing. InWindow does neither, so an
            // entry it receives with the suffix fails to parse there and is skipped.
            var p = r.Replace(" ", "").Replace("시", "").Split('-');
            if (p.Length != 2 || !int.TryParse(p[0], out var a) || !int.TryParse(p[1], out var b)) return null;
            if (a is < 0 or > 23 || b is < 0 or > 24 || a == b) return null;
            // Length wraps past midnight, so 22-4 is 24 - 22 + 4 = 6 hours and is kept, while 20-9
            // is 13 hours and is rejected.
            if ((b > a ? b - a : 24 - a + b) > 12) return null;
            wins.Add($"{a}-{b}");
        }
        return string.Join(",", wins);
    }

    /// <summary>지금 시각 local 이 허용된 유지보수 창 안인가. 빈 창 문자열은 기본 창으로 대신하고 잘못된 항목은 건너뛴다.</summary>
    public static bool InWindow(string hours, System.DateTime local)
    {
        foreach (var w in (string.IsNullOrWhiteSpace(hours) ? DefaultHours : hours).Split(',',
                     System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            var p = w.Split('-');
            if (p.Length != 2 || !int.TryParse(p[0], out var a) || !int.TryParse(p[1], out var b)) continue;
            if (a is < 0 or > 23 || b is < 0 or > 24 || a == b) continue;
            int h = local.Hour;
            // The end hour is exclusive and 24 means through 23:59. When a > b the window crosses
            // midnight, so 22-4 matches hours 22, 23 and 0 to 3.
            if (a < b ? h >= a && h < b : h >= a || h < b) return true;
        }
        return false;
    }

    /// <summary>
    /// 이번 사이클의 Planned 키들을 MaintSeen 에 기록 — 같은 날 중복은 건너뛰고
    /// 30일 지난 날짜는 지운다.
    /// </summary>
    public static void Seen(AutoFixState st, System.Collections.Generic.IEnumerable<Zennerix.Core.Planning.FixKey> planKeys,
        System.DateTime planDay)
    {
        foreach (var k in planKeys.Where(Keys.Contains))
        {
            var id = "maint:" + k;
            if (!st.MaintSeen.TryGetValue(id, out var days)) st.MaintSeen[id] = days = new();
            // Only one entry per calendar day is kept, so MinDays counts distinct days, not
            // cycles.
            if (!days.Any(d => d.Date == planDay.Date)) days.Add(planDay.Date);
            // Only keys in this call's plan are pruned, so entries for keys that are not planned
            // again are never removed.
            days.RemoveAll(d => planDay - d > System.TimeSpan.FromDays(30));
        }
    }

    /// <summary>
    /// 지금 자동 진단을 돌릴 때인가.
    /// 켜짐·창 안·사용자 부재가 모두 만족돼야 하고 오늘 이미 한 번이면 false.
    /// </summary>
    public static bool ShouldDiagnose(AutoFixConfig cfg, AutoFixState st, int noUserTicks, System.DateTime local) =>
        cfg.Enabled && cfg.MaintenanceRepair && InWindow(cfg.MaintenanceHours, local) &&
        noUserTicks >= IdleTicks && st.MaintDiagDay?.Date != local.Date;

    /// <summary>
    /// 실행 판정 — 켜짐·창 안·사용자 부재일 때, 서로 다른 날 2번 이상 보였고
    /// 7일 쿨다운이 지난 키 가운데 하나만 고른다. ResetWU 가 먼저다.
    /// </summary>
    public static Decision Decide(AutoFixConfig cfg, AutoFixState st,
        System.Collections.Generic.IEnumerable<Zennerix.Core.Planning.FixKey> planKeys,
        int noUserTicks, System.DateTime local)
    {
        if (!cfg.Enabled || !cfg.MaintenanceRepair)
            return new(new(), "꺼짐");
        if (!InWindow(cfg.MaintenanceHours, local))
            return new(new(), "유지보수 시간대 아님");
        if (noUserTicks < IdleTicks)
            return new(new(), "사용자가 PC 를 쓰는 중 (로그아웃·잠금 화면 10분 이상일 때만)");
        // Distinct drops repeated keys, the order puts ResetWU first, and Take(1) allows at most
        // one repair per call.
        var run = planKeys.Where(Keys.Contains)
            .Distinct()
            .Where(k => st.MaintSeen.TryGetValue("maint:" + k, out var d) && d.Count >= MinDays)
            .Where(k => !st.MaintLastRun.TryGetValue("maint:" + k, out var t) || local - t >= Cooldown)
            .OrderBy(k => k == Zennerix.Core.Planning.FixKey.ResetWU ? 0 : 1)
            .Take(1)
            .ToList();
        return new(run, run.Count == 0 ? "조건 맞는 조치 없음 (서로 다른 날 2번 이상 · 7일에 한 번)" : "실행");
    }

    /// <summary>
    /// An empty Run means nothing runs, and Why holds the reason text.
    /// </summary>
    public sealed record Decision(System.Collections.Generic.List<Zennerix.Core.Planning.FixKey> Run, string Why);
}
