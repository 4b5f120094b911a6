using System.Text.Json;

namespace Zennerix.Core.Remote;

/// <summary>
/// 원격 서버와 주고받는 JSON 의 형식. 등록·보고·조치·서명 요청이 모두 이 하나를 쓴다 —
/// 조치 서명은 이 형식으로 만든 바이트 위에 걸리므로 서버와 에이전트가 같은 규칙이어야 한다.
/// </summary>
public static class RemoteProtocol
{
    /// <summary>
    /// Web defaults, like the other Core wire formats: camelCase names on write, names matched
    /// ignoring case on read, numbers only as numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
