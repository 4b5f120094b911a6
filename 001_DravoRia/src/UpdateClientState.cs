namespace DravoRia;

/// <summary>에이전트 자동 갱신 상태.</summary>
public sealed class UpdateClientState
{
    /// <summary>
    /// Timestamps stay null until the first check or apply happens. String fields start empty
    /// rather than null.
    /// </summary>
    public DateTime? LastCheckUtc { get; set; }
    public string Offered { get; set; } = "";
    public string Downloaded { get; set; } = "";
    public string DownloadedFile { get; set; } = "";
    public DateTime? LastApplyUtc { get; set; }
    public string LastApply { get; set; } = "";
    public string Note { get; set; } = "";

    // 자동 적용 연속 실패 제한용.
    public DateTime? AutoSinceUtc { get; set; }
    public int AutoFailures { get; set; }
    public DateTime? AutoLastFailureUtc { get; set; }
    public string AutoBy { get; set; } = "";
    public string AutoFailedRelease { get; set; } = "";
    public string AutoPending { get; set; } = "";
}
