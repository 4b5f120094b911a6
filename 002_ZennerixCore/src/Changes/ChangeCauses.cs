namespace Zennerix.Core.Changes;

/// <summary>변경 원인 종류와 그 표시명.</summary>
public static class ChangeCauses
{
    /// <summary>
    /// CauseType returns these strings and Title matches on them, so changing a value affects both.
    /// </summary>
    public const string Driver = "chg-driver", Update = "chg-update", Program = "chg-program",
        Network = "chg-network", Service = "chg-service", Startup = "chg-startup",
        Task = "chg-task", Security = "chg-security", Other = "chg-other";

    /// <summary>
    /// Other and any unknown id share the generic title.
    /// </summary>
    public static string Title(string t) => t switch
    {
        Driver => "드라이버 변경",
        Update => "Windows 업데이트 설치",
        Program => "프로그램 설치·업데이트",
        Network => "네트워크 설정 변경 (프록시·DNS·hosts)",
        Service => "서비스 설정 변경",
        Startup => "시작 프로그램 추가",
        Task => "예약 작업 추가",
        Security => "보안 설정 변경",
        _ => "설정 변경",
    };
}
