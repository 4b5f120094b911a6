using Zennerix.Core.Planning;

namespace Zennerix.Core.Changes;

/// <summary>변경 하나를 되돌리는 방법과 그 위험.</summary>
public sealed record RevertOption(RevertWay Way, RevertGrade Grade,
    Planning.Risk Risk, string Title, string What, bool Reboot = false, string? Uri = null)
{
    /// <summary>
    /// NotNeeded and any unlisted grade both read as not needed.
    /// </summary>
    public string GradeText => Grade switch
    {
        RevertGrade.Auto => "자동 가능", RevertGrade.Conditional => "조건부",
        RevertGrade.User => "사용자 조치", _ => "필요 없음"
    };
}

public static class RevertCatalog
{
    /// <summary>
    /// The Safer check comes first, so a change toward stricter settings gets no undo whatever its
    /// kind. Baseline is read only for setting changes.
    /// </summary>
    public static RevertOption For(ConfigChange c, ConfigState? baseline = null)
    {
        // 더 안전한 쪽으로 바뀐 변경은 되돌리지 않음.
        if (c.Safer) return new(RevertWay.None, RevertGrade.NotNeeded, Planning.Risk.None,
            "되돌릴 필요 없음", "더 안전한 쪽으로 바뀐 변경입니다.");

        // Kinds not listed fall to a user-graded option with an empty description.
        return c.Kind switch
        {
            ChangeKind.StartupAdded or ChangeKind.StartupEnabled =>
                new(RevertWay.DisableStartup, RevertGrade.Auto, Planning.Risk.Low,
                    "시작 프로그램 '사용 안 함'", "작업 관리자 [시작 앱]과 같은 방식으로 끕니다" +
                    " (프로그램은 지우지 않음, 작업 관리자에서 다시 켤 수 있음)."),

            ChangeKind.TaskAdded or ChangeKind.TaskEnabled =>
                new(RevertWay.DisableTask, RevertGrade.Auto, Planning.Risk.Low,
                    "예약 작업 '사용 안 함'", "작업 스케줄러에서 이 작업을 비활성화합니다 (삭제하지 않음)."),

            ChangeKind.ServiceStartChanged =>
                new(RevertWay.RestoreServiceStart, RevertGrade.Auto, Planning.Risk.Low,
                    "서비스 시작 유형을 기준점 값으로",
                    "시작 유형을 '" + c.Before + "'(으)로 되돌립니다. 지금 실행 상태는 바꾸지 않습니다."),

            ChangeKind.ExclusionAdded =>
                new(RevertWay.RemoveExclusion, RevertGrade.Auto, Planning.Risk.Low,
                    "백신 검사 제외에서 빼기", "Defender 검사 제외 목록에서 이 항목을 뺍니다." +
                    " 그 뒤 이 경로도 검사합니다."),

            ChangeKind.SettingChanged =>
                Setting(c, baseline),

            ChangeKind.DriverChanged =>
                new(RevertWay.RollbackDriver, RevertGrade.Conditional, Planning.Risk.Medium,
                    "이전 드라이버로 롤백", "지금 드라이버 패키지를 제거해 Windows에 남아 있는 이전" +
                    " 판으로 돌아갑니다. 이전 판이 없으면 실행하지 않습니다. 화면·네트워크가" +
                    " 잠깐 끊길 수 있습니다.", true),

            ChangeKind.ProgramAdded =>
                new(RevertWay.UninstallProgram, RevertGrade.Conditional, Planning.Risk.Medium,
                    "프로그램 제거", "무인 제거를 지원하는 프로그램(MSI 등)만 자동으로 제거하고," +
                    " 아니면 그 프로그램의 제거 창을 엽니다. 프로그램에 저장된 자료가 지워질 수" +
                    " 있습니다."),

            ChangeKind.ProgramUpdated =>
                new(RevertWay.InstallVersion, RevertGrade.Conditional, Planning.Risk.Medium,
                    "이전 버전 다시 설치 (winget)",
                    "winget 저장소에 이전 버전(" + c.Before + ")이 있을 때만 그 버전으로 설치합니다." +
                    " 대부분의 프로그램은 이전 버전을 제공하지 않습니다."),

            ChangeKind.UpdateInstalled =>
                new(RevertWay.UninstallUpdate, RevertGrade.Conditional, Planning.Risk.High,
                    "업데이트 제거 + 업데이트 일시 중지",
                    $"wusa로 {c.Target}를 제거하고 Windows 업데이트를 {PauseDays}일 멈춥니다 (같은 " +
                    "업데이트가 바로 다시 설치되지 않도록). 보안 업데이트를 빼면 보안이 약해집니다." +
                    " 통합 누적 업데이트는 제거되지 않을 수 있습니다.", true),

            // 사용자 조치(되돌릴 수 없음)
            ChangeKind.ProgramRemoved =>
                new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                    "다시 설치", "필요한 프로그램이면 '앱 설치'(winget) 또는 백업의 '앱 다시 설치'로" +
                    " 설치하세요."),
            ChangeKind.UpdateRemoved =>
                new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                    "업데이트 다시 받기", "설정 > Windows 업데이트에서 업데이트 확인을 누르세요.",
                    Uri: "ms-settings:windowsupdate"),
            ChangeKind.ServiceAdded =>
                new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                    "새 서비스 확인", "모르는 서비스면 설치한 프로그램을 확인하고, 필요 없으면 그" +
                    " 프로그램을 제거하세요 (Zennerix는 서비스를 지우지 않음).", Uri: "services.msc"),
            ChangeKind.DriverAdded =>
                new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                    "새 장치 확인", "새로 연결한 장치의 드라이버입니다. 문제가 있으면 장치 관리자" +
                    "에서 확인하세요.", Uri: "devmgmt.msc"),
            _ => new(RevertWay.None, RevertGrade.User, Planning.Risk.None, "안내 없음", "")
        };
    }

    /// <summary>
    /// Shown in the UpdateInstalled description as the pause length in days.
    /// </summary>
    public const int PauseDays = 7;

    private static RevertOption Setting(ConfigChange c, ConfigState? baseline)
    {
        // For setting changes, Target is the Settings key, so the group is its text before the
        // first colon.
        var group = SettingWatch.Group(c.Target);
        // The browser setting is never restored automatically; the user is sent to the default
        // apps page instead.
        if (group == "browser")
            return new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                "기본 앱 설정 열기",
                "Windows는 프로그램이 기본 앱을 바꾸지 못하게 막습니다. 설정 > 앱 > 기본 앱에서" +
                " 직접 고르세요.", Uri: "ms-settings:defaultapps");
        // Only a passed baseline with empty HostsText blocks the automatic restore. With no
        // baseline, a hosts change falls through to the automatic path below.
        if (group == "hosts" && baseline is not null && baseline.HostsText.Length == 0)
            return new(RevertWay.UserAction, RevertGrade.User, Planning.Risk.None,
                "hosts 파일 확인", "기준점에 hosts 내용이 기록되지 않아 자동으로 되돌릴 수 없습니다." +
                " '앱 설정 점검'의 hosts 복원을 쓰세요.");
        // The firewall is restored only when it was on ("1") at the baseline. If it was already
        // off then, nothing is offered.
        if (group == "fw")
            return c.Before == "1"
                ? new(RevertWay.RestoreSetting, RevertGrade.Auto, Planning.Risk.Low,
                    "방화벽 다시 켜기", "꺼진 Windows 방화벽을 켭니다.")
                : new(RevertWay.None, RevertGrade.NotNeeded, Planning.Risk.None,
                    "되돌릴 필요 없음", "기준점에서도 꺼져 있었습니다.");
        // Groups not listed get the generic restore text.
        var what = group switch
        {
            "proxy" or "winhttp" => "프록시 설정을 기준점 값으로 되돌립니다" +
                " (지금 값은 변경 기록에 남김). 회사에서 정한 프록시면 되돌리지 마세요.",
            "dns" => "DNS 서버를 기준점 값으로 되돌립니다 (빈 값이면 자동(DHCP)). 고정 DNS를" +
                " 일부러 바꿨다면 되돌리지 마세요.",
            "hosts" => "hosts 파일을 기준점 내용으로 되돌립니다" +
                " (지금 파일은 hosts.zennerix-날짜.bak로 보관).",
            "uac" => "UAC 설정을 기준점 값으로 되돌립니다 (적용하려면 재부팅이 필요할 수 있음).",
            _ => "기준점 값으로 되돌립니다."
        };
        // Every remaining group is an automatic restore at medium risk. A reboot is flagged only
        // for UAC.
        return new(RevertWay.RestoreSetting, RevertGrade.Auto, Planning.Risk.Medium,
            c.Title + "을(를) 기준점 값으로", what, Reboot: group == "uac");
    }
}
