namespace Zennerix.Core.Changes;

public sealed class ChangeFile
{
    public int Version { get; set; } = 1;

    /// <summary>마지막으로 상태 변화를 확인한 시각.</summary>
    public DateTime? LastScan { get; set; }

    public List<ConfigState> Baselines { get; set; } = new();
    public List<ConfigChange> Changes { get; set; } = new();

    /// <summary>
    /// Newest by Taken, null when empty; ties keep list order.
    /// </summary>
    public ConfigState? Baseline => Baselines.OrderByDescending(b => b.Taken).FirstOrDefault();
}
