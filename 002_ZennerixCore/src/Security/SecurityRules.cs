using System.Net;
using System.Text.RegularExpressions;
using Zennerix.Core.Monitoring;

namespace Zennerix.Core.Security;

/// <summary>
/// 보안 신호 감시의 판정(서비스가 측정마다 부름) — Defender 탐지, 로그온 실패 급증, 원격 데스크톱 로그온,
/// 새 서비스, 관리자 계정 추가, 새 시작 프로그램. 알림 제목은 지식 베이스의 알림 이름과 같게 둔다.
/// 막거나 지우지 않는다 — 알리기만 하고, 차단은 Defender와 AI 보안(승인 뒤)이 한다.
/// </summary>
public static class SecurityRules
{
    /// <summary>알림 목록을 만들고 상태(확인 시각·쿨다운·시작 프로그램)를 갱신한다 — 저장은 호출자의 몫.</summary>
    public static IEnumerable<MonitorAlert> Evaluate(SecurityState st, SecuritySignals s, SecurityOptions o, DateTime now)
    {
        var alerts = new List<MonitorAlert>();

        foreach (var t in s.Threats)
            Emit("THREAT:" + t.Name, 1, "THREAT", "긴급", "악성코드 탐지",
                $"Defender 가 {t.Name} ({t.Severity}) 을(를) 찾았습니다: {t.Path} — {t.Action}");
        if (s.FailedLogons >= o.FailedLogonLimit)
            Emit("LOGONFAIL", 1, "LOGONFAIL", "경고", "로그온 실패 급증",
                $"로그온 실패가 {s.FailedLogons}회 기록됐습니다 (기준 {o.FailedLogonLimit}회). 비밀번호 대입 공격일 수 있습니다.");
        foreach (var l in s.RemoteLogons)
            Emit("RDP:" + l.User + "@" + l.Source, 24, "RDPLOGON", "경고", "원격 데스크톱 로그온",
                $"{l.Time:MM-dd HH:mm} {l.User} 계정이 {l.Source} 에서 원격으로 로그온했습니다. 본인·IT 담당자가 아니면 확인하세요.");
        foreach (var v in s.NewServices.Where(v => !o.IgnoreServices.Contains(v.Name, StringComparer.OrdinalIgnoreCase)))
            Emit("SVC:" + v.Name, 24, "NEWSERVICE", "경고", "새 서비스 설치",
                $"{v.Name} — {v.Path} (실행 계정 {v.Account})");
        foreach (var g in s.AdminAdds)
            Emit("ADMIN:" + g.Member, 1, "ADMINADD", "긴급", "관리자 계정 추가",
                $"{g.Member} 이(가) 관리자 그룹에 추가됐습니다 (변경: {g.By}).");
        if (s.Startup != null)
        {
            // The first list seen is the starting point, not news.
            if (st.Startup != null)
                foreach (var item in s.Startup.Except(st.Startup, StringComparer.OrdinalIgnoreCase))
                    Emit("RUN:" + item, 24, "STARTUP", "경고", "새 시작 프로그램", item);
            st.Startup = s.Startup.ToList();
        }

        st.LastCheck = now;
        return alerts;

        void Emit(string key, double hours, string type, string sev, string title, string text)
        {
            if (st.LastAlert.TryGetValue(key, out var last) && (now - last).TotalHours < hours) return;
            st.LastAlert[key] = now;
            alerts.Add(new MonitorAlert(type, title, text, sev));
        }
    }

    /// <summary>사람이 읽는 보안 기록 요약 (읽기만).</summary>
    public static IEnumerable<string> Summary(SecuritySignals s)
    {
        var L = new List<string> { $"Defender 탐지: {s.Threats.Count}건" };
        L.AddRange(s.Threats.Select(t => $"  - {t.Time:MM-dd HH:mm} {t.Name} ({t.Severity}) {t.Path} — {t.Action}"));
        L.Add($"로그온 실패: {s.FailedLogons}회");
        L.Add($"원격 로그온: {s.RemoteLogons.Count}건");
        L.AddRange(s.RemoteLogons.Select(l => $"  - {l.Time:MM-dd HH:mm} {l.User} ← {l.Source}"));
        L.Add($"새 서비스: {s.NewServices.Count}건");
        L.AddRange(s.NewServices.Select(v => $"  - {v.Time:MM-dd HH:mm} {v.Name}: {v.Path} ({v.Account})"));
        L.Add($"관리자 그룹 추가: {s.AdminAdds.Count}건");
        L.AddRange(s.AdminAdds.Select(g => $"  - {g.Time:MM-dd HH:mm} {g.Member} (변경: {g.By})"));
        if (s.Startup != null)
        {
            L.Add($"시작 프로그램: {s.Startup.Count}개");
            L.AddRange(s.Startup.Select(x => "  - " + x));
        }
        L.AddRange(s.Notes.Select(n => "참고: " + n));
        return L;
    }

    /// <summary>이벤트 XML에서 &lt;Data Name="name"&gt; 값. 없으면 빈 문자열.</summary>
    public static string Field(string xml, string name)
    {
        var m = Regex.Match(xml ?? "", "<Data\\s+Name=[\"']" + Regex.Escape(name) + "[\"']\\s*>(.*?)</Data>",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
    }
}
