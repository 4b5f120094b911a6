namespace Zennerix.Core.Changes;

/// <summary>
/// Record equality compares category, time and text together.
/// </summary>
public sealed record ChangeEvent(string Category, DateTime At, string Text);
