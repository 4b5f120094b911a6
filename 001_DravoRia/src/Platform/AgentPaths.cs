namespace DravoRia.Platform;

/// <summary>에이전트가 쓰는 파일 경로.</summary>
public sealed class AgentPaths
{
    /// <summary>앱 버전. Major.Minor.Build 뒤에 " AI-1"을 붙인다.</summary>
    public static readonly string AppVersion;

    public AgentPaths(string? baseDir = null)
    {
        var rc5 = Installer.IsReleaseCandidate;
        // Matches "Standalone" anywhere in the base path, case-insensitively.
        var isStandalone = AppContext.BaseDirectory.Contains("Standalone", StringComparison.OrdinalIgnoreCase);
        var rc5Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennerix_RC5_Data", isStandalone ? "Zennerix_Standalone_RC5" : "DravoRia_RC5");
        // BaseDirectory ends with a separator. Without trimming it, GetFileName returns "" and
        // this exact-folder override never applies.
        if (string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)), "Zennerix_Standalone_RC71", StringComparison.OrdinalIgnoreCase))
            rc5Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zennerix_RC71_Data", "Standalone");
        // An explicit baseDir wins. Otherwise a release candidate uses a per-user
        // LocalApplicationData folder, and other builds use the shared
        // CommonApplicationData\Zennerix.
        BaseDir = baseDir ?? (rc5 ? rc5Data : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zennerix"));
        ReportDir = Path.Combine(BaseDir, "Reports");
        HistoryDir = Path.Combine(ReportDir, "history");
        LogDir = Path.Combine(BaseDir, "Logs");
        PlanFile = Path.Combine(BaseDir, "pending_plan.json");
        ChangeLogFile = Path.Combine(LogDir, "change_log.csv");
        var sd = Environment.GetEnvironmentVariable("SystemDrive");
        // Falls back to "C:" when the variable is missing or shorter than 2 characters.
        // SystemLetter is then "C".
        SystemDrive = sd is { Length: >= 2 } ? sd : "C:";
        SystemLetter = SystemDrive[..1];
        WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    }

    public string BaseDir { get; }
    public string ReportDir { get; }
    public string HistoryDir { get; }
    public string LogDir { get; }
    public string PlanFile { get; }
    public string ChangeLogFile { get; }
    /// <summary>
    /// These paths are recomputed on every access from LogDir or BaseDir.
    /// </summary>
    public string ChangeFile => Path.Combine(LogDir, "변경추적.json");
    public string ReplacementFile => Path.Combine(LogDir, "교체요청.json");
    public string SymptomFile => Path.Combine(LogDir, "증상기록.json");
    public string AppCatalogFile => Path.Combine(BaseDir, "앱설치목록.json");
    public string SystemDrive { get; }
    public string SystemLetter { get; }
    public string WindowsDir { get; }

    /// <summary>보고서, 기록, 로그 폴더를 만든다.</summary>
    public void Ensure()
    {
        Directory.CreateDirectory(ReportDir);
        Directory.CreateDirectory(HistoryDir);
        // CreateDirectory also creates missing parents and does nothing for existing folders.
        Directory.CreateDirectory(LogDir);
    }

    /// <summary>보관기간 90일 경과 파일 정리(변경 이력 본체는 유지)</summary>
    public void PruneOldFiles(DateTime now)
    {
        // GetFiles is not recursive. HistoryDir sits inside ReportDir, so it is listed on its own.
        foreach (var dir in new[] { ReportDir, HistoryDir, LogDir })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in new DirectoryInfo(dir).GetFiles())
            {
                // change_log.csv is kept by name in any of the three folders.
                if (f.Name.Equals("change_log.csv", StringComparison.OrdinalIgnoreCase)) continue;
                // LastWriteTime is local time, so now must be local too. A file written exactly 90
                // days before now is kept.
                if (f.LastWriteTime >= now.AddDays(-90)) continue;
                // Files that are locked or denied stay and are tried again on the next call.
                try { f.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>보호 루트 목록</summary>
    public IReadOnlyList<string> ProtectedRoots() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        BaseDir
    ];

    static AgentPaths()
    {
        var v = typeof(AgentPaths).Assembly.GetName().Version;
        // Build is clamped from -1 to 0, so version 1.4 gives "1.4.0 AI-1".
        AppVersion = (v is not null ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : "0.0.0") + " AI-1";
    }
}
