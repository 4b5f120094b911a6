using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zennerix.Core.Security;

/// <summary>
/// 보안 신호 감시 상태(security_state.json) — 마지막 확인 시각, 항목별 최근 알림 시각, 지난번 시작 프로그램 목록.
/// </summary>
public sealed class SecurityState
{
    /// <summary>마지막 확인 시각. 이 뒤의 기록만 읽는다. 불러온 값이 부팅보다 오래됐으면 부팅 시각으로 끌어 올린다.</summary>
    public DateTime LastCheck { get; set; }

    /// <summary>항목별 최근 알림 시각 — 쿨다운 판정용.</summary>
    public Dictionary<string, DateTime> LastAlert { get; set; } = new();

    /// <summary>지난번 본 시작 프로그램. null이면 아직 본 적 없음(처음 본 목록은 알리지 않는다).</summary>
    public List<string>? Startup { get; set; }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>읽기·JSON 손상이면 기본값으로 폴백.</summary>
    public static SecurityState Load(string path, DateTime bootTime)
    {
        SecurityState st;
        try
        {
            st = File.Exists(path)
                ? JsonSerializer.Deserialize<SecurityState>(File.ReadAllText(path), Json) ?? new SecurityState()
                : new SecurityState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            st = new SecurityState();
        }
        if (st.LastCheck < bootTime) st.LastCheck = bootTime;
        return st;
    }

    /// <summary>상태를 JSON으로 저장. 디스크 꽉참·권한 없음은 조용히 넘긴다.</summary>
    public void Save(string path)
    {
        try { File.WriteAllText(path, JsonSerializer.Serialize(this, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
