namespace DravoRia.Platform;

using System.Text.Json;
using Zennerix.Core.Incidents;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;

/// <summary>에이전트 프로세스가 장애 파일(incidents.json)을 갱신하는 진입점입니다. 파일은 로그 폴더에 두어 GUI 쪽에서 바로 읽습니다. 저장은 전역 뮤텍스로 직렬화해, 여러 프로세스가 동시에 와도 읽기-변경-쓰기가 겹치지 않게 합니다.</summary>
public static class IncidentRecorder
{
    static readonly object Gate = new();
    static Mutex? _mutex;

    public static string FileOf(AgentPaths p) => Path.Combine(p.LogDir, "incidents.json");

    /// <summary>원자적 갱신 + 저장. 뮤텍스 획득 실패 시 기본값. 입출력·권한·JSON 예외는 삼킵니다 — 기록 실패가 점검·수리 본 흐름을 막지 않게.</summary>
    public static T? Update<T>(AgentPaths p, Func<IncidentFile, T> change)
    {
        // The lock ensures that only one `Mutex` is ever created. It also keeps threads of this
        // process from entering the global section at the same time.
        lock (Gate)
        {
            // The `Global\` prefix makes the mutex visible to processes in every session. Creating
            // it with `false` means nobody owns it until `WaitOne` succeeds.
            _mutex ??= new Mutex(false, @"Global\Zennerix.Incidents");
            var got = false;
            try
            {
                // If the wait times out after 10 seconds, the file is neither loaded nor saved.
                // For int callers such as `Checks` or `Tick`, that comes back as 0.
                try { got = _mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                catch (AbandonedMutexException) { got = true; } // 다른 프로세스가 쥔 채 죽음 — 이어받습니다.
                if (!got) return default;
                var f = FileOf(p);
                var file = IncidentStore.Load(f);
                var r = change(file);
                IncidentStore.Save(f, file);
                return r;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException or JsonException)
            { return default; }
            finally
            {
                // A mutex may only be released after it was acquired. An abandoned mutex counts as
                // acquired, so it is released here as well.
                if (got)
                    _mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>읽기 전용(뷰 경로) — 잠그지 않고 가장 최근 저장본을 봅니다.</summary>
    public static IncidentFile Read(AgentPaths p) => IncidentStore.Load(FileOf(p));

    /// <summary>
    /// A time of `Unspecified` kind is treated as local and converted to UTC.
    /// </summary>
    static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();

    // ── 사건 소스 ──────────────────────────────────

    public sealed record IngestOutcome(string Id, string Title, bool IsNew, bool Reopened, int Recurrences, string? Advice)
    {
        /// <summary>알림 본문에 덧붙일 "재발" 고지 — 재발일 때만 내용이 있습니다.</summary>
        public string NoticeSuffix
            => Reopened ? $"\n[재발 {Recurrences}회째 · {Id}] Zennerix 창 > 장애 관리에서 원인·추천 수리를 볼 수 있습니다."
               + (Advice is { Length: > 0 } ? "\n예방: " + Advice : "") : "";
    }

    public static IngestOutcome? Alert(AgentPaths p, DateTime now, MonitorAlert a)
    {
        // Informational and AUTOFIX alerts return null, so no recurrence notice is added.
        if (a.Severity == "정보" || a.Type == "AUTOFIX") return null;
        return Update(p, f =>
        {
            var r = IncidentEngine.Ingest(f, new Signal(Utc(now), "알림", a.Title, a.Title, "", a.Severity));
            return (r.Incident is null) ? null
                : new IngestOutcome(r.Incident.Id, r.Incident.Title, r.IsNew, r.Reopened, r.Incident.Recurrences,
                    IncidentEngine.Prevent(f, Utc(now)).FirstOrDefault(x => x.TypeId == r.Incident.TypeId)?.Advice);
        });
    }

    /// <summary>1차 점검 결과를 문제 영역별 사건에 반영합니다(정상은 자동 해소). 반환: 바뀐 사건 수.</summary>
    public static int Checks(AgentPaths p, DateTime now, IEnumerable<Zennerix.Core.Results.CheckResult> results)
        => Update(p, f => IncidentEngine.IngestChecks(f, results, Utc(now)).Count);

    /// <summary>수리가 끝난 결과 중 성공/실패로 확정된 항목만 사건에 기록합니다. 반환: 기록된 변화 수.</summary>
    public static int Plan(AgentPaths p, DateTime now, FixPlan plan, string by)
        => Update(p, f =>
        {
            var n = 0;
            foreach (var x in plan.Items)
            {
                // Status is matched by ordinal prefix. Items still pending or in any other state
                // are skipped and add nothing to the count.
                var result = x.Status.StartsWith("성공", StringComparison.Ordinal) ? "성공"
                           : x.Status.StartsWith("실패", StringComparison.Ordinal) ? "실패"
                           : null;
                if (result is null) continue;
                // 재부팅 수리는 '재부팅 대기' 단서를 담습니다.
                n += IncidentEngine.RecordAction(f, IncidentEngine.MethodOf(x.Key), result, by, Utc(now), x.Key,
                    x.Key == FixKey.Restart ? "reboot-pending" : null, x.Status).Count;
            }
            return n;
        });

    /// <summary>자동 수리 결과를 사건으로 남깁니다. 해석: 알림 제목 "자동 복구 완료"이면 성공, 그 밖은 실패입니다.</summary>
    public static void AutoFix(AgentPaths p, DateTime now, Zennerix.Core.Monitoring.AutoFixAction act, MonitorAlert result)
    {
        // 모의 실행(DryRun) 결과는 실제 조치가 아니므로 기록하지 않습니다.
        if (result.Title.Contains("모의", StringComparison.Ordinal)) return;
        // Only this exact title counts as success. Any other non-dry-run title is recorded as a
        // failure.
        var ok = result.Title == "자동 복구 완료" ? "성공" : "실패";
        var (method, fix, hint) = act.Kind switch
        {
            Zennerix.Core.Monitoring.AutoFixKind.Cleanup => (IncidentEngine.MethodOf(FixKey.Cleanup), (FixKey?)FixKey.Cleanup, "low-space"),
            Zennerix.Core.Monitoring.AutoFixKind.StartService => ("auto:StartService", (FixKey?)null, "service-stopped"),
            Zennerix.Core.Monitoring.AutoFixKind.FlushDns => ("auto:FlushDns", (FixKey?)null, "network-down"),
            Zennerix.Core.Monitoring.AutoFixKind.TimeSync => (IncidentEngine.MethodOf(FixKey.TimeSync), (FixKey?)FixKey.TimeSync, "clock-skew"),
            Zennerix.Core.Monitoring.AutoFixKind.DefenderSignature => ("auto:DefenderSignature", (FixKey?)null, "av-stale"),
            Zennerix.Core.Monitoring.AutoFixKind.FirewallOn => (IncidentEngine.MethodOf(FixKey.FirewallOn), (FixKey?)FixKey.FirewallOn, "firewall-off"),
            _ => ("auto:" + act.Kind, (FixKey?)null, (string?)null),
        };
        Update(p, f => IncidentEngine.RecordAction(f, method, ok,
            "자동 복구", Utc(now), fix, hint, act.Target + " · " + act.Reason).Count);
    }

    public static int Tick(AgentPaths p, DateTime now) => Update(p, f => IncidentEngine.Tick(f, Utc(now)));

    // ── 군집 효과 통계 ──

    public static List<FixStat> FleetStats(AgentPaths p)
    {
        try
        {
            var f = Path.Combine(p.LogDir, "fleet_fixstats.json");
            // A missing file, or JSON that reads as `null`, gives an empty list.
            return File.Exists(f) ? JsonSerializer.Deserialize<List<FixStat>>(File.ReadAllText(f), IncidentStore.Json) ?? [] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    public static void SaveFleetStats(AgentPaths p, IReadOnlyList<FixStat> stats)
    {
        // A null list leaves any existing stats file unchanged.
        if (stats is null) return;
        try { File.WriteAllText(Path.Combine(p.LogDir, "fleet_fixstats.json"), JsonSerializer.Serialize(stats, IncidentStore.Json)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
