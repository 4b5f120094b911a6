using System.Text.Json;

namespace Zennerix.Core.Licensing;

/// <summary>결함 종류별 통계.</summary>
public sealed record TypeStat(string TypeId, string Title, int Incidents, int Occurrences,
                              int Recurrences, int Open);
