using System.Text.Json;
using System.Text.Json.Serialization;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Symptoms;

namespace Zennerix.Core.AI;

/// <summary>
/// 학습 팩의 해결 통계를 공통 진단 점수에 더하는 계층.
/// </summary>
public static class AiDiagnosis
{
    /// <summary>학습 팩 성공률이 점수에 미치는 가중치.</summary>
    public const double WFleet = 0.1;

    /// <summary>학습 팩 항목의 키: 증상/원인.</summary>
    public static string KeyOf(string symptomId, string causeId) => symptomId + "/" + causeId;

    /// <summary>학습 팩으로 점수를 조정하고 다시 정렬한다. 팩이 없으면 목록을 그대로 돌려준다.</summary>
    public static List<CauseFinding> Apply(string symptomId, List<CauseFinding> findings, LearningPack pack)
    {
        if (pack is null) return findings;
        // Diag entries must have unique keys, or ToDictionary throws.
        var diag = pack.Entries.Where(e => e.Kind == "diag").ToDictionary(e => e.Key);

        foreach (var f in findings)
        {
            if (f.PossibleOnly) continue;    // '가능성만' 있는 원인은 조정하지 않음
            if (!diag.TryGetValue(KeyOf(symptomId, f.CauseId), out var e)) continue;

            double succ = AiMath.FleetSuccess(e.Resolved, e.Attempted, e.Prior, 20);
            // A success rate of 0.5 leaves the score unchanged, and 0.8 adds 0.1 × 0.3 = 0.03.
            var delta = Math.Round(WFleet * (succ - 0.5), 3);
            f.Score = Math.Round(f.Score + delta, 3);
            f.Basis += $" · 회사 전체 학습 {delta:+0.000;-0.000} ({pack.Id}: ({e.Resolved}+{e.Prior:0.00}×20)/({e.Attempted}+20) = {succ * 100:0}%) → {f.Score:0.00}";
        }
        // Possible-only causes always sort after the rest, whatever their score.
        return findings
            .Select((f, i) => (f, i))
            .OrderBy(x => x.f.PossibleOnly)
            .ThenByDescending(x => x.f.Score)
            .ThenBy(x => x.i)                    // 점수가 같으면 원래 순서 유지
            .Select(x => x.f)
            .ToList();
    }
}
