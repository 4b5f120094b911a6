namespace Zennerix.Core.Symptoms;

/// <summary>
/// Plain value record; nothing here limits the range of Priority.
/// </summary>
public sealed record PriorityItem(int Priority,string Name,string Why);
