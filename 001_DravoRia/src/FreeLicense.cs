using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DravoRia.Platform;
using Zennerix.Core.Licensing;
using Zennerix.Core.Remote;

namespace DravoRia;

/// <summary>
/// 무료판 기간 — 설치 ID·기한 상태를 이 PC 에 두고, 갱신 요청(온라인·파일)·갱신 코드 적용·운영자 연장 요청을
/// 코어의 <see cref="FreeRenewal"/> 로 한다. 기한이 지나면 점검·안내·감시 알림은 그대로 쓰고, 수정·백업·자동 복구만 잠근다.
/// 서버·클라우드에 연결된 PC 는 그쪽 라이선스를 따르므로 무료판 기한을 보지 않는다.
/// 갱신 코드는 공급자 키(<see cref="VendorKeys.ForRenewal"/>)로 서명된 것만 받는다 — 이 PC 에서 만드는 코드는 없다.
/// </summary>
public static class FreeLicense
{
    /// <summary>온라인 갱신: 요청(MTRF1) 글을 보내면 갱신 코드(MTRN1)를 돌려받는다.</summary>
    public const string RenewPath = "/api/v1/free/renew";

    /// <summary>운영자에게 연장 요청(<see cref="LicenseAsk"/>)을 보낸다. 답은 접수 번호.</summary>
    public const string AskPath = "/api/v1/license/request";

    /// <summary>접수 번호와 받아 가기 열쇠로 처리 결과(<see cref="LicenseAnswer"/>)를 받는다.</summary>
    public const string AnswerPath = "/api/v1/license/answer";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static string StateFile(AgentPaths p) => Path.Combine(p.BaseDir, "free_license.json");

    /// <summary>서버·클라우드에 연결된 PC 인가 — 저장된 연결 상태(remote.json)가 있으면 연결된 것으로 본다.</summary>
    public static bool ServerManaged(AgentPaths p) => RemoteState.Load(RemoteAgent.StateFile(p)) is not null;

    /// <summary>무료판 기한이 지나 수정이 잠겼으면 그 안내 글, 아니면 null. 서버에 연결된 PC 는 잠그지 않는다.</summary>
    public static string? Locked(AgentPaths p, DateTime now)
    {
        if (ServerManaged(p)) return null;
        var s = Status(p, now);
        return s.Active ? null : s.Text;
    }

    /// <summary>
    /// 무료판 상태. 파일이 아직 없으면(첫 실행) 새 설치 ID 와 오늘을 첫 시작일로 만들어 저장한다.
    /// 파일이 있는데 읽지 못하면 새로 만들지 않는다 — 읽은 그대로(첫 시작일 없음 = 기한 지남)로 둔다.
    /// </summary>
    public static FreeState State(AgentPaths p, DateTime now)
    {
        var file = StateFile(p);
        if (File.Exists(file)) return FreeRenewal.Load(file);
        var st = FreeRenewal.NewState(DateOnly.FromDateTime(now));
        FreeRenewal.Save(file, st);
        return st;
    }

    /// <summary>기한 상태 — 저장된 갱신 코드는 공급자 키로 확인된 것만 기한에 넣는다.</summary>
    public static FreeStatus Status(AgentPaths p, DateTime now) =>
        FreeRenewal.Status(State(p, now), DateOnly.FromDateTime(now), Keys());

    /// <summary>
    /// 공급자 갱신 키. 이 런타임이 ECDSA 키를 읽지 못하면(예: Mono) 빈 목록 — 그때는 어떤 코드도 인정하지 않는다.
    /// </summary>
    private static IReadOnlyList<byte[]> Keys()
    {
        try { return VendorKeys.ForRenewal; }
        catch (Exception e) when (e is NotImplementedException or PlatformNotSupportedException) { return []; }
    }

    /// <summary>
    /// 온라인 주소(appsettings.json 의 <c>Zennerix:FreeRenewal:Url</c>) — 실행 파일 옆, 없으면 현재 폴더의 파일을 본다.
    /// 설정이 없으면 "" (파일 방식만 쓴다). 끝의 '/' 는 뗀다.
    /// </summary>
    public static string OnlineUrl() => AppSettings.Text("FreeRenewal", "Url").TrimEnd('/');

    /// <summary>
    /// 갱신 요청 보고서(설치 ID·버전·Windows 종류·기간 숫자, 동의하면 통계 숫자)를 만든다. 새 요청 번호를
    /// 기다리는 요청으로 적어 두므로, 요청을 새로 만들면 이전 요청의 코드는 쓸 수 없다.
    /// </summary>
    public static RenewalReport Prepare(AgentPaths p, DateTime now, bool shareStats)
    {
        var st = State(p, now);
        var status = FreeRenewal.Status(st, DateOnly.FromDateTime(now), Keys());
        var utc = now.ToUniversalTime();
        var r = FreeRenewal.Build(IncidentRecorder.Read(p), st, status, utc, AgentPaths.AppVersion,
            FreeRenewal.WindowsMajor(WindowsText()), shareStats);
        st.PendingNonce = r.Nonce;
        st.PendingCreated = utc;
        FreeRenewal.Save(StateFile(p), st);
        return r;
    }

