namespace DravoRia.Platform;

/// <summary>백업 대상으로 쓸 수 있는 드라이브 하나(문자, 이름, 파일 시스템, 크기, 여유, 준비 여부, USB 여부, 디스크 이름).</summary>
public sealed record BackupVolume(char Letter, string Label, string FileSystem, long Size, long Free, bool Ready, bool Usb, string DiskName)
{
    /// <summary>드라이브 루트 경로(예: "E:\").</summary>
    public string Root => $"{Letter}:\\";
}
