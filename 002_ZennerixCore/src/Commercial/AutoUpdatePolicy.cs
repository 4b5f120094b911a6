namespace Zennerix.Core.Commercial;

using Zennerix.Core.AI;

/// <summary>자동 업데이트를 지금 받을 수 있는지 판단하는 데 쓰는 설치·실패 상태.</summary>
/// <remarks>
/// "새 버전이 나왔으면 전부 받기"는 순진하다. 4만 설치가 한꺼번에 MSI 를 받으면 공지 서버와
/// 노드의 CDN 이 같이 무너진다. 그래서 받는 쪽이 스스로 미룬다.
///   1) 배포 비율 — 기기 ID 해시의 버킷이 RolloutPercent 안에 들어갈 때만
///   2) 야간 창   — 서비스가 LocalSystem 으로 돌아 사용자 로그인이 없어도 움직이므로 새벽에
///   3) 누적 최솟값 — 옛날 PC 가 최신 MSI 로 바로 뛰어들지 않게
///   4) 실패 확대 — 실패할 때마다 오히려 더 밀려난다
///   5) 서비스에 채널을 묻는다
///   6) 차단 — 더 낮은 버전은 거부
/// 버전 비교는 파일명에 기대지 않는다. 목록에서 제외되면 '차단'이 아니라 '채널 다름'이다.
/// </remarks>
public sealed record AutoUpdateState(
    string Installed,
    int Failures = 0,
    DateTime? LastFailureUtc = null,
    string? FailedRelease = null);

/// <summary>받을 수 있는가와 그 이유. Go 면 내려받는다.</summary>
public sealed record UpdateDecision(UpdateAction Action, string Reason)
{
    public bool Go => Action == UpdateAction.내려받기;
}

/// <summary>
/// The checks run in a fixed order, and the first one that fails gives the decision. So a device on
/// another channel never reports blocked or up to date.
/// </summary>
public static class AutoUpdatePolicy
{
    /// <summary>같은 릴리스의 연속 실패가 이 횟수에 닿으면 더는 자동으로 시도하지 않는다.</summary>
    public const int MaxFailuresPerRelease = 3;

    /// <summary>실패 후 대기 시간 — min(1시간 × 4^(실패-1), 7일).</summary>
    public static TimeSpan Backoff(int failures)
        => failures <= 0 ? TimeSpan.Zero
         : TimeSpan.FromHours(Math.Min(Math.Pow(4, failures - 1), 7 * 24));

    /// <summary>지금 시각이 창 안인가. start==end 는 24시간 창. 시작 > 끝 이면 구간이 자정을 건넌다(22~6시).</summary>
    public static bool InWindow(int hour, int start, int end)
    {
        if (start == end) return true;
        // The end hour is exclusive, so 1 to 5 allows hours 1, 2, 3 and 4.
        if (start < end) return hour >= start && hour < end;
        // This window wraps past midnight, so 22 to 6 allows 22, 23 and 0 through 5.
        return hour >= start || hour < end;       // 22시 → 6시
    }

    /// <summary>
    /// 받을 수 있는가. <paramref name="localHour"/> 는 기기의 로컬 시각(0~23) — 창은 '사용자가 자는 시간'
    /// 이지 서버 시각이 아니다.
    /// </summary>
    public static UpdateDecision Decide(UpdateFeed f, AutoUpdateState st, AutoUpdateSettings set,
        string deviceId, DateTime nowUtc, int localHour)
    {
        // Being switched off outranks every other reason, including a channel mismatch.
        if (!set.Enabled) return new(UpdateAction.꺼짐, "자동 업데이트 꺼짐 (수동 확인만)");

        // ① 채널이 다르면 숫자 비교 자체가 무의미하다 — 전부 차단으로 달려들지 않는다.
        if (f.Channel != set.Channel)
            return new(UpdateAction.채널다름, $"공지 채널 {f.Channel} ≠ 이 PC {set.Channel}");

        var cur = UpdateFeeds.Seq(st.Installed);
        // An equal or lower feed sequence both count as current, so the policy never downgrades.
        if (UpdateFeeds.Seq(f.Release) <= cur)
            return new(UpdateAction.최신, $"설치 {st.Installed} ≥ 공지 {f.Release}");

        // ② 누적 최솟값 — 건너뛰면 시험되지 않은 구간이 된다. 서버가 MSI 를 덮어써도 설치 패키지가
        //    제자리라 자동으로 이렇게 안 된다. 수동 설치로 넘긴다.
        if (cur < UpdateFeeds.Seq(f.MinFrom))
            return new(UpdateAction.차단, $"{st.Installed} 에서 바로 올릴 수 없음 (최소 {f.MinFrom}) → 수동 설치 필요");

        // ③ 같은 릴리스에 너무 많이 실패했으면 그만 — 밤마다 같은 실패를 반복하지 않는다.
        if (st.FailedRelease == f.Release && st.Failures >= MaxFailuresPerRelease)
            return new(UpdateAction.차단, $"{f.Release} 적용 {st.Failures}회 실패 → 자동 시도 중단, 관리자 확인 필요");

        // ④ 실패 뒤 대기.
        if (st.FailedRelease == f.Release && st.LastFailureUtc is { } last)
        {
            // Step ③ has already stopped three or more failures, so only one or two reach here,
            // giving waits of 1 and then 4 hours.
            var wait = Backoff(st.Failures);
            // At exactly last + wait, the wait is over.
            if (nowUtc < last + wait)
                return new(UpdateAction.실패대기, $"실패 {st.Failures}회 → min(1시간×4^{st.Failures - 1}, 7일) = {wait.TotalHours:0.#}시간 대기 ({last + wait:yyyy-MM-dd HH:mm}Z 이후)");
        }

        // ⑤ 배포 비율 — 긴급이어도 비율은 건너뛰지 않는다.
        var bucket = AiMath.Bucket(deviceId, f.Release);
        // Urgent releases still wait here; only the hour window is waived for them.
        if (bucket >= f.RolloutPercent)
            return new(UpdateAction.배포대기, $"배포 구간 {bucket} ≥ 배포 비율 {f.RolloutPercent}%");

        // ⑥ 야간 창 — 긴급은 앞당긴다.
        if (!f.Urgent && !InWindow(localHour, set.WindowStartHour, set.WindowEndHour))
            return new(UpdateAction.시간대기, $"지금 {localHour}시, 설치 시간대 {set.WindowStartHour}~{set.WindowEndHour}시");

        return new(UpdateAction.내려받기, $"{st.Installed} → {f.Release} (구간 {bucket} < {f.RolloutPercent}%{(f.Urgent ? ", 긴급" : "")})");
    }

    /// <summary>설치 실패를 기록한다 — 같은 릴리스면 횟수를 올리고, 다른 릴리스면 1에서 다시 센다.</summary>
    public static AutoUpdateState AfterFailure(AutoUpdateState st, string release, DateTime nowUtc)
        => st with
        {
            Failures = st.FailedRelease == release ? st.Failures + 1 : 1,
            FailedRelease = release,
            LastFailureUtc = nowUtc,
        };

    /// <summary>
    /// A fresh state drops the failure count and the failed release.
    /// </summary>
    public static AutoUpdateState AfterSuccess(string release) => new(release);
}
