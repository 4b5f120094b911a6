using Zennerix.Core.Security;

namespace DravoRia.Platform;

/// <summary>
/// 보안 신호 수집 — Defender 탐지(1116·1117), 로그온 실패(4625), 원격 로그온(4624 유형 10), 새 서비스(7045),
/// 관리자 그룹 추가(4732). 로그마다 따로 읽고, 읽지 못한 로그는 Notes 에 남긴다(나머지는 그대로 읽음).
/// </summary>
public static class SecurityCollector
{
    private const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";

    /// <summary>로그 한 종류에서 읽는 최대 건수.</summary>
    private const int Cap = 5000;

    /// <summary>관리자 그룹(BUILTIN\Administrators)의 SID.</summary>
    private const string AdminsSid = "S-1-5-32-544";

    /// <summary>since(지역 시각) 이후의 보안 신호. full 이면 지금 켜져 있는 시작 프로그램 목록도 담는다.</summary>
    public static SecuritySignals Collect(DateTime since, bool full = false) => Read(since, full, new List<DateTime>());

    /// <summary>Collect 와 같고, 로그온 실패 시각을 failures 에 모은다 (실패 뒤 원격 로그온 판정용).</summary>
    internal static SecuritySignals Read(DateTime since, bool full, List<DateTime> failures)
    {
        var s = new SecuritySignals();
        var at = EventRows.Since(since);
        SecurityReads.Log(s.Notes, "Defender 탐지 기록", () => Threats(s, at));
        SecurityReads.Log(s.Notes, "보안 로그(Security)", () => Logons(s, at, failures));
        SecurityReads.Log(s.Notes, "시스템 로그(System)", () => Services(s, at));
        if (full) SecurityReads.Log(s.Notes, "시작 프로그램 목록", () => s.Startup = Startup());
        return s;
    }

    private static void Threats(SecuritySignals s, string at)
    {
        foreach (var e in EventRows.Read(DefenderLog, $"*[System[(EventID=1116 or EventID=1117) and {at}]]", Cap))
            s.Threats.Add(new ThreatEvent(e.Time, e["Threat Name"], e["Severity Name"], e["Path"],
                // 1116 은 감지, 1117 은 조치 — 조치 이름이 없으면 감지만 된 것.
                e["Action Name"] is { Length: > 0 } act ? act : e.Id == 1116 ? "감지" : "조치"));
    }

    private static void Logons(SecuritySignals s, string at, List<DateTime> failures)
    {
        foreach (var e in EventRows.Read("Security", $"*[System[(EventID=4625 or EventID=4624 or EventID=4732) and {at}]]", Cap))
        {
            switch (e.Id)
            {
                case 4625:
                    s.FailedLogons++;
                    failures.Add(e.Time);
                    break;
                // 유형 10 = 원격 데스크톱(원격 대화형) 로그온.
                case 4624 when e["LogonType"] == "10":
                    s.RemoteLogons.Add(new LogonEvent(e.Time, User(e["TargetDomainName"], e["TargetUserName"]), e["IpAddress"]));
                    break;
                case 4732 when string.Equals(e["TargetSid"], AdminsSid, StringComparison.OrdinalIgnoreCase):
                    // 도메인 계정은 이름 없이 SID 로만 남는다.
                    s.AdminAdds.Add(new GroupAddEvent(e.Time,
                        e["MemberName"] is { Length: > 0 } and not "-" ? e["MemberName"] : e["MemberSid"],
                        User(e["SubjectDomainName"], e["SubjectUserName"])));
                    break;
            }
        }
    }

    private static void Services(SecuritySignals s, string at)
    {
        foreach (var e in EventRows.Read("System", $"*[System[Provider[@Name='Service Control Manager'] and EventID=7045 and {at}]]", Cap))
            s.NewServices.Add(new ServiceEvent(e.Time, e["ServiceName"], e["ImagePath"], e["AccountName"]));
    }

    /// <summary>켜져 있는 시작 프로그램 — "위치: 이름=명령" 한 줄씩 (기준선과 비교하는 값이라 모양을 바꾸지 않는다).</summary>
    private static List<string> Startup() =>
        ConfigCollector.StartupEntries().Where(e => e.Enabled).Select(e => $"{e.Location}: {e.Name}={e.Command}").ToList();

    private static string User(string domain, string name) =>
        domain.Length > 0 && domain != "-" ? domain + "\\" + name : name;
}
