using System.Text.RegularExpressions;

namespace Zennerix.Core.Monitoring;

/// <summary>
/// 자가 치유(AutoFixEngine) 의사결정 — 순수 함수.
/// <para>네트워크·Process·파일 IO 가 전혀 없다. 보안 감사가 바로 이 파일을 읽는다.</para>
/// <para>
/// "고쳤다" 와 "고치려고 했다" 는 다르다. 이 분리가 자가 치유의 전부다:
///   Decide   → 무엇을 할지 정한다 (이 파일, 부수효과 없음 — 시험할 수 있다)
///   Attempted→ 했다는 기록만 남긴다 (아직 모른다)
///   Verified → 그 기록이 실제로 사라졌을 때만 "되었다" 고 한다 (OperabilityTrend)
/// </para>
/// </summary>
public static class AutoFixRules
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(24);
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan MonthWindow = TimeSpan.FromDays(30);
    public const int MaxPerWindow = 3;
    public const int MaxPerMonth = 5;
    public const double ClockSkewSeconds = 300;
    public const int SignatureStaleDays = 3;

    // 운영 거의 모든 PC 에 있고, 꺼졌다 켜져도 장애가 아닌 서비스만.
    // Dhcp 를 넣는 이유: IP 임대가 끝나면 조정 센터가 PC 에서 증발한다.
    public static readonly IReadOnlySet<string> RestartableServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "Spooler", "AudioSrv", "Dhcp", "Dnscache", "LanmanWorkstation", "mpssvc", "Schedule" };

    // "스풀러 (Spooler)" → "Spooler". 표시명은 로캘마다 달라서 키로 쓸 수 없다.
    static readonly Regex ServiceName = new(@"\(([^()]+)\)\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// "Print Spooler (Spooler)" gives "Spooler". Without trailing parentheses the whole string
    /// comes back, so bare names still match the set.
    /// </summary>
    public static string ServiceKey(string stopped)
    {
        var m = ServiceName.Match(stopped);
        return m.Success ? m.Groups[1].Value : stopped;
    }

    public sealed record Decision(List<AutoFixAction> Run, List<MonitorAlert> Alerts);

    public static Decision Decide(
        AutoFixConfig cfg, AutoFixState st, HealthSignals s,
        double? freePct, double freeLimit, DateTime now)
    {
        var run = new List<AutoFixAction>();
        var alerts = new List<MonitorAlert>();
        // When disabled, nothing runs and no alerts are raised, including recur and stop alerts.
        if (!cfg.Enabled) return new(run, alerts);

        var acts = new List<AutoFixAction>();
        if (cfg.RestartServices)
            foreach (var svc in s.StoppedServices)
            {
                var key = ServiceKey(svc);
                if (!RestartableServices.Contains(key)) continue;

                // 스풀러가 하루 안에 또 멈추면 인쇄 대기열이 망가진 것이다.
                // 다시 켜 봐야 같은 일이 반복된다 — 대기열을 먼저 비운다.
                if (cfg.ResetPrintQueue && key.Equals("Spooler", StringComparison.OrdinalIgnoreCase) &&
                    st.RecentCount(new AutoFixAction(AutoFixKind.StartService, "Spooler", "").Key, now) > 0)
                {
                    acts.Add(new(AutoFixKind.ResetPrintQueue, "Spooler",
                        $"{svc} 서비스가 24시간 안에 다시 멈춤"));
                    continue;
                }
                acts.Add(new(AutoFixKind.StartService, key, $"{svc} 서비스가 멈춤 (자동 시작 서비스)"));
            }

        // A null freePct skips cleanup. The free space must be strictly below the limit.
        if (cfg.CleanupLowDisk && freePct is double f && f < freeLimit)
            acts.Add(new(AutoFixKind.Cleanup, "system",
                $"시스템 드라이브 남은 공간 {f:0.#}% (기준 {freeLimit:0.#}%)"));

        // 인터넷만 죽은 PC 는 누가 oo.oo.oo.oo 를 쳐도 안 뜬다("웹사이트를 열 수 없습니다").
        // 공유기는 살아 있고 주소만 캐시에 묶였을 때 — 캐시를 비우면 바로 풀린다.
        if (cfg.FlushDnsOnFailure && s.Net is { HasGateway: true, GatewayOk: true, DnsOk: false })
            acts.Add(new(AutoFixKind.FlushDns, "dns", "공유기 연결은 되는데 인터넷 주소 찾기(DNS) 실패"));

        // VPN·사내망 인증은 PC 시계가 5분만 틀어져도 거부된다 — 원인이 네트워크와 무관해 찾기 어렵다.
        if (cfg.SyncClock && s.ClockOffsetSeconds is double skew && Math.Abs(skew) >= ClockSkewSeconds)
            acts.Add(new(AutoFixKind.TimeSync, "clock",
                $"PC 시계가 시간 서버와 {Math.Abs(skew) / 60.0:0.#}분 차이 (기준 {ClockSkewSeconds / 60.0:0}분)"));

        // A null or false real-time flag skips the update, however old the definitions are.
        if (cfg.UpdateDefenderSignature && s.DefenderRealTime == true && s.DefenderSignatureAgeDays is int age && age >= SignatureStaleDays)
            acts.Add(new(AutoFixKind.DefenderSignature, "defender",
                $"Defender 백신 정의가 {age}일 지남 (기준 {SignatureStaleDays}일)"));

        // 방화벽이 꺼진 채 멈춰 있는 PC — 켜 주면 공격 면이 줄고, 켜진 게 정상인 환경은 건드리지 않는다.
        if (cfg.TurnOnFirewall && s.FirewallOffProfiles is { Count: > 0 } off)
        {
            // 정책으로 관리되는 PC(회사망·도메인 GPO) 는 켜지 "못하는" 것이지 꺼져 있는 것이 아니다.
            // 한 번 시도하고 실패를 기록하려 했지만, 시스템 소유 정책 키에 쓰는 것 자체가 거부되어
            // 모니터의 스냅샷 저장에서 예외가 났고, 한 번의 누락이 지표 달력 폴더 전체 저장을 통째로 건너뛰게 했다.
            if (s.FirewallPolicyManaged)
            {
                alerts.Add(new("AUTOFIX_SKIP", "방화벽 꺼짐 (자동으로 켜지 않음)",
                    "꺼진 방화벽: " + string.Join("·", off) +
                    ". 회사·그룹 정책으로 정한 값이 있어 Zennerix 가 바꾸지 않습니다. 관리자에게 확인하세요.", "경고"));
            }
            else acts.Add(new(AutoFixKind.FirewallOn, "firewall", "방화벽 꺼짐: " + string.Join("·", off)));
        }

        // Gates run in a fixed order: the 30-day cap, then the 24-hour cap, then MinGap. A key
        // over the monthly cap never reaches the 24-hour check, so only AUTOFIX_RECUR is raised
        // for it and never AUTOFIX_STOP.
        foreach (var a in acts)
        {
            if (st.MonthCount(a.Key, now) >= MaxPerMonth)
            {
                // 30일 창이라 같은 회선 불안정으로 1시간에 한 번씩 떴다.
                // 주 1회만 다시 올린다 — 판단은 같고 소음만 줄인다.
                if (!st.Recurring.TryGetValue(a.Key, out var rAt) || now - rAt >= TimeSpan.FromDays(7))
                {
                    // This writes into st, so Decide's effect on later calls is that this key's
                    // recur alert comes back at most once every 7 days.
                    st.Recurring[a.Key] = now;
                    alerts.Add(new("AUTOFIX_RECUR", "반복되는 문제 — 원인 확인 필요",
                        $"{Label(a)}을(를) 30일 동안 {MaxPerMonth}번 했습니다 ({a.Reason}). " +
                        "고쳐도 다시 생기므로 자동 복구를 멈춥니다. Zennerix 창 › 장애 분석에서 원인을 확인하세요.", "경고"));
                }
                continue;
            }
            // 24시간 안에 여러 번 시도했는데도 문제가 계속된다 → 자동으로 풀 수 없는 문제다.
            // 알림을 띄우고 멎는다. Zennerix 는 건강관리 앱이지 관리자가 아니다.
            if (st.RecentCount(a.Key, now) >= MaxPerWindow)
            {
                if (!st.Escalated.TryGetValue(a.Key, out var seen) || now - seen >= Window)
                {
                    // Same throttle as above with Window: one AUTOFIX_STOP per key per 24 hours.
                    // The action is skipped either way.
                    st.Escalated[a.Key] = now;
                    alerts.Add(new("AUTOFIX_STOP", "사람 확인 필요",
                        $"{Label(a)}을(를) 24시간 동안 {MaxPerWindow}번 했지만 문제가 계속됩니다 ({a.Reason}). " +
                        "자동 복구를 멈추고 알림만 합니다. 원인을 직접 확인하세요.", "경고"));
                }
                continue;
            }
            // 방금 시도했는데 아직 안 풀렸다 → 기다린다
            if (st.Attempts.TryGetValue(a.Key, out var ts) && ts.Count > 0 && now - ts.Max() < MinGap) continue;
            run.Add(a);
        }
        return new(run, alerts);
    }

    public static string Label(AutoFixAction a) => a.Kind switch
    {
        AutoFixKind.StartService => $"'{a.Target}' 서비스 다시 시작",
        AutoFixKind.Cleanup => "임시 파일 정리",
        AutoFixKind.FlushDns => "DNS 캐시 비우기",
        AutoFixKind.ResetPrintQueue => "인쇄 대기열 비우고 스풀러 시작",
        AutoFixKind.TimeSync => "PC 시계 다시 맞추기",
        AutoFixKind.DefenderSignature => "Defender 백신 정의 업데이트",
        AutoFixKind.FirewallOn => "방화벽 켜기",
        _ => a.Key,
    };

    public static MonitorAlert ResultAlert(AutoFixAction a, bool dryRun, bool verified, string detail)
    {
        // dryRun wins over verified and detail is dropped.
        if (dryRun)
            return new("AUTOFIX", "자동 복구 (모의)", $"실제로 켜져 있었다면 {Label(a)}을(를) 했을 것입니다. 이유: {a.Reason}", "정보");
        return verified
            ? new("AUTOFIX", "자동 복구 완료", $"{Label(a)}: 확인됨. {detail} (이유: {a.Reason})", "정보")
            : new("AUTOFIX", "자동 복구 실패", $"{Label(a)}: 했지만 확인되지 않음. {detail} (이유: {a.Reason})", "경고");
    }
}
