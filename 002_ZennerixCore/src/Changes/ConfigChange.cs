namespace Zennerix.Core.Changes;

/// <summary>
/// 사용자가 느낀 변화 하나. 새로 발견했든, 바뀐 설정을 되돌렸든 같은 모양으로 적힌다.
/// </summary>
public sealed class ConfigChange
{
    public bool Safer { get; set; }

    public string Id { get; set; } = "";
    public ChangeKind Kind { get; set; }
    public DateTime DetectedAt { get; set; }

    /// <summary>변화가 실제로 일어난 시각. 비어 있을 수 있고, 그때는 발견한 시각으로 물러선다.</summary>
    public DateTime? At { get; set; }
    public DateTime When => At ?? DetectedAt;

    /// <summary>무엇에 대한 변화인지. 서비스라면 서비스 이름, 설정이라면 설정 대상.</summary>
    public string Target { get; set; } = "";
    public string Title { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";

    public string AtSource { get; set; } = "";

    /// <summary>
    /// A new change starts open.
    /// </summary>
    public string State { get; set; } = "열림";
    public DateTime? ResultAt { get; set; }
    public string Result { get; set; } = "";

    /// <summary>
    /// A failed revert still counts as open. Any State text other than these two counts as closed,
    /// so the strings must match exactly.
    /// </summary>
    public bool IsOpen => State == "열림" || State == "되돌리기 실패";

    /// <summary>
    /// Kinds without a label show the enum name.
    /// </summary>
    public string KindText => Kind switch
    {
        ChangeKind.ProgramAdded => "프로그램 설치",
        ChangeKind.ProgramRemoved => "프로그램 제거",
        ChangeKind.ProgramUpdated => "프로그램 업데이트",
        ChangeKind.UpdateInstalled => "Windows 업데이트 설치",
        ChangeKind.UpdateRemoved => "Windows 업데이트 제거",
        ChangeKind.DriverChanged => "드라이버 변경",
        ChangeKind.DriverAdded => "새 장치·드라이버",
        ChangeKind.ServiceStartChanged => "서비스 시작 유형 변경",
        ChangeKind.ServiceAdded => "새 서비스",
        ChangeKind.StartupAdded => "시작 프로그램 추가",
        ChangeKind.StartupEnabled => "시작 프로그램 다시 켜짐",
        ChangeKind.TaskAdded => "예약 작업 추가",
        ChangeKind.TaskEnabled => "예약 작업 다시 켜짐",
        ChangeKind.SettingChanged => "설정 변경",
        ChangeKind.ExclusionAdded => "백신 검사 제외 추가",
        _ => Kind.ToString(),
    };

    /// <summary>
    /// Program and update removals have no cause tag of their own and fall to "chg-other". Setting
    /// changes take their tag from the watched target.
    /// </summary>
    public string CauseType => Kind switch
    {
        ChangeKind.DriverChanged or ChangeKind.DriverAdded => "chg-driver",
        ChangeKind.UpdateInstalled => "chg-update",
        ChangeKind.ProgramAdded or ChangeKind.ProgramUpdated => "chg-program",
        ChangeKind.ServiceStartChanged or ChangeKind.ServiceAdded => "chg-service",
        ChangeKind.StartupAdded or ChangeKind.StartupEnabled => "chg-startup",
        ChangeKind.TaskAdded or ChangeKind.TaskEnabled => "chg-task",
        ChangeKind.ExclusionAdded => "chg-security",
        ChangeKind.SettingChanged => SettingWatch.CauseType(Target),
        _ => "chg-other",
    };
}
