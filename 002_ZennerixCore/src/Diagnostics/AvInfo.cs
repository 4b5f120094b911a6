namespace Zennerix.Core.Diagnostics;

/// <summary>Resolved state of one security product.</summary>
public sealed class AvInfo
{
    /// <summary>
    /// Starts empty rather than null, so readers need no null check.
    /// </summary>
    public string Name { get; set; } = "";
    public bool Enabled  { get; set; }
    public bool UpToDate { get; set; }
}
