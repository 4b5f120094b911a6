using Zennerix.Core.Planning;

namespace Zennerix.Core.Incidents;

/// <summary>
/// El cambio que disparó un incidente: un evento de Windows o una app instalada cerca en el
/// tiempo. <c>TypeId</c> identifica de qué tipo de cambio se trata.
/// </summary>
public sealed record ChangeCause(string TypeId, string Title, DateTime At);

/// <summary>
/// Causa candidata de un grupo de episodios recurrentes, con cómo de fiable es la atribución,
/// cuántas veces se ha visto, el motivo y en qué se basa.
/// </summary>
public sealed record CauseCandidate(string TypeId, string Title, double Confidence,
    int Times, string Reason, string Basis);

/// <summary>
/// Una opción de arreglo con su nivel de riesgo, su orden en la base de conocimiento, lo que se
/// sabe de ella en esta máquina y en la flota, si ya falló aquí, su puntuación y en qué se basa.
/// </summary>
public sealed record RepairOption(FixKey Fix, string Title, Risk Risk, int KbOrder,
    FixStat Local, FixStat Fleet, bool FailedHere, double Score, string Basis);

/// <summary>
/// Previsión de un tipo de episodio: cuántos hubo, cada cuántos días caen de media, cuándo fue
/// el último (<see cref="Last"/>) y cuándo se espera el siguiente (<see cref="Next"/>).
/// </summary>
public sealed record Forecast(string TypeId, int Episodes, double MeanDays,
    DateTime Last, DateTime Next);

/// <summary>
/// Previsión de prevención de un tipo recurrente: cuántos episodios hubo, su previsión, el
/// arreglo recomendado (<see cref="Best"/>) y el consejo que se da.
/// </summary>
public sealed record Prevention(string TypeId, string Title, int Episodes90, Forecast Forecast,
    RepairOption Best, string Advice);
