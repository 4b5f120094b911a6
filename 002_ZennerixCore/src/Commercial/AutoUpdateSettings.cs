namespace Zennerix.Core.Commercial;

/// <summary>
/// Defaults turn updates on for the stable channel between hours 12 and 13.
/// </summary>
public sealed record AutoUpdateSettings(bool Enabled = true, string Channel = "stable",
    int WindowStartHour = 12, int WindowEndHour = 13);
