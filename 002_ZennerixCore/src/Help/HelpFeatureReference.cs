using System.Text.Json;

namespace Zennerix.Core.Help;

/// <summary>
/// Funktionsübersicht: die Programme mit ihren Funktionen.
/// </summary>
public sealed record FeatureItem(
    string Name, string What, string Where, string? Figure = null);

/// <summary>
/// Groups one program's functions under its name and lead text.
/// </summary>
public sealed record FeatureGroup(
    string Program, string Lead, FeatureItem[] Items);
