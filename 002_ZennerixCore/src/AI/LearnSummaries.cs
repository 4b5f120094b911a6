using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Zennerix.Core.Commercial;

namespace Zennerix.Core.AI;

/// <summary>
/// 익명 학습 요약 — 개인정보 안 담은 숫자 요약을 받아두고, LORMEVAN 가 검토해
/// 학습팩(C0 사전·오탐어 목록)으로 묶는 일. 개인정보 원칙:
/// - 보내지 않는 것: 명령줄·경로·계정·폴더·IP·대화 원문·고객 정보 (형식 규칙으로 차단)
/// - 설치 3곳 미만 항목은 학습에 쓰지 않음 (개인 한 곳 영향 차단)
/// - 큰 규칙 c0 변화는 검토 없이 켜지 않음 (쏠림 = 탐지 구멍)
/// </summary>
public static class LearnSummaries
{
    /// <summary>학습 요약 보내기 동의 문서 — id=anon-summary (처리방침 §7 과 분리해 따로 받음)</summary>
    public static readonly TermsDoc ConsentDoc = new("anon-summary", "익명 학습 요약 보내기 (선택)", "1", false,
        "Zennerix 탐지·진단을 더 정확하게 만들기 위해, 동의한 경우에만 다음 숫자 요약을 보냅니다.\n"
      + "- 보내는 것: 탐지 규칙별 울린 횟수, 관리자 판정(실제/오탐) 수, 이번 달 상담 횟수, Zennerix 버전, 판 종류, 설치된 학습팩 이름\n"
      + "- 보내지 않는 것: 명령줄, 파일·폴더 경로, PC·사용자·계정 이름, IP 주소, 상담 문장, 점검 결과 원문\n"
      + "- 식별: 이 PC 에서 따로 만든 무작위 학습 ID 만 씀 (라이선스·설치 ID 와 연결하지 않음)\n"
      + "- 받는 곳: 무료판은 LORMEVAN Labs 수집 서버, 관리형은 회사 서버(기관 관리자가 허락한 경우에만 LORMEVAN 로 전달)\n"
      + "- 보관: 원본 요약 13개월 뒤 삭제, 설치 3곳 미만인 항목은 학습에 쓰지 않음\n"
      + "- 언제든 동의를 철회할 수 있으며, 철회하면 더 보내지 않습니다.");

    public const int MaxBytes = 32_768;        // 본문 크기 한도
    public const int MaxRules = 80;            // 본문 스키마 한도
    public const int MaxCount = 100_000;       // 건수 한도 (상식적인 상한)
    public const int RetentionDays = 395;      // ≈ 13개월 (처리방침)
    public const int PerInstallCap = 20;       // 설치당 건수 상한
    public const int ReviewMinJudged = 30;     // 관리자 검토 기준
    public const double ReviewMaxRealShare = 0.2; // 실제 발생 비율이 이보다 낮으면 검토 대상

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly string[] Editions = ["free", "managed"];

    /// <summary>학습 요약 보내기 동의 여부</summary>
    public static bool Allowed(AiState st) => TermsConsent.SummaryAllowed(st.LearnConsent, [ConsentDoc]);

