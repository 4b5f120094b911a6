namespace Zennerix.Core.Remote;

/// <summary>
/// PC 사용자의 승인을 기다리는 원격 조치 한 건 — remote.json 에 남아 서비스를 다시 시작해도 이어서 묻는다.
/// </summary>
public sealed class PendingConsent
{
    /// <summary>서명 검사를 통과한 조치 그대로.</summary>
    public ActionPayload Payload { get; set; } = null!;
    /// <summary>이때까지 답이 없으면 실행하지 않는다(UTC).</summary>
    public DateTime Deadline { get; set; }
    /// <summary>다음에 물어볼 시각(UTC) — 미루면 뒤로 간다.</summary>
    public DateTime NextAsk { get; set; }
    /// <summary>사용자가 미룬 횟수.</summary>
    public int Defers { get; set; }
}

/// <summary>
/// 원격 조치의 PC 사용자 승인(예/아니요/미루기). 수정 계획·되돌리기·앱 설치는 바로 실행하지 않고 PC 사용자에게
/// 묻는다. 2시간 안에 답이 없으면 실행하지 않고, 미루기는 1시간씩 3번까지. 수정 계획·앱 설치는 관리자가
/// 긴급으로 승인을 생략할 수 있고(consent=skip), 되돌리기는 생략할 수 없다(<see cref="ActionPolicy"/> 가 skip 을 막는다).
/// </summary>
public static class Consent
{
    /// <summary>답을 기다리는 시간.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(2);
    /// <summary>미루면 다시 묻기까지의 시간.</summary>
    public static readonly TimeSpan DeferBy = TimeSpan.FromHours(1);
    public const int MaxDefers = 3;

    /// <summary>승인 대기 항목을 지금 어떻게 할지.</summary>
    public enum Step
    {
        /// <summary>서명 유효 시간이 지났다 — 실행하지 않고 치운다.</summary>
        Expired,
        /// <summary>기한 안에 답이 없었다 — 실행하지 않고 치운다.</summary>
        TimedOut,
        /// <summary>지금 묻는다.</summary>
        Ask,
        /// <summary>아직 물을 때가 아니거나 PC 를 쓰는 사람이 없다 — 그대로 둔다.</summary>
        Wait,
    }

    /// <summary>PC 사용자에게 물어야 하는 조치인가 — 수정 계획·되돌리기·앱 설치 중 승인 생략이 아닌 것.</summary>
    public static bool Needed(ActionPayload p) =>
        p.Kind is ActionKinds.ApplyPlan or ActionKinds.RevertChange or ActionKinds.AppInstall && !Skipped(p);

    /// <summary>
    /// 관리자가 승인 생략(consent=skip)을 골랐는가. 생략할 수 있는 것은 수정 계획·앱 설치뿐이다.
    /// </summary>
    public static bool Skipped(ActionPayload p) =>
        p.Kind is ActionKinds.ApplyPlan or ActionKinds.AppInstall
        && p.Args is not null && p.Args.TryGetValue("consent", out var c) && c == "skip";

    /// <summary>새 승인 대기 — 지금 바로 묻고, 지금부터 2시간까지 기다린다.</summary>
    public static PendingConsent Begin(ActionPayload p, DateTime utcNow) => new()
    {
        Payload = p,
        Deadline = utcNow + Window,
        NextAsk = utcNow,
        Defers = 0,
    };

    /// <summary>
    /// The signature lifetime is checked first, so an expired action is reported as expired even
    /// when its answer window has also passed. Asking needs a user at the PC.
    /// </summary>
    public static Step Decide(PendingConsent pc, DateTime utcNow, bool userPresent)
    {
        if (utcNow > pc.Payload.ExpiresAt) return Step.Expired;
        if (utcNow > pc.Deadline) return Step.TimedOut;
        return userPresent && utcNow >= pc.NextAsk ? Step.Ask : Step.Wait;
    }

    /// <summary>승인 창에 보일 글.</summary>
    public static string Question(ActionPayload p, int defersLeft) =>
        $"관리자({p.IssuedBy})가 이 PC에 원격 {ActionKinds.Korean(p.Kind)}을(를) 요청했습니다.\n\n{p.Summary}\n\n"
        + "예: 지금 실행 · 아니요: 거부"
        + (defersLeft > 0 ? $" · 취소: 1시간 뒤 다시 묻기 (남은 미루기 {defersLeft}번)" : "")
        + "\n\n답하지 않으면 실행하지 않습니다.";

    /// <summary>
    /// Seconds the question may stay on screen: up to the answer deadline or the signature expiry,
    /// whichever comes first, and never below zero.
    /// </summary>
    public static int AskSeconds(PendingConsent pc, DateTime utcNow)
    {
        var end = pc.Deadline < pc.Payload.ExpiresAt ? pc.Deadline : pc.Payload.ExpiresAt;
        return (int)Math.Max(0, Math.Ceiling((end - utcNow).TotalSeconds));
    }

    /// <summary>
    /// 1시간 뒤에 다시 묻는다. 미룬 것도 답이므로 그때부터 다시 2시간을 기다린다. 미루기를 다 썼거나 다시 물을 때
    /// 서명이 이미 끝나 있으면 false — 미루지 않는다.
    /// </summary>
    public static bool Defer(PendingConsent pc, DateTime utcNow)
    {
        var next = utcNow + DeferBy;
        if (pc.Defers >= MaxDefers || next > pc.Payload.ExpiresAt) return false;
        pc.Defers++;
        pc.NextAsk = next;
        pc.Deadline = next + Window;
        return true;
    }
}
