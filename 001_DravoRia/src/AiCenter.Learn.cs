/*
 * Handles the `ai learn` command. It can show the consent state with a numbers-only preview of the
 * anonymous learning summary, record or withdraw consent, or post the summary. LearnAsync loads
 * the shared AI state once and branches on the subcommand. Summary creates this PC's learn ID on
 * first use but leaves saving to whichever branch called it. Consent changes and sends both run
 * inside the change executor, so they are logged. PostLearnAsync picks the destination: the
 * connected company server with the device key when server-managed, otherwise the configured
 * online address.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Zennerix.Core.AI;
using Zennerix.Core.Commercial;
using Zennerix.Core.Remote;
using DravoRia.Platform;

namespace DravoRia;

public sealed partial class AiCenter
{
    /// <summary>익명 학습 요약을 받는 곳 — 무료판은 온라인(공급자) 서버, 관리형은 연결된 회사 서버의 같은 경로.</summary>
    public const string LearnPath = "/api/v1/learn/summary";

    /// <summary>
    /// `ai learn` — 익명 학습 요약: 인자 없으면 동의 상태와 보낼 내용 미리보기(숫자만), `consent [off] --approve 이름` 은
    /// 보내기 동의·철회, `send --approve 이름` 은 동의한 경우에만 보낸다.
    /// 성공 0 · 사용 오류 2 · 보내지 못함(동의 없음·형식·서버) 3 · 승인자 없음 4.
    /// </summary>
    public async Task<int> LearnAsync(params string[] args)
    {
        var a = Plain(args);
        // a[0] = "ai", a[1] = "learn".
        string sub = a.Length > 2 ? a[2] : "status";
        // The approver name is read from the raw arguments. The subcommand and the `off` flag come
        // from the positional words, so a bare `ai learn` falls through to status.
        string? by = Opt(args, "--approve");
        var st = Load();
        // This one flag decides both the edition label written into the summary and which server
        // PostLearnAsync posts to.
        var managed = FreeLicense.ServerManaged(_p);
        switch (sub)
        {
            case "status":
            case "preview":
            {
                _w("익명 학습 요약: " + (LearnSummaries.Allowed(st) ? "보내기 동의함" : "동의 안 함 — 보내지 않습니다")
                   + $" · 받는 곳: {(managed ? "연결된 회사 서버" : FreeLicense.OnlineUrl() is { Length: > 0 } u ? u : "온라인 주소 없음 (appsettings 의 Zennerix:FreeRenewal:Url)")}");
                // Status is otherwise read-only. If this PC has no learn ID yet, Summary creates
                // one, and it is saved here so later previews and sends show the same ID.
                bool fresh = st.RolloutId.Length == 0;
                var s = Summary(st, managed);
                if (fresh) Save(st);
                _w($"보낼 내용 (숫자만): 학습 ID {s.LearnId} · 버전 {s.AgentVersion} · 판 {s.Edition} · 학습팩 {(s.PackId.Length > 0 ? s.PackId : "없음")} · 이번 달 상담 {s.Consults}번");
                if (s.Rules.Count == 0) _w("  규칙별 숫자: 아직 없음 (울린 규칙·판정이 없음)");
                foreach (var r in s.Rules) _w($"  규칙 {r.Rule}: 울림 {r.Fired} · 실제 {r.Real} · 오탐 {r.False}");
                // Format problems are only listed in the preview. The send branch refuses to post
                // while any of them remain.
                foreach (var p in LearnSummaries.Problems(s, _clock.Now.ToUniversalTime())) _w("  ※ 형식 문제: " + p);
                _w("보내지 않는 것: 명령줄, 파일·폴더 경로, PC·사용자·계정 이름, IP 주소, 상담 문장, 점검 결과 원문");
                if (!LearnSummaries.Allowed(st)) _w("보내려면: ai learn consent --approve 이름  →  ai learn send --approve 이름");
                return 0;
            }
            case "consent":
            {
                // Only the exact word `off` after `consent` withdraws consent. Any other word, or
                // none, is taken as agreeing.
                bool off = a.Length > 3 && a[3] == "off";
                if (string.IsNullOrWhiteSpace(by))
                {
                    // Without an approver, nothing is changed: the consent text is printed (only
                    // when agreeing) and code 4 is returned.
                    if (!off) _w(LearnSummaries.ConsentDoc.Text);
                    _w(off ? "동의를 철회하려면 --approve 이름 을 붙이세요." : "위 내용에 동의하려면 --approve 이름 을 붙이세요.");
                    return 4;
                }
                // Withdrawal records the same consent document with an empty agreed set. The
                // stored record therefore says "refused" instead of being removed.
                var agreed = off ? new HashSet<string>() : new HashSet<string> { LearnSummaries.ConsentDoc.Id };
                var rec = TermsConsent.Record(managed ? "managed" : "free", [LearnSummaries.ConsentDoc], agreed, _clock.Now.ToUniversalTime());
                // The state is assigned and saved only inside the executor callback, so the change
                // is logged together with the approver's name.
                bool ok = await Exec().RunAsync($"익명 학습 요약 보내기 {(off ? "동의 철회" : "동의")} (승인 {by.Trim()})",
                    _ => { st.LearnConsent = rec; Save(st); return Task.CompletedTask; }).ConfigureAwait(false);
                _w(!ok ? "바꾸지 못했습니다" : off ? "동의를 철회했습니다 — 더 보내지 않습니다." : "동의했습니다. 보내기: ai learn send --approve 이름");
                return ok ? 0 : 1;
            }
            case "send":
            {
                // Checks run in this order: approver (4), consent (3), then format (3). A missing
                // approver is therefore reported even when consent is also missing.
                if (string.IsNullOrWhiteSpace(by)) { _w("익명 학습 요약을 보내려면 --approve 승인자이름 을 붙이세요 (보낼 내용: ai learn)."); return 4; }
                if (!LearnSummaries.Allowed(st)) { _w("보내기에 동의하지 않아 보내지 않습니다 (동의: ai learn consent --approve 이름)."); return 3; }
                var s = Summary(st, managed);
                var nowUtc = _clock.Now.ToUniversalTime();
                var problems = LearnSummaries.Problems(s, nowUtc);
                if (problems.Count > 0) { _w("보낼 내용이 형식에 맞지 않아 보내지 않습니다: " + string.Join(", ", problems)); return 3; }
                // 학습 ID 를 새로 만들었으면 보내기 전에 저장해 둔다 — 다음 요약이 같은 ID 로 묶이게.
                Save(st);
                // The body is serialized once, before the executor runs, and the same bytes are
                // posted.
                var body = LearnSummaries.Serialize(s);
                // These are filled in inside the callback so the failure message can show the
                // server's code and reply. A status of 0 means no reply came back, because the
                // connection info or address was missing or the post threw.
                int status = 0;
                string answer = "";
                bool sent = await Exec().RunAsync($"익명 학습 요약 보내기 (규칙 {s.Rules.Count}개, 승인 {by.Trim()})", async _ =>
                {
                    (status, answer) = await PostLearnAsync(managed, body).ConfigureAwait(false);
                    // Any non-2xx reply is turned into an exception so the executor counts the
                    // send as failed. For example, a 413 gives sent = false and the message
                    // "(413): reply".
                    if (status is < 200 or > 299) throw new InvalidOperationException($"서버가 받지 않음 ({status}): {answer}");
                }).ConfigureAwait(false);
                // In dry-run the method always reports "not sent" and returns 0, whatever the
                // executor returned.
                if (_dry) { _w("모의 실행: 보내지 않았습니다."); return 0; }
                _w(sent ? "익명 학습 요약을 보냈습니다." : "보내지 못했습니다" + (status > 0 ? $" ({status}): {answer}" : " (change_log.csv 참고)"));
                return sent ? 0 : 3;
            }
        }
        _w("ai learn | ai learn consent [off] --approve 이름 | ai learn send --approve 이름");
        return 2;
    }

    /// <summary>지금 상태의 요약. 학습 ID 는 배포 순번과 같은 이 PC 의 무작위 ID(없으면 만든다, 저장은 부른 쪽).</summary>
    private LearnSummary Summary(AiState st, bool managed)
    {
        // The learn ID reuses RolloutId. Once set it is never replaced here, so every summary from
        // this PC carries the same ID.
        if (st.RolloutId.Length == 0) st.RolloutId = LearnSummaries.NewLearnId();
        return LearnSummaries.Build(st, st.RolloutId, managed ? "managed" : "free", ActivePack().pack?.Id,
            AgentPaths.AppVersion, _clock.Now.ToUniversalTime());
    }

    /// <summary>보내기 — 관리형은 기기 인증서로 회사 서버에, 무료판은 온라인 주소로. (상태 코드, 답 글).</summary>
    private async Task<(int Status, string Body)> PostLearnAsync(bool managed, byte[] body)
    {
        if (managed)
        {
            // Managed sending needs the saved remote connection state. If it cannot be loaded, the
            // exception reaches the executor in LearnAsync and the send is counted as failed.
            var rs = RemoteState.Load(RemoteAgent.StateFile(_p)) ?? throw new InvalidOperationException("서버 연결 정보를 읽지 못함");
            // The device key is opened for this one post and disposed when the method returns.
            using var key = CngDeviceKey.Open(rs.KeyName, rs.KeyStorage);
            return await RemoteClient.PostLearnAsync(rs, key, LearnPath, body).ConfigureAwait(false);
        }
        var url = FreeLicense.OnlineUrl();
        // An empty address throws instead of posting to a bare path. LearnAsync then reports the
        // send as failed with status 0.
        if (url.Length == 0) throw new InvalidOperationException("온라인 주소가 없습니다 (appsettings 의 Zennerix:FreeRenewal:Url)");
        // A new client with a 30-second timeout is made per send. A timeout surfaces as an
        // exception that the executor records as a failure.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        using var resp = await http.PostAsync(url + LearnPath, content).ConfigureAwait(false);
        // The numeric status and the trimmed reply are returned whatever the status is. LearnAsync
        // decides what counts as accepted.
        return ((int)resp.StatusCode, (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim());
    }
}
