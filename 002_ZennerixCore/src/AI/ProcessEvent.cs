using System;

namespace Zennerix.Core.AI;

/// <summary>
/// Parent may be null; Image and CommandLine are non-nullable.
/// </summary>
public sealed record ProcessEvent(DateTime Utc, string Image, string? Parent, string CommandLine);
