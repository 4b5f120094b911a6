using Zennerix.Core.Planning;

namespace Zennerix.Core.Symptoms;

/// <summary>현상 → 원인 데이터. Checks/Changes/Incidents는 룰 id.
/// Uri = 원인을 고치는 Windows 설정 앱 주소(ms-settings:...). 설정은 자동 분석·자동 조치하지 않고,
/// 검사에서 원인이 드러났을 때 그 원인에 붙은 주소를 띄워 주어 사용자가 직접 확인·변경하게 한다.</summary>
public sealed record SymptomCause(string Id, string Title, string[] Checks, string[] Changes, string[] Incidents,
    FixKey? Fix = null, string? Replace = null, string? Uri = null, string? UriLabel = null, string? Steps = null)
{
    /// <summary>
    /// True when the cause has no check, change or incident rule ids, so it offers guidance only.
    /// </summary>
    public bool GuidanceOnly => Checks.Length == 0 && Changes.Length == 0 && Incidents.Length == 0;
}
public sealed record Symptom(string Id, string Category, string Title, string[] Keywords, string[] Causes);
