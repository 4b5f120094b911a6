using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zennerix.Core.Simple;

/// <summary>"단계를 하나씩 훑지 않고" 받는 한 줄 진단의 결과.</summary>
public sealed record StepResult(StepKind Step, StepState State, string Note);

public sealed record DiagnoseInfo(int Score, int Problems, int AutoFixes, int UserFixes);

public sealed class OneClickResult
{
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public int? ScoreBefore { get; set; }
    public int? ScoreAfter { get; set; }
    public int Problems { get; set; }
    public int UserFixes { get; set; }
    public List<StepResult> Steps { get; set; } = new();
}

/// <summary>완료도 실패도 아닌, 이유가 붙은 건너뜀.</summary>
public sealed class StepSkippedException : Exception
{
    public StepSkippedException(string reason) : base(reason) { }
}

/// <summary>"단계를 하나씩 훑지 않고" 받는 한 줄 진단의 실행 순서.</summary>
/// <remarks>
/// <para><b>진단이 먼저다.</b> 진단이 점수를 찍고, 고치고, <i>그 뒤에 다시</i> 재서
/// "정말 줄었나"를 말해 줄 수 있어야 한다.</para>
///
/// <para><b>재점검은 보고서 앞이다.</b> "몇 점에서 몇 점으로"라는 문장을 만들려면
/// 적용 "뒤에" 재야 한다.</para>
///
/// <para><b>승인 없이 적용하지 않는다.</b> 승인된 항목이 없으면 아무것도 바꾸지 않는다.</para>
/// </remarks>
public static class OneClickFlow
{
    /// <summary>
    /// Every step list (Skip, Finish) follows the enum's value order, so reordering StepKind
    /// members reorders the report.
    /// </summary>
    public static readonly StepKind[] Order = Enum.GetValues<StepKind>();

