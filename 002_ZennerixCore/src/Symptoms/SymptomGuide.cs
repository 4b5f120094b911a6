namespace Zennerix.Core.Symptoms;
/// <summary>증상 가이드 — 각 원인별 단계별 조치 안내.</summary>
public static class SymptomGuide
{
    public static System.Collections.Generic.List<string> Sentences(string? text)
    {
        var list = new System.Collections.Generic.List<string>();
        // The separators swallow each period, so "A. B." splits into "A" and "B.".
        foreach (var raw in (text ?? "").Split(new[] { ". ", ".\n" }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var s = raw.Trim();
            if (s.Length == 0) continue;
            // Restores the period the split removed, unless the piece already ends in '?' or ')'.
            if (!s.EndsWith('.') && !s.EndsWith('?') && !s.EndsWith(')')) s += ".";
            list.Add(s);
        }
        return list;
    }

    // 원인별 조치 단계 — 사람이 따라 할 순서.
    public static System.Collections.Generic.List<string> Steps(string uriLabel, string causeTitle, string guide, string? priority = null)
    {
        // Drops the three-character " 열기" suffix, so "설정 열기" becomes "설정".
        var page = uriLabel.EndsWith(" 열기", System.StringComparison.Ordinal) ? uriLabel[..^3] : uriLabel;
        var steps = new System.Collections.Generic.List<string>
        {
            $"'{page}' 화면을 열었습니다 (이 안내는 늘 위에 떠 있습니다).\n확인할 원인: {causeTitle}"
        };
        if (!string.IsNullOrWhiteSpace(priority)) steps.Add(priority!);
        steps.AddRange(Sentences(guide));
        steps.Add("바꿀 것이 없으면 (예: '작업이 필요 없습니다', 이미 켜짐) 이 원인은 아닙니다 → 그대로 [다 했어요]를 누르세요.\n" +
                  "[다 했어요]·[나중에]를 누르면 연 창은 Zennerix 가 닫습니다.");
        return steps;
    }
}
