using Zennerix.Core.Monitoring;
using System.IO; using System.Text.Json;
namespace Zennerix.Core.Expansion;

public static class DailyMetricQueueStaging
{
    public static int Stage(string queuePath, string deviceId, IEnumerable<DailyMetric> metrics, DateTimeOffset createdAt, int capacity=1000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queuePath); ArgumentException.ThrowIfNullOrWhiteSpace(deviceId); ArgumentNullException.ThrowIfNull(metrics);
        var q = OfflineQueueStore.Load(queuePath, capacity);
        int before=q.Pending.Count;
        foreach (var m in metrics)
        {
            // Any bad metric throws before Save, so the file is unchanged even after earlier
            // in-memory enqueues.
            if (m is null || !DateOnly.TryParseExact(m.Day, "yyyy-MM-dd", out _) || string.IsNullOrWhiteSpace(m.Key) || m.Key.Length>80 || !double.IsFinite(m.Value))
                throw new InvalidDataException("Invalid daily metric; queue unchanged");
            string id=ObservationIdentity.Create(deviceId,m.Day,m.Key);
            string payload=JsonSerializer.Serialize(new OfflineMetricEnvelope(id,m.Day,m.Key,m.Value));
            // Restaging the same day and key with the same value succeeds without adding an entry;
            // a different value is a conflict.
            if (!q.TryEnqueue(new QueuedObservation(id,createdAt,"metric",payload)))
                throw new InvalidDataException("Queue full or conflicting metric; queue unchanged");
        }
        // Skips the write when every metric was already queued.
        if (q.Pending.Count != before) OfflineQueueStore.Save(queuePath,q);
        return q.Pending.Count-before;
    }
}