    /// <summary>학습 ID — L + 24hex (무작위, 설치 ID 와 무관)</summary>
    public static string NewLearnId() =>
        "L" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>현재 상태(AiState)에서 요약 만들기 — 규칙 목록 = 발화한 규칙 + 판정된 규칙</summary>
    public static LearnSummary Build(AiState st, string learnId, string edition, string? packId,
        string agentVersion, DateTime nowUtc)
    {
        // Distinct counts a rule at most once per incident, however many of its signals the
        // incident holds.
        var fired = st.Incidents.SelectMany(i => i.Signals.Select(s => s.RuleId).Distinct())
            .GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var rows = new List<LearnRuleStat>();
        // The ordinal sort and Take(MaxRules) keep the same rules on every build and stay within
        // the MaxRules limit that Problems enforces.
        foreach (var r in fired.Keys.Union(st.RuleStats.Keys, StringComparer.Ordinal)
                     .OrderBy(x => x, StringComparer.Ordinal).Take(MaxRules))
        {
            st.RuleStats.TryGetValue(r, out var rs);
            rows.Add(new LearnRuleStat(r,
                Math.Min(MaxCount, fired.GetValueOrDefault(r)),
                Math.Min(MaxCount, rs?.Real ?? 0),
                Math.Min(MaxCount, (rs?.Total ?? 0) - (rs?.Real ?? 0))));
        }
        // The nonce is uppercase hex while the learn ID is lowercase. Problems checks each case,
        // so changing either format makes summaries fail validation.
        return new LearnSummary(1, learnId, Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), nowUtc,
            agentVersion.Split(' ')[0], edition, packId ?? "", rows, Math.Min(MaxCount, st.ConsultsThisMonth));
    }

    public static byte[] Serialize(LearnSummary s) => JsonSerializer.SerializeToUtf8Bytes(s, Json);

    public static LearnSummary? Parse(byte[] body)
    {
        // Malformed JSON yields null, which Problems reports as a single format problem.
        try { return JsonSerializer.Deserialize<LearnSummary>(body, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 본문 형식 검증 — 범위 밖이면 수신 거부
    /// </summary>
    public static List<string> Problems(LearnSummary? s, DateTime nowUtc)
    {
        var p = new List<string>();
        if (s == null) return ["형식(JSON)"];
        if (s.V != 1) p.Add("형식 버전");
        if (!Regex.IsMatch(s.LearnId ?? "", "^L[0-9a-f]{24}$")) p.Add("학습 ID 형식");
        if (!Regex.IsMatch(s.Nonce ?? "", "^[0-9A-F]{24}$")) p.Add("요청 번호 형식");
        if (!Regex.IsMatch(s.AgentVersion ?? "", @"^\d{1,3}\.\d{1,3}\.\d{1,3}$")) p.Add("버전 형식");
        if (!Editions.Contains(s.Edition)) p.Add("판 형식");
        if (!string.IsNullOrEmpty(s.PackId) && !Regex.IsMatch(s.PackId, @"^SP-\d{4}\.\d{2}\.\d{1,4}$")) p.Add("학습팩 이름 형식");
        // Accepts up to 10 minutes in the future to allow for sender clock skew, and up to 7 days
        // in the past.
        if (s.CreatedUtc > nowUtc.AddMinutes(10) || s.CreatedUtc < nowUtc.AddDays(-7)) p.Add("만든 시각 (7일 안이어야 함)");
        if (s.Consults < 0 || s.Consults > MaxCount) p.Add("상담 수");
        if ((s.Rules?.Count ?? 0) > MaxRules) p.Add("규칙 수");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in s.Rules ?? [])
        {
            // For a null or malformed name, the regex failure short-circuits, so seen.Add never
            // receives null. Duplicate names are reported too, and names in the message are cut to
            // 12 characters.
            if (!Regex.IsMatch(r.Rule ?? "", "^(p-)?[a-z0-9-]{2,40}$") || !seen.Add(r.Rule)) p.Add("규칙 이름 " + (r.Rule?.Length > 12 ? r.Rule[..12] + "…" : r.Rule));
            if (r.Fired < 0 || r.Fired > MaxCount || r.Real < 0 || r.Real > MaxCount || r.False < 0 || r.False > MaxCount)
                p.Add("건수 범위 " + r.Rule);
        }
        return p;
    }

    /// <summary>학습 ID 별로 가장 최근 요약 하나만 남김</summary>
    public static List<LearnSummary> Latest(IEnumerable<LearnSummary> all) =>
        all.GroupBy(s => s.LearnId).Select(g => g.OrderByDescending(s => s.CreatedUtc).First()).ToList();

    /// <summary>
    /// 규칙별 설치 합산 표 — 설치당 건수는 PerInstallCap 로 눌러 담고, 기본 c0 를 10건 무게로 섞어 c0 를 구함.
    /// 설치 minInstalls 곳 미만이거나 기본값 없는 규칙은 쓰지 않음.
    /// </summary>
    public static List<RuleRow> RuleTable(IEnumerable<LearnSummary> all, int minInstalls = 3)
    {
        var rows = new List<RuleRow>();
        // Latest runs first so each install adds one stat per rule. Rules with no real or false
        // judgments are left out entirely.
        var groups = Latest(all)
            .SelectMany(s => (s.Rules ?? []).Where(r => r.Real + r.False > 0).Select(r => (s.LearnId, Stat: r)))
            .GroupBy(x => x.Stat.Rule)
            .OrderBy(g => g.Key, StringComparer.Ordinal);
        foreach (var g in groups)
        {
            var def = SecurityRuleBook.Rules.FirstOrDefault(r => r.Id == g.Key);
            double real = 0, judged = 0;
            foreach (var (_, st) in g)
            {
                var n = st.Real + st.False;
                // Caps each install's influence at PerInstallCap judged alerts. For example, 40
                // real out of 100 judged gives w = 0.2, which counts as 8 real out of 20 judged,
                // so the install's real-share is kept.
                var w = n > PerInstallCap ? (double)PerInstallCap / n : 1.0;
                real += st.Real * w;
                judged += n * w;
            }
            var installs = g.Select(x => x.LearnId).Distinct().Count();
            // The 0.5 fallback only feeds the Basis text, because rows without a definition are
            // never marked used.
            var c0 = def?.C0 ?? 0.5;
            // Damps fleet confidence toward the default c0 as if 10 extra judged alerts matched
            // it. For example, c0 0.5 with 2 real out of 20 judged gives (2 + 5) / 30 = 0.233, so
            // a rule with few judgments stays near its default.
            var fleet = Math.Round((real + c0 * 10) / (judged + 10), 3);
            var used = def != null && installs >= minInstalls;
            var note = def == null ? "학습팩 규칙 (기본값 없음, 참고만)"
                : installs < minInstalls ? $"설치 {installs}곳 < {minInstalls}곳 → 쓰지 않음"
                : "사용";
            // Judged and Real are weighted sums rounded to whole numbers, so Real / Judged in
            // ReviewCandidates is approximate.
            rows.Add(new RuleRow(g.Key, installs, (int)Math.Round(judged), (int)Math.Round(real), c0, fleet, used,
                $"c0 = ({real:0.#} + {c0:0.00}×10)/({judged:0.#} + 10) = {fleet:0.000} · 설치 {installs}곳 · 설치당 최대 {PerInstallCap}건 · {note}"));
        }
        return rows;
    }

    /// <summary>검토 대상 — 쓰는 규칙 중 판정이 충분하고 실제 비율이 낮은 것</summary>
    public static List<RuleRow> ReviewCandidates(List<RuleRow> table) =>
        table.Where(r => r.Used && r.Judged >= ReviewMinJudged && (double)r.Real / r.Judged < ReviewMaxRealShare).ToList();

    /// <summary>학습팩 후보 — 쓰는 규칙의 c0 (0.05~0.95) 만 담음, 90일 유효, 검토 뒤 서명</summary>
    public static ContentPack Candidate(List<RuleRow> table, int installs, string id, int seq, string minAgent, DateTime nowUtc) =>
        new(1, id, seq, minAgent, nowUtc, nowUtc.AddDays(90),
            table.Where(r => r.Used)
                .Select(r => new PackRulePrior(r.Rule, Math.Clamp(r.C0Fleet, 0.05, 0.95), $"설치 {r.Installs}곳·판정 {r.Judged}건"))
                .ToList(),
            new List<string>(), new List<PackCmdRule>(), new List<PackWord>(),
            $"설치 {installs}곳 학습 요약 기반 후보 ({nowUtc:yyyy-MM-dd}) — 검토 뒤 서명");

    /// <summary>규칙별 합산 한 줄</summary>
    public sealed record RuleRow(string Rule, int Installs, int Judged, int Real, double C0Default, double C0Fleet, bool Used, string Basis);
}