    /// <summary>Windows 10/11 구분 — 11 도 버전 번호는 10.0 이라 빌드 번호(22000 이상)로 가른다.</summary>
    private static string WindowsText()
    {
        var os = Environment.OSVersion;
        if (os.Platform != PlatformID.Win32NT) return os.VersionString;
        return os.Version.Major == 10 ? (os.Version.Build >= 22000 ? "Windows 11" : "Windows 10") : os.VersionString;
    }

    /// <summary>
    /// 보내기 전 개인정보 검사 — PC·사용자 이름, 파일 경로, IP 주소, 이메일 주소가 보낼 내용에 섞였으면 그 이유, 아니면 null.
    /// </summary>
    public static string? PrivacyProblem(RenewalReport r)
    {
        var text = JsonSerializer.Serialize(r, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        var found = new List<string>();
        bool Has(string? name) => name is { Length: >= 3 } && text.Contains(name, StringComparison.OrdinalIgnoreCase);
        if (Has(Environment.MachineName)) found.Add("PC 이름");
        if (Has(Environment.UserName)) found.Add("사용자 이름");
        if (Regex.IsMatch(text, @"[A-Za-z]:\\\\|\\\\\\\\[^\\]")) found.Add("파일 경로");
        if (Regex.IsMatch(text, @"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?![\d.])")) found.Add("IP 주소");
        if (Regex.IsMatch(text, @"[\w.+-]+@[\w-]+\.[\w.-]+")) found.Add("이메일 주소");
        return found.Count == 0 ? null
            : "보낼 내용에 개인정보로 보이는 값(" + string.Join("·", found) + ")이 섞여 있어 보내지 않았습니다. "
              + "통계를 빼고(보내지 않음) 다시 하거나, 갱신 요청 파일을 만들어 내용을 확인한 뒤 공급자에게 보내세요.";
    }

    /// <summary>
    /// 온라인 갱신 — 요청을 보내고 받은 갱신 코드를 바로 적용한다. 성공하면 (null, false).
    /// 실패면 (이유, 파일 방식으로 이어가도 되는지): 통신 장애·5xx·404·408·429 만 파일 방식으로 물러난다.
    /// </summary>
    public static async Task<(string? Error, bool Fallback)> SendAsync(AgentPaths p, RenewalReport r, DateTime now, CancellationToken ct)
    {
        var url = OnlineUrl();
        if (url.Length == 0)
            return ("온라인 갱신 주소가 설정되지 않았습니다 (appsettings 의 Zennerix:FreeRenewal:Url).", FreeRenewal.FileFallbackAllowed(null));
        int status;
        string body;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var content = new StringContent(FreeRenewal.EncodeRequest(r), Encoding.UTF8, "text/plain");
            using var resp = await http.PostAsync(url + RenewPath, content, ct).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return ("갱신 서버에 연결하지 못했습니다: " + e.Message, FreeRenewal.FileFallbackAllowed(null));
        }
        if (status is < 200 or > 299)
            return ($"갱신 서버가 받지 않았습니다 ({status}): {Short(body)}", FreeRenewal.FileFallbackAllowed(status));
        var st = State(p, now);
        var err = FreeRenewal.Apply(st, body, Keys(), now.ToUniversalTime());
        // 서버가 준 코드라도 공급자 서명·이 PC 의 요청과 맞지 않으면 쓰지 않는다(파일 방식으로 우회하지 않음).
        if (err is not null) return ("받은 갱신 코드를 쓸 수 없습니다: " + err, false);
        st.ShareStats = r.Stats;
        FreeRenewal.Save(StateFile(p), st);
        return (null, false);
    }

