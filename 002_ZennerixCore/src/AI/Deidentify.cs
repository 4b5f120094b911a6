using System.Text.RegularExpressions;

namespace Zennerix.Core.AI;

/// <summary>
/// 상담 문장을 저장하기 전에 사람·PC를 알아볼 수 있는 부분을 지운다 — PC·사용자 이름, 메일, 전화번호,
/// 주민등록번호, IP 주소, 사용자 폴더 경로. 지운 자리는 [이름] 같은 표시로 남겨 문장 뜻은 그대로 둔다
/// (학습 사전은 '['로 시작하는 낱말을 세지 않는다).
/// </summary>
public static class Deidentify
{
    static readonly (Regex Rx, string Mark)[] Patterns =
    [
        (new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant), "[메일]"),
        (new(@"(?<!\d)\d{6}-?[1-8]\d{6}(?!\d)", RegexOptions.CultureInvariant), "[주민번호]"),
        (new(@"(?<![\d.])(\d{1,3}\.){3}\d{1,3}(?![\d.])", RegexOptions.CultureInvariant), "[IP]"),
        (new(@"(?<!\d)(01[016789]|0[2-6]\d?|070)[-. ]?\d{3,4}[-. ]?\d{4}(?!\d)", RegexOptions.CultureInvariant), "[전화]"),
        (new(@"(?i)[a-z]:\\users\\[^\\\s]+", RegexOptions.CultureInvariant), @"[사용자 폴더]"),
    ];

    public static string Scrub(string text, string[] names)
    {
        var s = text ?? "";
        // Longer names first, so "kim-pc" is not left as "[이름]-pc" by an earlier "kim".
        foreach (var n in names.Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 2).OrderByDescending(n => n.Length))
            s = Regex.Replace(s, Regex.Escape(n.Trim()), "[이름]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (var (rx, mark) in Patterns) s = rx.Replace(s, mark);
        return s;
    }
}
