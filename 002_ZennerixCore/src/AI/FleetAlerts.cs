namespace Zennerix.Core.AI;

/// <summary>업데이트 이력 한 건: 어느 단말에 어떤 업데이트가 언제 설치됐는지.</summary>
public sealed record FleetUpdate(string DeviceId, string UpdateId, DateTime InstalledUtc);

/// <summary>현재 장애 데이터에서 관찰되는 안내 한 건.</summary>
public sealed record FleetAlert(string Kind, string Key, string Title, int Devices, string Basis);

/// <summary>
/// 장애 데이터에서 안내를 뽑습니다. 공통 장애 = 24시간 안 같은 장애를 겪은 단말이 fleetSize × 10% 이상(최소 3대);
/// 업데이트 뒤 증가 = 같은 업데이트를 설치한 단말 중 설치 뒤 72시간 안 장애 단말이 설치 전보다 2배 이상·3대 이상.
/// </summary>
public static class FleetAlerts
{
    /// <summary>안내 기준: fleetSize의 10% 이상(올림, 최소 3대).</summary>
    public static int Threshold(int fleetSize) => Math.Max(3, (int)Math.Ceiling(fleetSize * 0.1));

    public static List<FleetAlert> Common(IEnumerable<FleetIncident> incidents, int fleetSize, DateTime nowUtc)
    {
        // For example, 45 devices need ⌈4.5⌉ = 5, while 20 devices need 3, not 2.
        int need = Threshold(fleetSize);
        // The window runs from just after 24 hours ago up to now. Repeated incidents on one device
        // count once.
        return incidents
            .Where(i => i.Utc > nowUtc.AddHours(-24) && i.Utc <= nowUtc)
            .GroupBy(i => i.TypeId)
            .Select(g => (g, n: g.Select(i => i.DeviceId).Distinct().Count()))
            .Where(x => x.n >= need)
            .OrderByDescending(x => x.n).ThenBy(x => x.g.Key, StringComparer.Ordinal)
            .Select(x => new FleetAlert("공통 장애", x.g.Key,
                x.g.First().Title, x.n, $"24시간 안 {x.n}대 ≥ max(3, ⌈{fleetSize}×10%⌉) = {need}대"))
            .ToList();
    }

    /// <summary>업데이트가 영향을 줬을 가능성: 같은 설치 PC 중 설치 전 72시간 안 장애 비율 vs 설치 뒤 72시간 안 장애 비율, 2배 이상+3대↑ 또는 이전 장애 0대+3대↑.</summary>
    public static List<FleetAlert> AfterUpdate(IEnumerable<FleetIncident> incidents, IEnumerable<FleetUpdate> updates)
    {
        var inc = incidents.ToList();
        var alerts = new List<FleetAlert>();
        foreach (var g in updates.GroupBy(u => u.UpdateId).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Only each device's earliest install counts, so reinstalling the same update never
            // counts a device twice.
            var uniq = g.GroupBy(u => u.DeviceId).Select(x => x.OrderBy(u => u.InstalledUtc).First()).ToList();
            int before = uniq.Count(d => inc.Any(i => i.DeviceId == d.DeviceId && i.Utc >= d.InstalledUtc.AddHours(-72) && i.Utc < d.InstalledUtc));
            // An incident exactly at install time counts as after, not before, because the before
            // window ends just short of the install time.
            int after = uniq.Count(d => inc.Any(i => i.DeviceId == d.DeviceId && i.Utc >= d.InstalledUtc && i.Utc < d.InstalledUtc.AddHours(72)));
            double beforeRate = (double)before / uniq.Count, afterRate = (double)after / uniq.Count;
            // Both rates share one denominator. Example: 10 devices, 2 failing before (20%) and 4
            // after (40%) raises an alert. With 0 before, 3 failing devices after are enough.
            if (after >= 3 && (before == 0 ? after >= 3 : afterRate >= 2 * beforeRate))
                alerts.Add(new FleetAlert("업데이트 뒤 장애 증가", g.Key, g.Key, after,
                    $"설치 PC {uniq.Count}대 중 장애 PC: 설치 전 72시간 {before}대({beforeRate * 100:0}%) → 설치 뒤 72시간 {after}대({afterRate * 100:0}%), 2배 이상·3대 이상"));
        }
        return alerts;
    }
}