    /// <summary>갱신 요청 파일의 기본 위치 — 바탕 화면의 Zennerix_갱신요청_yyyyMMdd_HHmm.mtrf (바탕 화면이 없으면 현재 폴더).</summary>
    public static string DefaultRequestFile(DateTime now)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var dir = desktop.Length > 0 && Directory.Exists(desktop) ? desktop : Directory.GetCurrentDirectory();
        return Path.Combine(dir, $"Zennerix_갱신요청_{now:yyyyMMdd_HHmm}.mtrf");
    }

    /// <summary>요청 글(MTRF1.…)을 파일로 쓴다 — 공급자에게 이메일로 보내는 파일.</summary>
    public static void WriteRequest(string file, RenewalReport r) =>
        File.WriteAllText(file, FreeRenewal.EncodeRequest(r) + Environment.NewLine, new UTF8Encoding(false));

    /// <summary>받은 갱신 코드(MTRN1.… 글 또는 .mtrn 파일)를 적용한다. 성공 null, 실패 이유.</summary>
    public static string? ApplyCode(AgentPaths p, string codeOrFile, DateTime now)
    {
        var input = (codeOrFile ?? "").Trim().Trim('"');
        if (!input.StartsWith(FreeRenewal.CodePrefix, StringComparison.Ordinal) && File.Exists(input))
        {
            // 코드 파일은 1KB 안팎 — 다른 큰 파일을 통째로 읽지 않는다.
            if (new FileInfo(input).Length > 8192) return "갱신 코드 파일이 아닙니다 (너무 큼)";
            try { input = File.ReadAllText(input).Trim(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "코드 파일을 읽지 못했습니다: " + e.Message; }
        }
        var st = State(p, now);
        var err = FreeRenewal.Apply(st, input, Keys(), now.ToUniversalTime());
        if (err is null) FreeRenewal.Save(StateFile(p), st);
        return err;
    }

    /// <summary>
    /// 운영자에게 연장 요청 — 갱신 보고서와 이름·연락처·기간·메모를 보낸다. 받은 접수 번호와 받아 가기 열쇠를
    /// 저장해 두고, 처리되면 <see cref="CheckAskAsync"/> 가 코드를 받아 적용한다. 성공 null, 실패 이유.
    /// </summary>
    public static async Task<string?> AskAsync(AgentPaths p, RenewalReport r, DateTime now, string name, string contact,
        int months, string message, CancellationToken ct)
    {
        var url = OnlineUrl();
        if (url.Length == 0) return "운영자 서버 주소가 설정되지 않았습니다 (appsettings 의 Zennerix:FreeRenewal:Url). 갱신 요청 파일을 만들어 이메일로 보내세요.";
        var ticket = LicenseRequestCodec.NewTicket();
        var ask = new LicenseAsk(1, "free", r.InstallId, (name ?? "").Trim(), (contact ?? "").Trim(), (message ?? "").Trim(),
            "", 0, months, ticket, FreeRenewal.EncodeRequest(r));
        if (LicenseRequestCodec.Problem(ask) is { } problem) return "요청을 보낼 수 없습니다: " + problem;
        int status;
        string body;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var content = new StringContent(JsonSerializer.Serialize(ask, Json), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(url + AskPath, content, ct).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        { return "운영자 서버에 연결하지 못했습니다: " + e.Message; }
        if (status is < 200 or > 299) return $"운영자 서버가 요청을 받지 않았습니다 ({status}): {Short(body)}";
        var id = JsonString(body, "id");
        if (string.IsNullOrWhiteSpace(id)) return "운영자 서버의 답에 접수 번호가 없습니다.";
        var st = State(p, now);
        st.RequestId = id!.Trim();
        st.RequestTicket = ticket;
        st.RequestNonce = r.Nonce;
        st.RequestAt = now.ToUniversalTime();
        FreeRenewal.Save(StateFile(p), st);
        return null;
    }

    /// <summary>
    /// 보낸 연장 요청의 결과 확인. 아직 처리 중이거나 보낸 요청이 없거나 서버에 닿지 않으면 null(다음에 다시 확인).
    /// 처리됐으면 코드를 적용하고 결과 글을, 보류·거절이면 그 사유를 돌려준다.
    /// </summary>
    public static async Task<string?> CheckAskAsync(AgentPaths p, DateTime now, CancellationToken ct)
    {
        var st = State(p, now);
        if (st.RequestId.Length == 0) return null;
        var url = OnlineUrl();
        if (url.Length == 0) return null;
        int status;
        string body;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var content = new StringContent(JsonSerializer.Serialize(new { id = st.RequestId, ticket = st.RequestTicket }, Json),
                Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(url + AnswerPath, content, ct).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { return null; }
        if (status == 404)
        {
            var gone = st.RequestId;
            ClearRequest(st);
            FreeRenewal.Save(StateFile(p), st);
            return $"운영자 서버에 요청 {gone}이(가) 없습니다 (오래돼 지워졌거나 받아 가기 열쇠가 다름). 필요하면 다시 요청하세요.";
        }
        if (status is < 200 or > 299) return null;
        LicenseAnswer? a;
        try { a = JsonSerializer.Deserialize<LicenseAnswer>(body, Json); }
        catch (JsonException) { return null; }
        if (a is null || a.Status == "대기") return null;
        if (a.Status == "완료")
        {
            var err = FreeRenewal.Apply(st, a.Code, Keys(), now.ToUniversalTime());
            if (err is not null) return $"운영자가 처리한 요청 {st.RequestId}의 코드를 적용하지 못했습니다: {err}";
            FreeRenewal.Save(StateFile(p), st);
            return "운영자가 무료 기간을 연장했습니다. " + Status(p, now).Text;
        }
        var id = st.RequestId;
        ClearRequest(st);
        FreeRenewal.Save(StateFile(p), st);
        return $"운영자가 요청 {id}을(를) 연장하지 않았습니다 ({a.Status})" + (a.Result.Length > 0 ? ": " + a.Result : "");
    }

    private static void ClearRequest(FreeState st)
    {
        st.RequestId = "";
        st.RequestTicket = "";
        st.RequestNonce = "";
        st.RequestAt = null;
    }

    private static string? JsonString(string body, string name)
    {
        try
        {
            using var d = JsonDocument.Parse(body);
            if (d.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var prop in d.RootElement.EnumerateObject())
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    private static string Short(string s) => s.Length > 300 ? s[..300] : s;
}
