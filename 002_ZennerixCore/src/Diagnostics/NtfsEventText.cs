using System.Text.RegularExpressions;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 디스크 이벤트의 볼륨 정보에서 드라이브 문자 추출.
/// 순수 문자열 함수라 껍데기와 분리해 단위 테스트한다.
/// </summary>
public static class NtfsEventText
{
    private static readonly Regex Device = new(@"\\Device\\HarddiskVolume(\d+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// The lookahead rejects path forms like "C:\" or "C:/". The ID word and the colon, ASCII or
    /// full-width, are optional.
    /// </summary>
    private static readonly Regex Letter =
        new(@"(?:VolumeId|Volume|볼륨|드라이브)\s*(?:ID)?\s*[:：]?\s*([A-Za-z]):(?![\\/])", RegexOptions.IgnoreCase);

    /// <summary>
    /// 장치명(\Device\HarddiskVolumeN)이 있으면 넘겨받은 대응표로 드라이브 문자를 찾는다.
    /// 대응표에 없으면 (null, true). 장치명이 없을 때만 문자 표기를 보고,
    /// 경로("C:\")는 제외한다. 문자 표기에서 찾은 문자는 대문자로 돌려준다.
    /// </summary>
    public static (string? Letter, bool DeviceUnmapped) Volume(string? text, IReadOnlyDictionary<string, string>? deviceToLetter)
    {
        var t = text ?? "";

        var dev = Device.Match(t);
        // Without a map, a device name is ignored and the letter pattern is tried instead.
        if (dev.Success && deviceToLetter is not null)
        {
            // The key is rebuilt from the digits so map keys match whatever case the text used.
            var target = @"\Device\HarddiskVolume" + dev.Groups[1].Value;
            foreach (var (d, l) in deviceToLetter)
                if (string.Equals(d, target, StringComparison.OrdinalIgnoreCase))
                    return (l, false);
            // A device with no mapping is reported as such rather than falling back to a letter
            // found elsewhere in the text.
            return (null, true);
        }

        var m = Letter.Match(t);
        if (m.Success) return (m.Groups[1].Value.ToUpperInvariant(), false);

        return (null, false);
    }
}
