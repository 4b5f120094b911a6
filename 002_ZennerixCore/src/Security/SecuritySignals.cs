namespace Zennerix.Core.Security;

public sealed record ThreatEvent(DateTime Time, string Name, string Severity, string Path, string Action);

public sealed record LogonEvent(DateTime Time, string User, string Source);

public sealed record ServiceEvent(DateTime Time, string Name, string Path, string Account);

public sealed record GroupAddEvent(DateTime Time, string Member, string By);

public sealed class SecuritySignals
{
    public List<ThreatEvent> Threats { get; } = [];
    /// <summary>
    /// This is a count, not a list of events, unlike the other signals.
    /// </summary>
    public int FailedLogons { get; set; }
    public List<LogonEvent> RemoteLogons { get; } = [];
    public List<ServiceEvent> NewServices { get; } = [];
    public List<GroupAddEvent> AdminAdds { get; } = [];
    public List<string>? Startup { get; set; }
    public List<string> Notes { get; } = [];
}

public sealed class SecurityOptions
{
    public bool Enabled { get; set; } = true;
    public int FailedLogonLimit { get; set; } = 10;
    /// <summary>
    /// By default the agent's own service is ignored. A new list replaces this default rather than
    /// adding to it.
    /// </summary>
    public List<string> IgnoreServices { get; set; } = ["Zennerix Agent"];
}
