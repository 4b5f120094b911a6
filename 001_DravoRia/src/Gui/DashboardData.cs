using Zennerix.Core.Simple;

namespace DravoRia.Gui;

/// <summary>
/// 홈 화면 한 장 분량의 값. RefreshStatusAsync 가 새로 채워 한 번에 바꿔 끼운다.
/// 첫 새로 고침 전에도 홈이 그려지므로 글자·목록은 모두 비어 있지 않은 기본값을 둔다.
/// </summary>
public sealed class DashboardData
{
    /// <summary>최근 점검 점수. null = 점검 기록 없음.</summary>
    public int? Score { get; set; }
    public string Grade { get; set; } = "";
    public string ScoreTone { get; set; } = "gray";
    public string? ScanTime { get; set; }
    public int Danger { get; set; }
    public int Warn { get; set; }
    public int PlanItems { get; set; }
    /// <summary>지금 할 일: (등급, 제목, 조치 안내).</summary>
    public List<(string Level, string Title, string Detail)> Todo { get; set; } = [];
    public List<MenuGuide.TodayItem> Today { get; set; } = [];
    public string BackupValue { get; set; } = "-";
    public string BackupSub { get; set; } = "확인 중";
    public string BackupTone { get; set; } = "gray";
    public string ServiceValue { get; set; } = "-";
    public string ServiceSub { get; set; } = "확인 중";
    public string ServiceTone { get; set; } = "gray";
    public string RemoteValue { get; set; } = "-";
    public string RemoteSub { get; set; } = "확인 중";
    public string RemoteTone { get; set; } = "gray";
}
