namespace Zennerix.Core.AI;

/// <summary>
/// DaysLeft is null for a non-worsening trend, too little data, or error-count warnings.
/// </summary>
public sealed record Prediction(string Key, string Title, string Level, double? DaysLeft, string Basis);
