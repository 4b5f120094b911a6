using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zennerix.Core.Remote;

namespace Zennerix.Core.Licensing;

// PC가 클라우드의 서명 대기열을 받아 여기서 서명하고 결과를 올려요.
// 요청마다 자동 서명으로 만든 확인 머리글(SignQueueAuth)을 붙여요.

public static class SignQueueClient
{
    public sealed record Job(string Id, string Code);
    public sealed record Outcome(string Id, string Customer, bool Ok, string Text);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<(List<Outcome> Done, string? Fail)> RunAsync(
        HttpClient http,
        string baseUrl,
        IActionSigner key,
        Func<LicenseIssueAsk, (string? Signature, string Problem)> sign,
        Func<DateTime> utcNow,
        CancellationToken ct = default)
    {
        var done = new List<Outcome>();
        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return (done, "클라우드 주소는 https:// 로 시작해야 합니다");

        List<Job>? jobs;
        try
        {
            // The base address always ends with "/", also after a path, so the path's leading "/"
            // is dropped to avoid "//".
            using var get = new HttpRequestMessage(HttpMethod.Get, u.ToString() + SignQueueAuth.QueuePath.TrimStart('/'));
            // Each request needs its own header, because the nonce is single-use and the purpose
            // must match the endpoint.
            get.Headers.Add(SignQueueAuth.Header, SignQueueAuth.Make(key, "queue", u.Host, utcNow()));
            using var resp = await http.SendAsync(get, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = (await resp.Content.ReadAsStringAsync(ct)).Trim();
                return (done, resp.StatusCode == HttpStatusCode.NotFound
                    ? "클라우드 서버가 자동 서명을 지원하지 않습니다 (서버 0.32.0 이상 필요)"
                    : $"클라우드가 거절했습니다 ({(int)resp.StatusCode})" + (body.Length is > 0 and < 200 ? ": " + body : ""));
            }
            // A JSON null body gives null, and the loop treats that as no jobs.
            jobs = JsonSerializer.Deserialize<List<Job>>(await resp.Content.ReadAsStringAsync(ct), Json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (done, "클라우드에 연결하지 못했습니다: " + e.Message);
        }

        foreach (var job in jobs ?? [])
        {
            // A code that fails to parse is still uploaded with the parser's problem, so the job
            // is not silently skipped.
            var (ask, parseProblem) = LicenseRequestCodec.ParseIssue(job.Code);
            string? sig = null;
            string problem = parseProblem;
            if (ask is not null)
                try
                {
                    (sig, problem) = sign(ask);
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or CryptographicException or System.IO.IOException)
                {
                    problem = e.Message;
                }

            var result = new SignResult(job.Id, sig ?? "", sig is null ? problem ?? "서명하지 못했습니다" : "");
            try
            {
                using var post = new HttpRequestMessage(HttpMethod.Post, u.ToString() + SignQueueAuth.ResultPath.TrimStart('/'));
                post.Headers.Add(SignQueueAuth.Header, SignQueueAuth.Make(key, "result", u.Host, utcNow()));
                post.Content = JsonContent.Create(result, options: Json);
                using var resp = await http.SendAsync(post, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                string reason = "";
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    reason = doc.RootElement.GetProperty("problem").GetString() ?? "";
                }
                catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    reason = body.Length < 200 ? body : "";
                }
                // If the cloud accepts an upload that carries a failure, the job still counts as
                // not done.
                var ok = resp.IsSuccessStatusCode && sig is not null;
                done.Add(new Outcome(job.Id, ask?.Customer ?? "", ok,
                    ok ? $"PC {ask!.Devices}대 · {ask.Months}개월 서명해 올림"
                         : sig is null ? "서명 못 함: " + result.Problem : "클라우드가 받지 않음: " + reason));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // A transport failure on one job is recorded, and the loop moves on to the next
                // job.
                done.Add(new Outcome(job.Id, ask?.Customer ?? "", false, "올리지 못함 (다음 확인 때 다시): " + e.Message));
            }
        }
        // Fail is null even when some jobs failed, since each job's result is in Done.
        return (done, null);
    }
}
