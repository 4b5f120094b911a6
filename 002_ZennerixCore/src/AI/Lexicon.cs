using System.Text.RegularExpressions;
using Zennerix.Core.Symptoms;

namespace Zennerix.Core.AI;

/// 강화된 어휘 사전 항목 — 단어 → 증상 귀속. 운영 교정·자가확인으로만 생성한다.
public sealed record LexEntry(string Word, string SymptomId, int Count, double Share,
    DateTime AddedUtc, bool Disabled = false);

/// 미처리 문구 군집 후보 — 운영자 검토용 증상 등록 후보.
public sealed record NewSymptomCandidate(string Label, List<string> TopWords,
    int Count, List<string> Samples);

/// 교수형 AI 어휘 사전 — 운영 검증을 거친 단어만 증상에 강화(가산) 귀속한다.
/// 룰 매칭을 대체하지 않고 보조 — 키워드가 0점일 때 강화 시드로 작용한다.
public sealed class SymptomLexicon
{
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "너무", "자꾸", "계속", "갑자기", "그리고", "컴퓨터", "pc", "피시",
        "안돼요", "안됨", "있어요", "해요", "합니다", "어떻게", "왜", "좀", "많이", "요즘"
    };

    /// 어휘 항목 — 학습 결과로 주입. 주입 전 강화·제안은 0건.
    public List<LexEntry> Entries { get; init; } = new();

    public const int MinCount = 20;       // 어휘 등록 최소 표본
    public const int MinCandidate = 30;   // 증상 후보 최소 표본
    public const double MinShare = 0.80;  // 단어→증상 최소 비율
    public const double Similar = 0.50;   // 유사 미처리 군집 임계

    /// 본문 → 강화 단어 집합(공백·구두점 분리, 불용어·짧은 단어 제외).
    public static List<string> Words(string? text) =>
        Regex.Split((text ?? "").ToLowerInvariant(), @"[\s\p{P}\p{S}]+")
            .Where(w => w.Length >= 2 && !Stop.Contains(w) && !w.StartsWith('['))
            .Distinct().ToList();

    /// 활성 어휘와 일치하는 단어의 증상별 강화 합. key=증상 ID, value=일치 단어들.
    /// 실제 강화 폭은 룰 점수 확인 후 ScoreEngine이 결정한다.
    public IEnumerable<(string SymptomId, List<string> Hits)> Boost(string? text)
    {
        var words = Words(text).ToHashSet(StringComparer.Ordinal);
        return Entries.Where(e => !e.Disabled && words.Contains(e.Word))
            .GroupBy(e => e.SymptomId)
            .Select(g => (g.Key, g.Select(e => e.Word).ToList()));
    }

    /// 운영자 교정·자가확인 표본에서 단어↔증상 강화 후보를 학습한다(빈도 최소 20·지배 증상 비율 80%).
    /// 기존 키워드와 겹치는 단어거나 이미 같은 단어·증상으로 등록된 어휘면 신규 등록하지 않는다.
    /// 표본의 증상은 호출 측에서 레이블(교정·자가확인)만 통과시킨다.
    public List<LexEntry> Learn(IEnumerable<PhraseSample> samples, DateTime nowUtc)
    {
        var added = new List<LexEntry>();
        // Words is distinct per text, so a word's count n is the number of samples containing it.
        foreach (var g in samples.Where(s => s.SymptomId is not null).ToList()
            .SelectMany(s => Words(s.Text).Select(w => (w, s.SymptomId!)))
            .GroupBy(x => x.w, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var n = g.Count();
            if (n < MinCount) continue;
            // Ties on count go to the ordinally smaller symptom ID, so relearning gives the same
            // result.
            var best = g.GroupBy(x => x.Item2).OrderByDescending(x => x.Count())
                .ThenBy(x => x.Key, StringComparer.Ordinal).First();
            // For example, 21 of 25 samples gives 0.84 and is kept, while 19 of 25 gives 0.76 and
            // is skipped.
            var share = (double)best.Count() / n;
            if (share < MinShare) continue;
            if (SymptomCatalog.Get(best.Key) is not { } symptom) continue;
            // A word that equals or contains an existing keyword is already matched by the rules.
            if (symptom.Keywords.Any(k => k == g.Key || g.Key.Contains(k, StringComparison.Ordinal))) continue;
            // Disabled entries also count here, so relearning never brings back an entry an
            // operator switched off.
            if (Entries.Any(e => e.Word == g.Key && e.SymptomId == best.Key)) continue;
            var entry = new LexEntry(g.Key, best.Key, n, Math.Round(share, 3), nowUtc);
            Entries.Add(entry);
            added.Add(entry);
        }
        return added;
    }

    /// 운영자 검토 — 활성 어휘 항목을 제외(단어·증상 일치, True=제외됨).
    /// 부분 일치나 바꿔친 증상에 적용되지 않게 단어+증상으로 식별한다.
    public bool Disable(string word, string symptomId)
    {
        var i = Entries.FindIndex(e => e.Word == word && e.SymptomId == symptomId && !e.Disabled);
        if (i < 0) return false;
        // Records are immutable, so the entry is replaced in place.
        Entries[i] = Entries[i] with { Disabled = true };
        return true;
    }

    public static double Jaccard(IReadOnlyCollection<string> a, IReadOnlyCollection<string> b)
    {
        // Two empty sets return 0 instead of dividing 0 by 0.
        if (a.Count == 0 && b.Count == 0) return 0;
        var inter = a.Intersect(b, StringComparer.Ordinal).Count();
        return (double)inter / (a.Count + b.Count - inter);
    }

    /// 미지후보(문구는 있으나 증상 미확정) 군집 → 증상 후보. 단어 자카드 ≥0.5로 묶고,
    /// 라벨은 빈도 상위 3단어, 표본 30 이상(MinCandidate)에서 제안한다.
    public static List<NewSymptomCandidate> Candidates(
        IEnumerable<PhraseSample> samples, int min = MinCandidate)
    {
        var groups = new List<(List<string> Words, List<PhraseSample> Items)>();
        foreach (var s in samples.Where(s => s.SymptomId is null).OrderBy(s => s.Utc))
        {
            var w = Words(s.Text);
            if (w.Count == 0) continue;
            // FirstOrDefault yields a default tuple with null Items when no group reaches the
            // threshold, which the next line checks. Items is a shared list, so adding to the copy
            // still grows the group. Each group keeps its first sample's words as the fixed
            // comparison set, and the earliest matching group wins.
            var g = groups.FirstOrDefault(x => Jaccard(x.Words, w) >= Similar);
            if (g.Items is null) groups.Add((w, [s]));
            else g.Items.Add(s);
        }
        return groups.Where(g => g.Items.Count >= min)
            .Select(g =>
            {
                var top = g.Items.SelectMany(i => Words(i.Text)).GroupBy(x => x)
                    .OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.Ordinal).Take(5).Select(x => x.Key).ToList();
                return new NewSymptomCandidate(string.Join(" ", top.Take(3)), top,
                    g.Items.Count, g.Items.Take(3).Select(i => i.Text).ToList());
            })
            .OrderByDescending(c => c.Count).ToList();
    }
}
