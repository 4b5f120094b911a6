using System.Globalization;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;

namespace DravoRia.Platform;

/// <summary>
/// 하루 한 번 남기는 수치 (daily_metrics.csv) — 남은 공간, 지난 24시간 측정 표본, 디스크 수명·오류,
/// 배터리, 프로그램 충돌·멈춤·비정상 종료·하드웨어 오류 수, 안정성 지수, 알림 수, 보안 태세.
/// 수치마다 따로 읽고, 읽지 못한 수치는 빼고 남긴다(0 으로 채우지 않음).
/// </summary>
public static class DailyMetricsCollector
{
    /// <summary>오늘 기록이 아직 없으면 모아서 남긴다. 남겼으면 true, note 는 남긴 내용.</summary>
    public static bool CollectIfDue(AgentPaths paths, DateTime now, IEnumerable<string> services, out string note)
    {
        var store = new DailyMetricsStore(paths.LogDir);
        var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // 날짜 글자는 순서대로 정렬된다 — 오늘이거나 더 늦은 날(시계가 뒤로 간 경우)이 있으면 할 일 없음.
        if (store.LastDay() is { } last && string.CompareOrdinal(last, day) >= 0)
        {
            note = "오늘 기록이 이미 있음";
            return false;
        }

        var from = now.AddHours(-24);
        var missing = new List<string>();
        var log = new MonitorLog(paths.LogDir);

        var (freePct, freeBytes) = Read(missing, "남은 공간", () => FreeSpace(paths));
        var samples = DailyMetricsBuilder.Samples(new[] { log.SampleFile(from), log.SampleFile(now) }.Distinct(), from, now);
        var disks = Read(missing, "디스크 상태", () => HealthCollector.PhysicalDisks()
            ?? throw new InvalidOperationException("디스크 상태를 읽지 못함"));
        var batteries = Read(missing, "배터리", SnapshotCollector.Batteries);
        var health = Read(missing, HealthSignals.Events, () => HealthCollector.Collect(from, services, disks: false, net: null)
            is { } h && !h.Unread.Contains(HealthSignals.Events) ? h : throw new InvalidOperationException("이벤트 기록을 읽지 못함"));
        var stability = Read(missing, "안정성 지수", () => SnapshotCollector.StabilityIndex(now.AddDays(-2)) is { Count: > 0 } si
            ? si[si.Count - 1].Index : (double?)null);
        var alerts = DailyMetricsBuilder.AlertCount(log.AlertFile, from, now);

        var metrics = DailyMetricsBuilder.Build(day, new DailyMetricsBuilder.Inputs(
            freePct, freeBytes, samples,
            disks ?? [], batteries ?? [],
            health?.AppCrashes.Count, health?.AppHangs.Count, health?.UnexpectedShutdowns, health?.WheaIds.Count,
            stability, alerts));
        metrics.AddRange(Read(missing, "보안 태세", () => WindowsPostureCollector.Collect(day)) ?? []);

        if (!store.Append(day, metrics, now))
        {
            note = metrics.Count == 0 ? "기록할 수치가 없음" : "오늘 기록이 이미 있음";
            return false;
        }
        note = $"{day} · {metrics.Count}개 항목" + (missing.Count > 0 ? " (읽지 못함: " + string.Join(", ", missing) + ")" : "");
        return true;
    }

    /// <summary>시스템 드라이브의 남은 비율(%)·바이트 (이 계정이 쓸 수 있는 만큼).</summary>
    private static (double? Pct, long? Bytes) FreeSpace(AgentPaths paths)
    {
        var d = new DriveInfo(paths.SystemDrive);
        if (!d.IsReady || d.TotalSize <= 0) return (null, null);
        return (d.AvailableFreeSpace * 100.0 / d.TotalSize, d.AvailableFreeSpace);
    }

    /// <summary>읽기 하나 — 실패하면 이름을 missing 에 남기고 기본값(모름).</summary>
    private static T? Read<T>(List<string> missing, string what, Func<T?> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            missing.Add(what);
            return default;
        }
    }
}
