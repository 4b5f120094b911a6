using System.Linq;

namespace Zennerix.Core.AI;

/// <summary>AI 판정 요청에 넣는 몸통(텍스트 조립)만. "댓글로 보낸 재료" — 세 곳(판정 갱신·업무 자동 넘김·사용자에게 보내는 알림)이 쓴다.
/// 관리자·담당자 환경에서도 결과를 받아 볼 수 있도록, 정책가이드(처리 안내)도 함께 보낸다
/// (받는 프로그램이 끝내 쓰지 않아도 해가 없다). 누가 보낼지·어디 적을지는 Zennerix 앱이 다시 고른다 — 이 메서드들은
/// 텍스트만 만들고 판단하지 않는다 (앱을 따로 만들면 복사본이 생겨 규칙이 갈린다).</summary>
public static class JudgePrompt
{
    /// <summary>사용자에게 보내는 문장 한 건의 근거 분량 상한 — '본' 만큼만 보낸다(운영 DB 길이 제한(Subject 255자)과 무관).
    /// UTF-8 220바이트 ≈ 두 줄 — 책임 컴포넌트가 쓰는 상한(Render.Clip)과 맞춘다.</summary>
    public const int MaxEvidence = 220;

    /// <summary>AI 판정 요청 본문 — 사고 1건, 운영자가 읽을 대로.</summary>
    public static string Text(SecurityIncident i)
    {
        // Repeated signal titles are listed once, in first-seen order.
        string titles = string.Join(", ", i.Signals.Select(x => x.Title).Distinct());
        // 걸린 내용 원문(점수표 '본': 이 줄이 보고서의 본줄기). 파생(Proposed)에는 이 반복 필드가 굳기 전 "알 수 없음" 표기가 남아 있어,
        // 원문(Signals의 Evidence)을 앞줄 그대로 실어 보낸다 — Flat은 페이로드 방식이 아니라 출력 방식.
        var evidence = i.Signals.Select(x => Flat(x.Evidence)).Where(x => x.Length > 0).Distinct().Take(2).ToList();
        // At most two distinct non-empty evidence lines are sent.
        var lines = new List<string> { $"보안 경고 {i.Id} — {titles}" };
        if (evidence.Count > 0)
        { lines.Add(""); lines.Add("걸린 내용:"); lines.AddRange(evidence.Select(e => $"  {Clip(e)}")); }
        lines.Add("");
        // Zennerix가 자기 작업을 '프로그램 설치'로 오탐한 사례 → 운영자가 "Zennerix 작업이면 오탐"을 보고
        // 그 탐지 규칙의 확진을 깎을 수 있게 한다. 맨 앞줄 Flat로 평탄화 — "걸린 내용" 목록은 안 바뀜.
        if (evidence.Any(e => e.Contains("Zennerix", System.StringComparison.OrdinalIgnoreCase))) lines.Add(
            "참고: 내용에 'Zennerix'가 보입니다. 직접 설치·실행한 Zennerix 작업(예: 운영자 PC 클라우드 백업 "
            + "받기)이 맞으면 '위협 아님 (오탐)'을 고르세요. 모르는 작업이면 '잘 모르겠음'.");
        else lines.Add("직접 실행했거나 설치한 프로그램이면 '위협 아님', 모르는 것이면 '잘 모르겠음'을 고르세요.");
        lines.Add("이 경고가 실제 위협이었나요? (판정하면 탐지 규칙이 더 정확해집니다)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Null becomes empty. CR, LF and tab runs become single spaces, so "a\r\n\tb" turns into "a b"
    /// and each piece of evidence stays on one line.
    /// </summary>
    static string Flat(string s) =>
        string.Join(" ", (s ?? "").Split(['\r', '\n', '\t'], System.StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Cuts at MaxEvidence string characters and adds "…", so a 300-character line becomes 220
    /// characters plus the ellipsis.
    /// </summary>
    static string Clip(string s) => s.Length > MaxEvidence ? s[..MaxEvidence] + "…" : s;

    /// <summary>사용자에게 보내는 알림 제목·본문 — 탐지·대응 사실 위주, "우리 차단 도구"가 쉬는 동안에도 필요한 조언 포함.
    /// 차단 도구(EDR)를 함께 쓰는 사고에서, 도구가 놓친 것을 운영자가 보고 직접 판단·조치할 수 있게 한다.
    /// 보안 조치가 단계적이라, 본문은 AI가 보는 사건과 "같은 판단"이면서 사용자가 지금 할 수 있는 일만 보낸다.</summary>
    public static (string Title, string Body) Alert(SecurityIncident i, bool autoBlocked)
    {
        // 제목은 중복을 접어 읽기 쉽게, 본문엔 전체 목록 + 근거 앞줄
        var titles = i.Signals.Select(x => x.Title).Distinct().ToList();
        // With no signals the title falls back to "보안 경고".
        string title = $"Zennerix 보안: {i.Level} — {titles.FirstOrDefault() ?? "보안 경고"}";
        var body = new List<string>();
        // A single title is already in the alert title, so the body lists titles only when there
        // are two or more.
        if (titles.Count > 1) body.Add(string.Join(", ", titles));
        var proof = i.Signals.Select(x => Flat(x.Evidence)).FirstOrDefault(x => x.Length > 0);
        // The alert body keeps only 120 characters of the first non-empty evidence, which is
        // shorter than the MaxEvidence limit used for the prompt.
        if (proof != null) body.Add($"걸린 내용: {(proof.Length <= 120 ? proof : proof[..120] + "…")}");
        // autoBlocked takes precedence over the proposal count.
        if (autoBlocked) body.Add("긴급 자동 차단 실행: " + string.Join(", ", i.Proposed.Select(p => p.Title)) + " (되돌리기: AI 보안 › 방어 조치 되돌리기)");
        else if (i.Proposed.Count > 0) body.Add($"제안 조치 {i.Proposed.Count}건 — 승인해야 실행됩니다 (Zennerix 창 › AI 보안 › 사건 목록).");
        else body.Add("막거나 바꾼 것은 없습니다. 직접 실행한 작업이면 '위협 아님'으로 판정하세요 (AI 보안 › 사건 목록 또는 [점검하고 고치기]).");
        return (title, string.Join("\n", body));
    }
}
