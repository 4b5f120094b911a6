using System.Globalization;

namespace Zennerix.Core.Diagnostics;

/// <summary>크기·개수 표시와 WMI 값 읽기를 한 곳에서.</summary>
public static class Units
{
    /// <summary>
    /// 바이트 → 사람이 읽는 크기 (1024 단위, 소수 한 자리): 0B, 512B, 12.0KB, 300.0MB, 1.5GB, 2.0TB. 음수는 0B.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes).ToString(CultureInfo.InvariantCulture) + "B";
        string[] unit = ["KB", "MB", "GB", "TB", "PB"];
        double v = bytes;
        var i = -1;
        do { v /= 1024; i++; } while (v >= 1024 && i < unit.Length - 1);
        return v.ToString("0.0", CultureInfo.InvariantCulture) + unit[i];
    }

    /// <summary>
    /// 같은 이름을 세어 많은 순으로 max 개 — "chrome.exe(3), explorer.exe(1)". 같은 횟수는 이름 순, 빈 목록은 빈 문자열.
    /// </summary>
    public static string TopCounts(IEnumerable<string> items, int max) =>
        string.Join(", ", items.Where(x => !string.IsNullOrWhiteSpace(x))
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(max).Select(g => g.Key + "(" + g.Count().ToString(CultureInfo.InvariantCulture) + ")"));

    /// <summary>WMI·레지스트리 값 → int. 없거나 숫자가 아니거나 범위를 넘으면 null.</summary>
    public static int? ToIntOrNull(this object? v) =>
        ToLongOrNull(v) is long n && n >= int.MinValue && n <= int.MaxValue ? (int)n : null;

    /// <summary>WMI·레지스트리 값 → long. 정수형은 그대로, 문자열은 정수로 읽는다. 없거나 읽지 못하면 null.</summary>
    public static long? ToLongOrNull(this object? v) => v switch
    {
        null => null,
        long l => l,
        int i => i,
        uint u => u,
        short s => s,
        ushort us => us,
        byte b => b,
        sbyte sb => sb,
        ulong ul => ul <= long.MaxValue ? (long)ul : null,
        string str => long.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null,
        _ => null,
    };

    /// <summary>
    /// '한 번도 안 함' 표시값인가 — Defender 는 정의를 받은 적 없는 나이를 65535 또는 4294967295(부호 없는 최댓값)로 알린다.
    /// </summary>
    public static bool IsNeverMarker(object? v) => ToLongOrNull(v) is 65535 or 4294967295 or -1;
}
