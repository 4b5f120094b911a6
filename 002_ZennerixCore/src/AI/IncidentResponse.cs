namespace Zennerix.Core.AI;

/// <summary>
/// 사고 대응 초안 — 첫 24시간 체크리스트, KISA 침해사고 신고서, 개인정보 유출 통지문.
/// 기록으로 채울 수 있는 칸만 채우고 나머지는 [작성 필요]로 둔다. 신고 대상·기한은 담당자가 확인한다.
/// </summary>
public static class IncidentResponse
{
    /// <summary>
    /// Marker printed in every field the records cannot fill; all three drafts use it, so changing
    /// it changes every draft.
    /// </summary>
    const string Todo = "[작성 필요]";

    /// <summary>첫 24시간에 할 일. first = 처음 감지한 현지 시각.</summary>
    public static IEnumerable<string> Checklist(SecurityIncident i, DateTime first)
    {
        // Set of rule ids that fired, compared ordinally. The optional steps below appear only
        // when this set overlaps one of their fixed id lists, so an id that differs only in case
        // adds nothing.
        var rules = i.Signals.Select(s => s.RuleId).ToHashSet(StringComparer.Ordinal);
        yield return $"■ 첫 24시간 체크리스트 — 사건 {i.Id} (처음 감지 {first:yyyy-MM-dd HH:mm}, {i.Level})";
        yield return "□ 지금: 이 PC 를 네트워크에서 분리합니다 (랜선을 뽑고 와이파이를 끔). 전원은 끄지 않습니다 — 메모리의 흔적이 사라집니다.";
        yield return "□ 지금: 이 증거 묶음 폴더를 USB 등 다른 곳에 복사해 둡니다 (파일 목록 해시로 바뀌지 않았음을 보일 수 있음).";
        // The backup-detach step is added only when a ransomware-style rule fired. The account
        // step below works the same way for credential and account rules.
        if (rules.Overlaps(["ransom-rename", "shadow-delete"]))
            yield return "□ 지금: 백업 드라이브·공유 폴더를 이 PC 에서 떼어 냅니다 (암호화가 번지지 않게). 몸값 지불은 복구를 보장하지 않습니다.";
        if (rules.Overlaps(["cred-dump", "rdp-bruteforce", "admin-add", "account-new"]))
            yield return "□ 1시간 안: 다른 PC 에서 관리자·메일·업무 계정 비밀번호를 바꾸고, 모르는 계정은 이름을 기록한 뒤 사용 중지합니다.";
        yield return "□ 1시간 안: 보안 담당자·대표에게 알리고, 같은 증상의 다른 PC 가 있는지 확인합니다.";
        // Deadlines are `first` plus 24 and 72 hours, with no time-zone conversion. For example,
        // if `first` is 14:00 on 03-10, the lines read 03-11 14:00 and 03-13 14:00. Because
        // Checklist is an iterator, nothing here runs until the caller enumerates it.
        yield return $"□ {first.AddHours(24):MM-dd HH:mm}까지: 침해사고는 알게 된 때부터 24시간 안에 KISA(118, boho.or.kr)에 신고합니다 (정보통신망법 — 신고 대상인지 확인).";
        yield return $"□ {first.AddHours(72):MM-dd HH:mm}까지: 개인정보가 유출됐다면 72시간 안에 정보주체에게 알리고 개인정보보호위원회·KISA 에 신고합니다 (개인정보 보호법 — 대상·기준 확인).";
        yield return "□ 복구 전: 원인(들어온 길)을 막았는지 확인한 뒤 백업에서 복구합니다. 같은 길이 열려 있으면 다시 감염됩니다.";
    }

    /// <summary>KISA 침해사고 신고서 초안.</summary>
    public static string KisaDraft(SecurityIncident i, List<OriginFinding> origins, string org, string machine, DateTime first)
    {
        // Section 5 lists each distinct signal title once, joined with commas, however many
        // signals share a title.
        var L = new List<string>
        {
            "침해사고 신고서 (초안) — 한국인터넷진흥원(KISA) 보호나라 boho.or.kr · 118",
            "",
            $"1. 신고 기관·회사: {org}",
            $"2. 담당자·연락처: {Todo}",
            $"3. 사고 인지 일시: {first:yyyy-MM-dd HH:mm}",
            $"4. 피해 시스템: {machine} (Windows PC)",
            $"5. 사고 유형: {string.Join(", ", i.Signals.Select(s => s.Title).Distinct())}",
            $"6. 위험 등급: {i.Level} ({i.RiskBasis})",
            "7. 탐지 내용:",
        };
        // Detection lines are sorted by the signal's UTC time but shown in local time.
        L.AddRange(i.Signals.OrderBy(s => s.Utc).Select(s => $"   - {s.Utc.ToLocalTime():MM-dd HH:mm} [{s.RuleId}] {s.Title} — {s.Evidence}"));
        L.Add("8. 추정 유입 경로:");
        L.AddRange(origins.Count == 0 ? [$"   - 확인 중 {Todo}"] : origins.Select(o => $"   - {o.Kind}: {o.Summary} ({o.Basis})"));
        L.Add("9. 조치 내역:");
        // An empty action log prints a single "none" line instead of leaving section 9 blank.
        L.AddRange(i.Log.Count == 0 ? ["   - 없음"] : i.Log.Select(e => $"   - {e.Utc.ToLocalTime():MM-dd HH:mm} {e.By}: {e.What}"));
        L.Add($"10. 개인정보 유출 여부: {Todo}");
        L.Add($"11. 피해 규모(대수·데이터): {Todo}");
        // Lines are joined with CRLF and there is no trailing line break.
        return string.Join("\r\n", L);
    }

    /// <summary>개인정보 유출 통지문 초안 (정보주체에게). 유출 항목·경위·대응은 확인 뒤 채운다.</summary>
    public static string NoticeDraft(string org, DateTime first) => string.Join("\r\n",
    [
        "개인정보 유출 사실 안내 (초안)",
        "",
        $"{org}은(는) {first:yyyy년 M월 d일 HH시 mm분}경 업무용 PC 의 보안 사고를 알게 되었으며, 이 사고로 고객님의 개인정보가 유출되었을 가능성이 있어 알려 드립니다.",
        "",
        $"1. 유출된(유출 가능성이 있는) 개인정보 항목: {Todo}",
        $"2. 유출된 시점과 경위: {first:yyyy-MM-dd HH:mm} 무렵 악성 행위 탐지 — 자세한 경위 {Todo}",
        "3. 고객님이 하실 수 있는 일: 같은 비밀번호를 쓰는 사이트의 비밀번호를 바꾸시고, 출처가 불분명한 문자·메일의 링크를 누르지 마십시오.",
        $"4. 저희가 한 조치: 해당 PC 를 네트워크에서 분리하고 원인을 조사하고 있습니다. {Todo}",
        $"5. 피해 구제 절차: {Todo} (개인정보침해 신고센터 118, 개인정보 분쟁조정위원회)",
        $"6. 담당 부서·연락처: {Todo}",
        "",
        $"{org} 드림",
    ]);
}