    public static async System.Threading.Tasks.Task<OneClickResult> RunAsync(
        IOneClickSteps s, Func<DateTime> utcNow, Action<StepKind>? onStep, System.Threading.CancellationToken ct)
    {
        var r = new OneClickResult { StartedUtc = utcNow() };
        var done = new HashSet<StepKind>();
        DiagnoseInfo? d = null;

        void Record(StepKind k, StepState st, string note)
        {
            // done keeps each step recorded once; Skip fills only the steps missing from it.
            r.Steps.Add(new StepResult(k, st, note));
            done.Add(k);
        }

        // 도달하지 못한 단계를 모두 같은 이유로 채운다
        void Skip(StepState st, string note)
        {
            foreach (var k in Order)
                if (!done.Contains(k)) Record(k, st, note);
        }

        // 단계 하나를 돌리고 결과를 남긴다. 취소되면 남은 단계를 전부 취소로 채우고 false
        async System.Threading.Tasks.Task<bool> Run(
            StepKind k, Func<System.Threading.Tasks.Task<string>> body)
        {
            // Cancellation is checked before a step starts; every step not yet recorded is marked
            // cancelled and the flow stops.
            if (ct.IsCancellationRequested) { Skip(StepState.취소, "중지함"); return false; }
            onStep?.Invoke(k);
            // Only cancellation returns false; a failed or skipped step still returns true so the
            // flow moves on.
            try { Record(k, StepState.완료, await body().ConfigureAwait(false)); }
            catch (OperationCanceledException) { Record(k, StepState.취소, "중지함"); Skip(StepState.취소, "중지함"); return false; }
            // 이유가 붙은 건너뜀 — 완료도 실패도 아니다
            catch (StepSkippedException e) { Record(k, StepState.건너뜀, e.Message); }
            catch (Exception e) { Record(k, StepState.실패, e.Message); }
            return true;
        }

        // ── 1) 점검 ── 진단은 고치기 전에 반드시. 다시 재서 "정말 줄었나"를 말하려고 지금 찍는다
        if (!await Run(StepKind.점검, async () =>
                $"점수 {(d = await s.DiagnoseAsync(ct).ConfigureAwait(false)).Score} · 문제 {d.Problems}건 (자동 조치 {d.AutoFixes} · 직접 조치 {d.UserFixes})")
            .ConfigureAwait(false)) return Finish(r, utcNow);

        // 점검이 실패하면 이후의 판단에 쓸 숫자가 없다 — 감으로 고치지 않는다
        if (d is null) { Skip(StepState.건너뜀, "점검 실패로 진행하지 않음"); return Finish(r, utcNow); }
        // Reached only after a successful diagnose, so ScoreBefore stays null when diagnose failed
        // or was skipped.
        r.ScoreBefore = d.Score; r.Problems = d.Problems; r.UserFixes = d.UserFixes;

        // ── 2) 분석 ── 한 줄 판단
        if (!await Run(StepKind.분석, () => s.AnalyzeAsync(ct)).ConfigureAwait(false))
            return Finish(r, utcNow);   // 취소되면 멈춘다

        bool applied = false;

        if (d.AutoFixes == 0)
        {
            // 자동으로 고칠 것이 없다. 직접 조치가 남았어도 승인은 묻지 않는다
            Record(StepKind.조치확인, StepState.건너뜀, "자동으로 고칠 문제 없음");
            Record(StepKind.조치, StepState.건너뜀, "자동으로 고칠 문제 없음");
            Record(StepKind.다시점검, StepState.건너뜀, "바꾼 것 없음");
        }
        else
        {
            // ── 3) 조치 확인 ── 승인 없이는 적용하지 않는다
            int? chosen = null;
            // Approval bypasses Run so a null or zero answer can be recorded as skipped rather
            // than completed.
            if (ct.IsCancellationRequested) { Skip(StepState.취소, "중지함"); return Finish(r, utcNow); }
            onStep?.Invoke(StepKind.조치확인);
            try { chosen = await s.ApproveFixesAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { Skip(StepState.취소, "중지함"); return Finish(r, utcNow); }
            catch (Exception e) { Record(StepKind.조치확인, StepState.실패, e.Message); }

            // If approval threw, the step is already recorded as failed; chosen stays null, and
            // null > 0 is false, so nothing is applied.
            if (!done.Contains(StepKind.조치확인))
                Record(StepKind.조치확인, chosen > 0 ? StepState.완료 : StepState.건너뜀,
                    chosen > 0 ? $"{chosen}건 승인" : "승인하지 않음 — 아무것도 바꾸지 않음");

            if (chosen > 0)
            {
                // 조치가 실패해도 재점검은 돈다 — 못 고쳤으면 점수가 그대로인 결과도 정보다
                if (!await Run(StepKind.조치, () => s.ApplyFixesAsync(ct)).ConfigureAwait(false))
                    return Finish(r, utcNow);
                // Set whenever the apply step ran, even when it failed.
                applied = true;
                // ScoreAfter is assigned only when RecheckAsync returns; if it throws, it stays
                // null and Conclusion falls back to the before score.
                if (!await Run(StepKind.다시점검, async () =>
                        $"점수 {r.ScoreBefore} → {r.ScoreAfter = await s.RecheckAsync(ct).ConfigureAwait(false)}")
                    .ConfigureAwait(false)) return Finish(r, utcNow);
            }
            else
            {
                Record(StepKind.조치, StepState.건너뜀, "승인하지 않음");
                Record(StepKind.다시점검, StepState.건너뜀, "바꾼 것 없음");
            }
        }

        // ── 4) 보고서 ── 재점검 "뒤"라서 숫자가 지금 상태를 말한다
        if (!await Run(StepKind.보고서, () => s.ReportAsync(applied, ct)).ConfigureAwait(false))
            return Finish(r, utcNow);

        // ── 5) 판정 — 새 경고가 없으면 건너뜀으로 남긴다 ──
        if (ct.IsCancellationRequested) { Skip(StepState.취소, "중지함"); return Finish(r, utcNow); }
        onStep?.Invoke(StepKind.판정);
        try
        {
            var note = await s.FeedbackAsync(ct).ConfigureAwait(false);
            // A null note means nothing to judge, so it is recorded as skipped, not completed.
            Record(StepKind.판정, note is null ? StepState.건너뜀 : StepState.완료,
                note ?? "판정할 새 경고 없음");
        }
        catch (OperationCanceledException) { Skip(StepState.취소, "중지함"); return Finish(r, utcNow); }
        catch (Exception e) { Record(StepKind.판정, StepState.실패, e.Message); }

        // ── 6) 학습 전송 ── 동의하지 않으면 보내지 않는다
        if (!s.LearnAllowed)
            Record(StepKind.학습전송, StepState.건너뜀, "학습 요약 보내기에 동의하지 않음");
        else if (!await Run(StepKind.학습전송, () => s.LearnSendAsync(ct)).ConfigureAwait(false))
            return Finish(r, utcNow);

        // ── 7) 업데이트 확인 — 결과와 상관없이 끝낸다 ──
        await Run(StepKind.업데이트확인, () => s.UpdateCheckAsync(ct)).ConfigureAwait(false);
        return Finish(r, utcNow);
    }

    private static OneClickResult Finish(OneClickResult r, Func<DateTime> utcNow)
    {
        r.EndedUtc = utcNow();
        // 모든 단계를 실행 순서에 놓는다 — 기록된 단계는 그대로, 기록되지 않은 것은
        // 빈 이유의 "건너뜀"으로 채워진다.
        r.Steps = Order.Select(k => r.Steps.LastOrDefault(x => x.Step == k) ?? new StepResult(k, StepState.건너뜀, "")).ToList();
        return r;
    }

    public static string Mark(StepState s) => s switch
    {
        StepState.완료 => "✔",
        StepState.건너뜀 => "–",
        StepState.실패 => "✘",
        _ => "■"   // 취소
    };

    public static string Name(StepKind k) => k switch
    {
        StepKind.조치확인 => "조치 확인",
        StepKind.다시점검 => "다시 점검",
        StepKind.학습전송 => "학습 전송",
        StepKind.업데이트확인 => "업데이트 확인",
        _ => k.ToString()
    };

    /// <summary>"몇 점에서 몇 점으로" + 덧붙임. 실패한 단계와 중지를 숨기지 않는다.</summary>
    public static string Conclusion(OneClickResult r)
    {
        // 점검이 완료되지 않았으면 숫자 대신 그 이유를 말한다.
        var head = r.Steps.FirstOrDefault(x => x.Step == StepKind.점검);
        // After Finish, 점검 is always present; a cancelled, failed or skipped diagnose reports its
        // note instead of numbers.
        if (head is not null && head.State != StepState.완료)
            return $"점검하지 못했습니다: {head.Note}";

        // Example: before 70, after 85, 2 user fixes and one failed step give "조치 뒤 점수 70 → 85 ·
        // 직접 할 일 2건 · 실패한 단계 1개".
        var score = r.ScoreAfter is int a
            ? $"조치 뒤 점수 {r.ScoreBefore} → {a}"
            : r.Problems == 0 ? $"점수 {r.ScoreBefore} · 문제 없음" : $"점수 {r.ScoreBefore} · 문제 {r.Problems}건";
        var failed = r.Steps.Count(x => x.State == StepState.실패);
        // Failures are counted, but cancellation is flagged once however many steps it filled.
        var canceled = r.Steps.Any(x => x.State == StepState.취소);
        return score
             + (r.UserFixes > 0 ? $" · 직접 할 일 {r.UserFixes}건" : "")
             + (failed > 0 ? $" · 실패한 단계 {failed}개" : "")
             + (canceled ? " · 중간에 멈춤" : "");
    }
}
