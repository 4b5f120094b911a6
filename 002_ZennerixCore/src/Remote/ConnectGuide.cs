namespace Zennerix.Core.Remote;

/// <summary>
/// 서버·클라우드 연결 '따라하기' — ① 서버에 연결 ② 상태 보내기 ③ 휴대폰 서명자 믿기 ④ 원격 점검 시험.
/// 단계마다 ✔(끝남) ▶(지금 할 단계) ○(아직) 과 할 일, 누를 기능 제목을 돌려준다. 읽기만 한다.
/// </summary>
public static class ConnectGuide
{
    public enum State { Done, Ready, Waiting }

    /// <summary>단계 하나. <paramref name="Button"/> = 화면에서 누를 기능 제목 (없으면 null).</summary>
    public sealed record Step(int No, string Title, string Detail, State State, string? Button);

    /// <summary>연결 상태 파일과 믿지 않은 새 서명자 수에서 읽은 진행 상황.</summary>
    public sealed record Progress(RemoteState? Remote, int NewSigners, DateTime Now);

    public const string ConnectTitle = "서버 연결 (원격)";
    public const string TrustTitle = "새 원격 서명자 믿기";

    public static Progress From(RemoteState? state, int newSigners, DateTime now) => new(state, newSigners, now);

    public static List<Step> Steps(Progress p)
    {
        var st = p.Remote;
        bool connected = st is { Rejected: false };
        bool sent = connected && st!.LastSuccess is not null;
        // 서명자를 하나라도 믿고, 새로 믿을 서명자가 남지 않았으면 끝.
        bool trusted = sent && st!.TrustedSigners.Count > 0 && p.NewSigners == 0;
        // 서버가 보낸 원격 조치를 한 번이라도 받았으면 시험이 끝난 것.
        bool tried = trusted && st!.SeenActions.Count > 0;
        bool[] done = [connected, sent, trusted, tried];
        // 지금 할 단계 = 끝나지 않은 첫 단계. 그 뒤 단계는 아직.
        int next = Array.IndexOf(done, false);
        State S(int i) => done[i] ? State.Done : i == next ? State.Ready : State.Waiting;

        return
        [
            new(1, "서버에 연결",
                st is { Rejected: true } ? "서버가 이 PC 를 거부했습니다 (폐기·삭제?). 관리자에게 새 등록 파일을 받아 다시 연결하세요."
                : connected ? $"연결됨: {st!.ServerUrl}"
                : "관리자에게 받은 등록 파일(.mtr)을 더블클릭하거나 [연결하기]로 등록 파일·토큰(MTR1.)을 넣습니다.",
                S(0), ConnectTitle),
            new(2, "상태 보내기",
                sent ? $"마지막으로 보냄: {st!.LastSuccess!.Value:MM-dd HH:mm} ({Ago(p.Now, st.LastSuccess.Value)}) · 그 뒤로는 저절로 보냅니다"
                : connected && st!.LastError.Length > 0 ? "보내지 못했습니다: " + st.LastError
                : "[지금 보내기]로 이 PC 상태를 서버에 보냅니다. 서버가 휴대폰 서명자 목록을 함께 알려 줍니다.",
                S(1), ConnectTitle),
            new(3, "휴대폰 서명자 믿기",
                p.NewSigners > 0 ? $"새 서명자 {p.NewSigners}명 — [서명자 믿기]에서 휴대폰 앱에 나온 지문과 같은 것만 체크하세요."
                : trusted ? $"믿는 서명자 {st!.TrustedSigners.Count}명"
                : "휴대폰 앱 → 관리 → 서명자 → 이 휴대폰에 서명 키 만들고 등록 → PC 에서 [지금 보내기] → [서명자 믿기].",
                S(2), p.NewSigners > 0 ? TrustTitle : null),
            new(4, "원격 점검 시험",
                tried ? $"원격 요청 {st!.SeenActions.Count}건을 받았습니다. 휴대폰에서 결과를 확인하세요."
                : "휴대폰 앱 → 운영 → PC 목록 → 이 PC → [지금 점검 요청] → 휴대폰으로 서명 → 5분 안에 이 PC 가 점검합니다.",
                S(3), null),
        ];
    }

    /// <summary>카드 맨 위 한 줄.</summary>
    public static string Summary(IReadOnlyList<Step> steps)
    {
        int done = steps.Count(s => s.State == State.Done);
        var now = steps.FirstOrDefault(s => s.State == State.Ready);
        return now is null
            ? $"{steps.Count}단계 모두 끝났습니다 — 휴대폰에서 원격 점검을 쓸 수 있습니다."
            : $"{steps.Count}단계 중 {done}단계 끝남 — 지금 할 단계: {now.No}. {now.Title}";
    }

    public static string Mark(State s) => s switch
    {
        State.Done => "✔",
        State.Ready => "▶",
        _ => "○",
    };

    /// <summary>연결 상태 파일의 시각은 이 PC 의 시계(로컬)로 적힌다.</summary>
    private static string Ago(DateTime now, DateTime at)
    {
        var d = now - at;
        return d.TotalMinutes < 1 ? "방금" : d.TotalHours < 1 ? $"{(int)d.TotalMinutes}분 전"
            : d.TotalDays < 1 ? $"{(int)d.TotalHours}시간 전" : $"{(int)d.TotalDays}일 전";
    }
}
