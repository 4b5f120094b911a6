using Zennerix.Core.AI;
using Zennerix.Core.Incidents;
using Zennerix.Core.Licensing;

namespace Zennerix.Core.Commercial;

/// <summary>
/// 보고서(집계값만)로 오진단 학습팩을 만든다 — 수 문장 모델이라 따라갈 수 있도록.
/// 공식(기대값 p̄ = (성공+1)/(시도+2)), 설치당 중복 제거, 최소 설치 수 등 모두 보인다.
/// 보고서만 받지 사진·원본 증거는 받지 않는다(절대 경계).
/// </summary>
public static class SummaryLearning
{
    public const int MinInstalls = 3;

    /// <summary>설치(InstallId)별 최신 보고 1건.</summary>
    private static List<RenewalReport> Latest(IEnumerable<RenewalReport> all)
        => all.GroupBy(r => r.InstallId)
              .Select(g => g.OrderByDescending(r => r.CreatedAt).First())
              .ToList();

    public sealed record FixRow(string TypeId, string Method, int Installs, int Worked, int Judged);

    /// <summary>(오류유형, 처방)별 설치 수·성공·시도 — 표로 보여 줄 재료.</summary>
    public static (List<FixRow> Rows, int RareHidden) FixTable(IEnumerable<RenewalReport> all)
    {
        // Keeping only each install's newest report stops repeated reports from one install being
        // counted twice.
        var latest = Latest(all);
        // Installs counts distinct installs, while Worked and Judged sum every fix entry.
        var t = latest
            .SelectMany(r => r.Fixes.Select(f => (r.InstallId, f)))
            .GroupBy(x => (x.f.TypeId, x.f.Method))
            .Select(g => new FixRow(g.Key.TypeId, g.Key.Method,
                g.Select(x => x.InstallId).Distinct().Count(),
                g.Sum(x => x.f.Worked), g.Sum(x => x.f.N)))
            .ToList();
        // Ordinal tie-break keeps row order independent of culture.
        var shown = t.Where(r => r.Installs >= MinInstalls)
                     .OrderByDescending(r => r.Judged).ThenBy(r => r.TypeId, StringComparer.Ordinal)
                     .ToList();
        // RareHidden is the number of (type, method) pairs reported by fewer than MinInstalls
        // installs.
        return (shown, t.Count - shown.Count);
    }

    /// <summary>
    /// 모두 공식 데이터(RenewalReport)에서 만든다. 보고서는 수 문장 모델로도 충분하지만
    /// 사진·원본 증거는 보고서에 없으므로 받지 않는다(절대 경계).
    /// </summary>
    public static (LearningPack Pack, int RareHidden, List<string> Calc) BuildPack(
        IEnumerable<RenewalReport> all, string packId, string minAgent, System.DateTime nowUtc)
    {
        // 설치당 최신 보고 1건
        var latest = all.GroupBy(r => r.InstallId)
                        .Select(g => g.OrderByDescending(r => r.CreatedAt).First())
                        .ToList();

        var joins = latest.SelectMany(r => r.Fixes.Select(f => (Install: r.InstallId, Fix: f)))
                          .GroupBy(x => (x.Fix.TypeId, x.Fix.Method))
                          .ToList();
        var totalWorked = latest.Sum(r => r.Fixes.Sum(f => f.Worked));
        var totalN = latest.Sum(r => r.Fixes.Sum(f => f.N));
        // Laplace-style estimate that never divides by zero: 7 worked of 10 tries gives 8/12 =
        // 0.667, and no tries at all gives 1/2 = 0.5.
        var baseline = (totalWorked + 1.0) / (totalN + 2.0);

        var calc = new List<string>
        {
            $"사전값 p̄ = ({totalWorked}+1)/({totalN}+2) = {baseline:0.000}",
            $"설치 {latest.Count}곳 · 최소 설치 수 {MinInstalls}",
        };
        var entries = new List<PackEntry>();
        var hidden = 0;
        // Ordinal ordering keeps pack entries in the same order for the same input.
        foreach (var g in joins.OrderBy(x => x.Key.TypeId, StringComparer.Ordinal).ThenBy(x => x.Key.Method, StringComparer.Ordinal))
        {
            var perInstall = g.GroupBy(x => x.Install)
                              .ToDictionary(x => x.Key, x => (Worked: x.Sum(y => y.Fix.Worked), N: x.Sum(y => y.Fix.N)));
            // Only installs with at least one try count here, while FixTable counts every install,
            // so a row shown in the table can still be left out of the pack.
            if (perInstall.Count(kv => kv.Value.N > 0) < MinInstalls)
            {
                // 시도가 있는 설치가 최소 설치 수보다 적으면 학습팩에 넣지 않는다
                hidden++;
                continue;
            }
            entries.Add(LearningPacks.Aggregate("diag", AiDiagnosis.KeyOf(g.Key.TypeId, g.Key.Method),
                System.Math.Round(baseline, 4), perInstall));
        }
        return (new LearningPack(packId, minAgent, nowUtc, entries, ""), hidden, calc);
    }
}
