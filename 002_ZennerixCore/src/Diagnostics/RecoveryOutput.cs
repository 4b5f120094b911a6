using System.Text.RegularExpressions;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 복구 도구(reagentc/WinRE) 출력에서 실제 상태 판정.
/// 여기에 두고 로캘별 테스트로 지킨다. 영어와 한국어 출력 모두 다룬다.
/// </summary>
public static class RecoveryOutput
{
    /// <summary>
    /// WinRE 상태 줄 판정 — "Windows RE" 로 시작하고 ':' 앞 키에 status/상태가 있는 줄.
    /// 판정 단위는 ':' 뒤 값의 시작이지 줄 전체가 아니다. 찾지 못하면 null.
    /// </summary>
    public static bool? WinRe(string? output)
    {
        // Splitting only on '\n' leaves a trailing '\r', which Trim removes.
        foreach (var ln in (output ?? "").Split('\n'))
        {
            var line = ln.Trim();
            if (!line.StartsWith("Windows RE", StringComparison.OrdinalIgnoreCase)) continue;
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon];
            var isStatus = key.Contains("status", StringComparison.OrdinalIgnoreCase)
                        || key.Contains("상태", StringComparison.Ordinal); // 비영어 reagentc
            // Other "Windows RE" lines, such as the location line, are skipped.
            if (!isStatus) continue;
            var rest = line[(colon + 1)..].Trim();
            // Disabled is checked first because "사용" is also the start of "사용 안".
            if (rest.StartsWith("Disabled", StringComparison.OrdinalIgnoreCase)
             || rest.StartsWith("사용 안", StringComparison.Ordinal)) return false;
            if (rest.StartsWith("Enabled", StringComparison.OrdinalIgnoreCase)
             || rest.StartsWith("사용", StringComparison.Ordinal)) return true;
        }
        return null;
    }

    /// <summary>원격 복구 상태(CloudRemediation state). "1"이면 켜짐. 없으면 null.</summary>
    public static bool? QuickRecovery(string? output)
    {
        // Only one digit is captured, and any value but "1" counts as off.
        var m = Regex.Match(output ?? "", @"<CloudRemediation[^>]*\bstate\s*=\s*""(\d)""", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value == "1" : null;
    }
}
