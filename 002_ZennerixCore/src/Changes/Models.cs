using System.Security.Cryptography;
using System.Text;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Changes;

/// <summary>PC 설정 상태를 한 번 찍어 둔 기록.</summary>
public sealed class ConfigState
{
    public string Label { get; set; } = "";
    public DateTime Taken { get; set; }

    public List<ProgramEntry> Programs { get; set; } = new();
    public List<UpdateEntry> Updates { get; set; } = new();
    public List<DriverEntry> Drivers { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public List<StartupEntry> Startup { get; set; } = new();
    public List<TaskEntry> Tasks { get; set; } = new();

    /// <summary>key=값. key는 "proxy:enable", "hosts:sha256", "fw:domain",
    /// "uac:Level", "browser" 처럼 한 줄로 비교할 수 있는 형태예요.</summary>
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>Settings의 key가 무엇인지 쉬운 말로 적은 이름.</summary>
    public Dictionary<string, string> SettingNames { get; set; } = new();

    /// <summary>되돌릴 때 쓸 원본 값.</summary>
    public Dictionary<string, string> Raw { get; set; } = new();

    /// <summary>
    /// Empty means the content was not recorded. When such a baseline is passed to RevertCatalog,
    /// hosts changes get only a manual restore.
    /// </summary>
    public string HostsText { get; set; } = "";               // 되돌릴 때 쓰는 원본
    public List<string> DefenderExclusions { get; set; } = new();
    public List<string> Missing { get; set; } = new();        // 못 가져온 항목
    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, cut to 16 characters, so only the first 8 of
    /// the 32 digest bytes are kept. This lets a long text compare as one short value.
    /// </summary>
    public static string Hash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..16];
}

/// <summary>설정값 key의 묶음, 표시 제목, 원인 종류를 정해요.</summary>
public static class SettingWatch
{
    /// <summary>
    /// This is the text before the first colon. A key without a colon, such as "browser", is its
    /// own group, and an empty key gives an empty group.
    /// </summary>
    public static string Group(string key) => key.Split(':')[0];

    /// <summary>key를 화면에 보일 제목으로. 기준점에 저장해 둔 쉬운 이름이
    /// 있으면 그대로 쓰고, 그렇지 않으면 key에서 제목을 만들어요.</summary>
    public static string Title(string key, IReadOnlyDictionary<string, string>? names = null)
    {
        // A stored name is used only when it is non-empty; an empty name falls back to the title
        // built from the key.
        if (names is not null && names.TryGetValue(key, out var named) && named.Length > 0)
            return named;
        var p = key.Split(':');
        // Proxy titles read the third colon segment, so a two-segment proxy key gets the plain
        // proxy title. Unknown firewall scopes show raw, and unknown groups show the key itself.
        return p[0] switch
        {
            "proxy" => p.Length > 2 ? (p[2] switch { "enable" => "프록시 사용", "server" => "프록시 서버", "pac" => "프록시 자동 구성 주소", _ => "프록시" }) : "프록시",
            "winhttp" => "시스템 프록시 (WinHTTP)",
            "hosts" => "hosts 파일",
            "dns" => "DNS 서버",
            "fw" => "Windows 방화벽 (" + (p.Length > 1 ? p[1] switch { "domain" => "도메인", "private" => "개인", "public" => "공용", _ => p[1] } : "") + ")",
            "uac" => p.Length > 1 && p[1] == "EnableLUA" ? "사용자 계정 컨트롤(UAC)" : "UAC 알림 단계",
            "browser" => "기본 브라우저",
            _ => key
        };
    }

    /// <summary>더 엄격한 쪽으로 바뀌었는지: 방화벽 켜짐(1), UAC 켜짐 또는 0에서 다른 값으로.</summary>
    public static bool Safer(string key, string before, string after) => Group(key) switch
    {
        "fw" => after == "1",
        "uac" => key.EndsWith("EnableLUA", StringComparison.Ordinal)
            ? after == "1" : before == "0" && after != "0",
        _ => false,
    };

    /// <summary>key 묶음에 맞는 변경 원인 종류.</summary>
    public static string CauseType(string key) => Group(key) switch
    {
        "proxy" or "winhttp" or "hosts" or "dns" => ChangeCauses.Network,
        "fw" or "uac" => ChangeCauses.Security,
        _ => ChangeCauses.Other,
    };
}

// ---- 되돌리기 결과 ----

public sealed record RevertResult(string ChangeId, string Title, string Result, bool Ok);
