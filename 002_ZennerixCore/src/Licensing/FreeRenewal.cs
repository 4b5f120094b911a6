namespace Zennerix.Core.Licensing;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zennerix.Core.Incidents;
using Zennerix.Core.Remote;

/// <summary>
/// 무료판 자동/반자동 갱신. 개인정보는 보내지 않는다.
/// - 요청: <see cref="RenewalReport"/>(MTRF1) — 설치ID·버전·Windows 종류·기간 숫자만.
/// - 코드: <see cref="RenewalGrant"/>(MTRN1) — 공급자 개인키로 서명, 원요청 설치ID를 반드시 반영해 복제 방지.
/// </summary>
public static class FreeRenewal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string RequestPrefix = "MTRF1.";
    public const string CodePrefix = "MTRN1.";
    /// <summary>한 번 갱신에 늘어나는 기간(개월).</summary>
    public const int Months = 8;
    /// <summary>만료 전 갱신하면 남은 날을 버리지 않도록 넘기는 날짜(일).</summary>
    public const int CarryDays = 7;
    /// <summary>이 날짜 안에 사용 기한이 끝나면 요청을 만든다.</summary>
    public const int SoonDays = 7;

    public static FreeState NewState(DateOnly today) => new()
    {
        InstallId = "I-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
        FirstStart = today,
    };

    /// <summary>기한 상태 + 유효한 저장 코드가 있으면 그 기한을 반영한 숫자.</summary>
    public static FreeStatus Status(FreeState st, DateOnly today, IEnumerable<byte[]> keys)
    {
        var until = st.FirstStart.AddMonths(Months);
        string? note = null;
        if (st.Code.Length > 0)
        {
            var (g, err) = VerifyCode(st.Code, keys);
            // A stored code only extends the base period, never shortens it. It counts only when
            // it matches this install ID.
            if (g is not null && g.InstallId == st.InstallId) { if (g.Until > until) until = g.Until; }
            else note = "저장된 갱신 코드가 맞지 않아 무시했습니다" + (err is null ? "" : " (" + err + ")");
        }
        var days = until.DayNumber - today.DayNumber;
        // Days is negative after expiry, and the remaining count is clamped to 0. "Soon" covers
        // 0..7 days, including the last day itself.
        return new FreeStatus(days >= 0, until, Math.Max(0, days), days >= 0 && days <= SoonDays, note);
    }

    /// <summary>
    /// 갱신 코드 1장의 기한: 만료 7일 이내에 받으면 남은 날을 버리지 않도록
    /// 현재 만료일부터 연장하고, 만료된 뒤 받으면 오늘부터 연장한다 (한도 = 오늘 + 7일).
    /// </summary>
    public static DateOnly NextUntil(DateOnly current, DateOnly today)
    {
        var carryFrom = today.AddDays(CarryDays);
        // The anchor is the earlier of the current expiry and today+7. Expiry in 3 days gives
        // expiry+8 months; expiry in 30 days gives today+7+8 months, so early renewals cannot
        // stack time.
        var anchor = current > carryFrom ? carryFrom : current; // 오늘~+7일 사이로 자른다
        // Expired 10 days ago gives today+8 months.
        if (anchor < today) anchor = today;                     // 이미 만료됐으면 오늘부터
        return anchor.AddMonths(Months);
    }

    /// <summary>숫자만으로 요청 보고서를 만든다(설치ID·버전·Windows 종류·기간·숫자뿐).</summary>
    public static RenewalReport Build(IncidentFile f, FreeState st, FreeStatus status, DateTime nowUtc, string agentVersion, string windows, bool shareStats = false)
    {
        // With nothing sent yet, the period starts at midnight UTC on the first-start day.
        var from = st.LastSent ?? st.FirstStart.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var types = new List<TypeStat>();
        var fixes = new List<FixStat>();
        if (shareStats)
        {
            // 통계 숫자(장애 유형+other / 조치 문구+효과 횟수)만 만든다.
            types = f.Items.GroupBy(i => i.TypeId.StartsWith("other:", StringComparison.Ordinal) ? "other" : i.TypeId)
                .Select(g => new TypeStat(g.Key, g.Key == "other" ? "기타 (조치 지식에 없는 장애)" : g.First().Title,
                    g.Count(), g.Sum(i => i.Count), g.Sum(i => i.Recurrences), g.Count(i => i.IsOpen))).OrderByDescending(t => t.Occurrences).ToList();
            // Fix statistics are renamed to "other" like the incident types, so rows that differed
            // only in the suffix now collide.
            fixes = IncidentEngine.Learn(f, nowUtc).Select(s => s with { TypeId = s.TypeId.StartsWith("other:", StringComparison.Ordinal) ? "other" : s.TypeId }).ToList();
            fixes = IncidentEngine.Merge(fixes); // other로 합쳐지면서 중복된 줄을 하나로
        }
        return new RenewalReport(
            Version: 1,
            InstallId: st.InstallId,
            // 요청번호도 암호학적 난수 — 같은 PC의 두 요청을 서버가 이어 붙이지 못한다.
            Nonce: Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
            CreatedAt: nowUtc,
            AgentVersion: agentVersion,
            Windows: windows,
            From: from,
            To: nowUtc,
            CurrentUntil: status.Until,
            Types: types,
            Fixes: fixes,
            Stats: shareStats
        );
    }

    /// <summary>OS 표시 문자열에서 Windows 종류만 뽑는다(예: "Windows 11 Pro (build ...)" → "Windows 11").</summary>
    public static string WindowsMajor(string? osText) =>
        osText?.Contains("Windows 11", StringComparison.OrdinalIgnoreCase) == true ? "Windows 11"
        : osText?.Contains("Windows 10", StringComparison.OrdinalIgnoreCase) == true ? "Windows 10"
        : "Windows";

    /// <summary>보냄 화면용 줄.</summary>
    public static IEnumerable<string> Preview(RenewalReport r)
    {
        yield return "■ 갱신에 꼭 필요한 항목 (무료판 사용 기간 확인·연장)";
        yield return "  1. 설치 ID: " + r.InstallId + "  (설치할 때 만든 무작위 번호 — PC·사용자와 연결되지 않음)";
        yield return "  2. 요청 번호: " + r.Nonce + "  (이번 갱신 요청을 가리키는 무작위 번호)";
        yield return $"  3. 지금 사용 기한: {r.CurrentUntil:yyyy-MM-dd}";
        yield return "  4. Zennerix 버전: " + r.AgentVersion + " · Windows 종류: " + r.Windows;
        yield return $"  5. 기간: {r.From.ToLocalTime():yyyy-MM-dd} ~ {r.To.ToLocalTime():yyyy-MM-dd}";
        yield return "";
        if (r.Stats)
        {
            yield return "■ 선택: 품질개선 통계 — 보냄 (동의함)";
            yield return $"  6. 장애 유형별 숫자 ({r.Types.Count}가지): 유형 · 장애 수 · 발생 횟수 · 재발 횟수 · 열린 수";
            if (r.Types.Count == 0) yield return "      (기록된 장애 없음 — '장애 없음'도 그대로 보냅니다)";
            foreach (var t in r.Types) yield return $"      - {t.Title}: 장애 {t.Incidents} · 발생 {t.Occurrences} · 재발 {t.Recurrences} · 열림 {t.Open}";
            yield return $"  7. 조치 방법별 효과 ({r.Fixes.Count}가지): 유형 · 조치 · 효과 있음 · 효과 없음 · 관찰 중";
            foreach (var s in r.Fixes) yield return $"      - {s.TypeId} / {s.Title}: 효과 {s.Worked} · 없음 {s.Failed} · 관찰 {s.Pending}";
            yield return "  쓰임: Zennerix 조치 지식과 추천 순서를 다듬는 데만 씁니다. 다음 갱신 때 '보내지 않음'을 고르면 철회됩니다.";
        }
        else yield return "■ 선택: 품질개선 통계 — 보내지 않음 (동의하지 않음. 갱신과 기본 기능에는 영향 없음)";
        yield return "";
        yield return "■ 보내지 않는 것";
        yield return "  PC 이름 · 사용자 이름 · IP 주소 · 파일 경로 · 점검 값 · 메모 · 발생 시각 목록 · 설치 프로그램 · 개인 파일";
        yield return "";
        yield return "■ 갱신하지 않으면";
        yield return "  점검·조치 안내·감시 알림은 계속 쓸 수 있고, 수정·백업·자동 복구만 잠깁니다.";
        yield return "";
        yield return "■ 받는 곳 · 보관";
        yield return "  LORMEVAN Labs (welritix.cloud) 가 받고, 395일이 지나면 지웁니다. 보내기 전에 개인정보가 섞였는지 검사하고,";
        yield return "  섞였으면 보내지 않습니다 (서버도 한 번 더 검사).";
        yield return "  개인정보 처리방침: https://welritix.cloud/privacy  ·  삭제 요청: 위 주소의 '열람·정정·삭제 요청' (설치 ID 를 알려 주세요)";
    }

    /// <summary>로컬 파일로 물러나도 되는지: 응답 상태가 없거나(통신 장애) 5xx·404·408·429 이면 허용하고,
    /// 그 밖의 응답(받는 곳이 요청을 거절함)에는 우회하지 않는다.</summary>
    public static bool FileFallbackAllowed(int? httpStatus) =>
        httpStatus is not (< 500 and not (404 or 408 or 429));

    /// <summary>서명·검증 없이 요청 문자열만(클립보드·파일 수거용).</summary>
    public static string EncodeRequest(RenewalReport r) =>
        RequestPrefix + ActionSigning.B64Url(JsonSerializer.SerializeToUtf8Bytes(r, Json));

    /// <summary>요청 문자열(<see cref="EncodeRequest"/>)을 되읽는다(공급자 쪽). 형식이 틀리면 이유를 돌려준다.</summary>
    public static (RenewalReport? R, string? Why) ParseRequest(string? payload)
    {
        var text = payload?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(RequestPrefix, StringComparison.Ordinal))
            return (null, "갱신 요청 형식이 아닙니다 (" + RequestPrefix + "로 시작해야 함)");
        RenewalReport? r;
        try { r = JsonSerializer.Deserialize<RenewalReport>(ActionSigning.FromB64Url(text[RequestPrefix.Length..]), Json); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return (null, "갱신 요청이 잘렸거나 바뀌었습니다"); }
        // Only version 1 requests are read. Lists a request left out are refused here, so the
        // summary code never meets a null list.
        if (r is null || r.Version != 1) return (null, "지원하지 않는 요청 버전입니다");
        if (string.IsNullOrEmpty(r.InstallId) || r.Types is null || r.Fixes is null)
            return (null, "갱신 요청 내용을 읽지 못했습니다");
        return (r, null);
    }

    /// <summary>공급자가 갱신 코드를 만든다. 기한은 현재 만료일에서 지정 개월만큼 연장.</summary>
    public static (string Code, RenewalGrant Grant) IssueMonths(RenewalReport r, int months, DateOnly today, DateTime nowUtc, IActionSigner signer)
    {
        // 원요청의 만료일을 다시 쓰지 않는다: 7일 이내 만료분은 남은 날이 사라지지 않도록 연장하되,
        // 이미 만료된 요청에는 오늘부터 최대 months개월만 준다.
        var carryFrom = today.AddDays(CarryDays);
        // This is the same minimum-then-floor rule as NextUntil, except the month count comes from
        // the caller.
        var anchor = r.CurrentUntil < carryFrom ? r.CurrentUntil : carryFrom;
        if (anchor < today) anchor = today;
        // Months are clamped to 1..60, so 0 still grants one month and 100 grants 60.
        var grant = new RenewalGrant(1, r.InstallId, r.Nonce, anchor.AddMonths(Math.Clamp(months, 1, 60)), nowUtc);
        return (Issue(grant, signer), grant);
    }

    /// <summary>자동 갱신 코드: 기한만 붙이면 되어 만료일 대조가 필요 없다.</summary>
    public static (string Code, RenewalGrant Grant) Issue(RenewalReport r, DateOnly today, DateTime nowUtc, IActionSigner signer)
    {
        var grant = new RenewalGrant(1, r.InstallId, r.Nonce, NextUntil(r.CurrentUntil, today), nowUtc);
        return (Issue(grant, signer), grant);
    }

    /// <summary>
    /// The signature covers the exact serialized bytes carried in the code, so the payload must not
    /// be re-serialized before verification.
    /// </summary>
    private static string Issue(RenewalGrant g, IActionSigner signer)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(g, Json);
        return CodePrefix + ActionSigning.B64Url(bytes) + "." + ActionSigning.B64Url(signer.Sign(bytes)) + "." + ActionSigning.Fingerprint(signer.PublicKey);
    }

    public static (RenewalGrant? Grant, string? Error) VerifyCode(string? text, IEnumerable<byte[]> keys)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(CodePrefix, StringComparison.Ordinal))
            return (null, "갱신 코드 형식이 아닙니다 (" + CodePrefix + "로 시작해야 함)");
        var parts = text[CodePrefix.Length..].Split('.');
        // The code must be exactly payload.signature.fingerprint. Base64url never contains '.', so
        // a different part count means the text was cut or joined.
        if (parts.Length != 3 || parts[2].Length != 64) return (null, "갱신 코드가 잘렸거나 바뀌었습니다");
        byte[] bytes, sig;
        try { bytes = ActionSigning.FromB64Url(parts[0]); sig = ActionSigning.FromB64Url(parts[1]); }
        catch (FormatException) { return (null, "갱신 코드가 잘렸거나 바뀌었습니다"); }
        // The fingerprint from the text is lowercased before it is compared with the fingerprint
        // computed for each accepted key.
        var pub = keys.FirstOrDefault(k => ActionSigning.Fingerprint(k) == parts[2].ToLowerInvariant());
        if (pub is null) return (null, "Zennerix 공급자가 발급한 코드가 아닙니다");
        // The signature is checked over the raw payload bytes before any JSON is parsed, so
        // unsigned content is never deserialized.
        if (!ActionSigning.Verify(pub, bytes, sig)) return (null, "서명이 맞지 않습니다 (내용이 바뀌었거나 위조)");
        try
        {
            var g = JsonSerializer.Deserialize<RenewalGrant>(bytes, Json);
            // Only version 1 grants are accepted. A null result from the deserializer is reported
            // the same way.
            return g is null || g.Version != 1 ? (null, "지원하지 않는 코드 버전입니다") : (g, null);
        }
        catch (JsonException) { return (null, "갱신 코드 내용을 읽지 못했습니다"); }
    }

    /// <summary>코드를 내 상태에 적용한다. 성공 시 null, 실패 시 이유.
    /// 서명된 코드는 내가 지금 기다리는 요청(RequestNonce)·보낸 적 있는 요청(PendingNonce)이어야 쓴다:
    /// 내용을 바꿔 붙이지 못하고, 요청을 다시 만든 뒤의 늦은 응답도 받지 않는다.</summary>
    public static string? Apply(FreeState st, string? code, IEnumerable<byte[]> keys, DateTime nowUtc)
    {
        var (g, err) = VerifyCode(code, keys);
        if (g is null) return err;
        if (g.InstallId != st.InstallId) return "다른 PC(설치)용 갱신 코드입니다";
        // A code is accepted for the current automatic request's nonce, or else for the pending
        // manual one. Any other nonce, such as a late reply to a replaced request, is refused.
        var fresh = st.RequestNonce.Length > 0 && g.Nonce == st.RequestNonce;
        if (!fresh && (st.PendingNonce.Length == 0 || g.Nonce != st.PendingNonce))
            return "이 PC에서 지금 기다리는 갱신 요청의 코드가 아닙니다 (요청을 새로 만들었다면 새 요청으로 다시 받으세요)";
        // The code is non-null here because VerifyCode only returns a grant for non-empty text.
        st.Code = code!.Trim();
        // 자동 경로로 받은 코드면 그 요청 흔적을 치운다.
        if (fresh)
        {
            st.RequestId = "";
            st.RequestTicket = "";
            st.RequestNonce = "";
            st.RequestAt = null;
        }
        // Only the path that matched is cleared. The other flow's nonce is left in place.
        if (!fresh) st.PendingNonce = ""; // 수동(파일) 경로 흐름을 치운다
        st.PendingCreated = null;
        st.LastSent = nowUtc;
        st.History.Add($"{nowUtc:yyyy-MM-dd} 갱신 → {g.Until:yyyy-MM-dd}");
        // History keeps at most 36 entries, dropping the oldest.
        if (st.History.Count > 36) st.History.RemoveAt(0);
        return null;
    }

    /// <summary>'품질 개선' 통계 집계.
    /// 같은 설치가 여러 번 보낸 요청은 그 중 최신 하나만(이중 집계 방지).</summary>
    public static List<string> Summary(IEnumerable<RenewalReport> all)
    {
        var stats = all.Where(r => r.Stats).ToList();
        // Only the newest stats report per install is kept, so an install that sent several
        // reports is counted once.
        var latest = stats.GroupBy(r => r.InstallId).Select(g => g.OrderByDescending(r => r.CreatedAt).First()).ToList();
        var lines = new List<string> { $"보고서 {stats.Count}건 · 설치 {latest.Count}곳 (설치마다 최신 보고서 기준)", "" };
        lines.Add("[장애 유형별] 유형 · 설치 수 · 장애 · 발생 · 재발");
        // The install count per type counts distinct installs, not reports.
        foreach (var g in latest.SelectMany(r => r.Types.Select(t => (r.InstallId, t))).GroupBy(x => x.t.TypeId).OrderByDescending(g => g.Sum(x => x.t.Occurrences)))
            lines.Add($"  {g.First().t.Title}: {g.Select(x => x.InstallId).Distinct().Count()} · {g.Sum(x => x.t.Incidents)} · {g.Sum(x => x.t.Occurrences)} · {g.Sum(x => x.t.Recurrences)}");
        lines.Add("");
        lines.Add("[조치 효과] 유형 / 조치 · 효과 있음/판정 · 점수=(효과+1)/(판정+2)");
        foreach (var s in IncidentEngine.Merge(latest.SelectMany(r => r.Fixes)))
            lines.Add($"  {s.TypeId} / {s.Title} · {s.Worked}/{s.N} · {s.Score:0.00}");
        return lines;
    }

    public static FreeState Load(string path)
    {
        // A missing, unreadable or malformed file yields a default-constructed state, not one from
        // NewState.
        try { return File.Exists(path) ? (JsonSerializer.Deserialize<FreeState>(File.ReadAllText(path), Json) ?? new()) : new(); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>원자적 저장: 임시 파일에 쓴 뒤 교체한다.</summary>
    public static void Save(string path, FreeState st)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target so the replace or move stays within one directory.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(st, Json), Encoding.UTF8);
        // File.Replace needs an existing target, so the first save moves the temp file into place
        // instead. Either way a crash leaves the old file or the new one, never half of each.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }
}
