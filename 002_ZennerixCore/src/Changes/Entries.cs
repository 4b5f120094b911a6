namespace Zennerix.Core.Changes;

/// <summary>설치된 프로그램 한 건 (제거 목록). InstallDate 는 레지스트리 값 그대로(yyyyMMdd), ProductCode 는 MSI 일 때만.</summary>
public sealed record ProgramEntry(string Name, string Version, string Publisher, string InstallDate,
    string ProductCode, string QuietUninstall, string Uninstall);

/// <summary>설치된 Windows 업데이트 한 건 (KB 번호는 대문자).</summary>
public sealed record UpdateEntry(string Kb, DateTime? InstalledOn, string Title);

/// <summary>타사 드라이버 한 건. InstanceId 는 장치 식별자, Inf 는 oem*.inf 이름.</summary>
public sealed record DriverEntry(string Device, string InstanceId, string Class, string Inf, string Version,
    DateTime? Date, string Provider);

/// <summary>서비스 한 건 — StartMode 는 WMI 값 그대로 (Auto·Manual·Disabled …).</summary>
public sealed record ServiceEntry(string Name, string Display, string StartMode, string Path);

/// <summary>예약 작업 한 건 — Path 는 작업 스케줄러 경로 (\Vendor\Updater).</summary>
public sealed record TaskEntry(string Path, string Command, bool Enabled, string Author);

/// <summary>시작 프로그램 한 건 — Location 은 "HKLM"·"HKCU"·"Folder:Common" 같은 위치.</summary>
public sealed record StartupEntry(string Location, string Name, string Command, bool Enabled)
{
    /// <summary>
    /// 위치와 이름을 합친 식별자 ("HKLM\OneDrive"). 같은 이름이라도 위치가 다르면 다른 항목이다.
    /// 변경 항목의 Target 으로 저장되므로 형식을 바꾸지 않는다.
    /// </summary>
    public string Id => Location + "\\" + Name;
}

/// <summary>큰 파일 한 건 — Folder 는 찾은 사용자 폴더의 표시 이름 (다운로드·바탕 화면 …).</summary>
public sealed record BigFile(string Path, long Bytes, DateTime LastWriteUtc, string Folder);

/// <summary>큰 파일 도우미가 분류한 후보 한 건 (LoadCandidate·BootCandidate 와 같은 모양).</summary>
public sealed record BigFileCandidate(int No, BigFile File, MoveAdvice Advice, string Reason);
