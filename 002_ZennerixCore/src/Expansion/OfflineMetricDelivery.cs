using System.IO; using System.Net.Http; using System.Text.Json;
namespace Zennerix.Core.Expansion;
public sealed record OfflineMetricEnvelope(string ObservationId, string Day, string Key, double Value);
public sealed record OfflineDeliveryReport(int Acknowledged, int Remaining, OfflineUploadOutcome? StoppedOn);
public static class OfflineMetricDelivery {
 public static async Task<OfflineDeliveryReport> FlushAsync(OfflineObservationQueue queue, IOfflineMetricTransport transport, int batchSize=100, CancellationToken cancellationToken=default){
  ArgumentNullException.ThrowIfNull(queue); ArgumentNullException.ThrowIfNull(transport);
  if (batchSize<1 || batchSize>1000) throw new ArgumentOutOfRangeException(nameof(batchSize));
  int acknowledged=0;
  // Batch returns a copy, so Acknowledge cannot disturb this loop.
  foreach (var item in queue.Batch(batchSize)) { cancellationToken.ThrowIfCancellationRequested();
   OfflineMetricEnvelope? m; try { m=JsonSerializer.Deserialize<OfflineMetricEnvelope>(item.Payload); } catch(JsonException){ return new(acknowledged,queue.Pending.Count,OfflineUploadOutcome.Conflict); }
   // A malformed or mismatched entry ends the flush with Conflict and stays queued, holding back
   // every later entry.
   if (item.Type!="metric" || m is null || m.ObservationId!=item.Id || string.IsNullOrWhiteSpace(m.Day) || string.IsNullOrWhiteSpace(m.Key) || !double.IsFinite(m.Value)) return new(acknowledged,queue.Pending.Count,OfflineUploadOutcome.Conflict);
   OfflineUploadOutcome outcome;
   // Caller cancellation propagates; other timeouts and network or IO failures end the flush with
   // RetryLater.
   try { outcome=await transport.UploadAsync(m,cancellationToken).ConfigureAwait(false); }
   catch(OperationCanceledException) when (cancellationToken.IsCancellationRequested){ throw; }
   catch(Exception ex) when (ex is HttpRequestException or IOException or TimeoutException or TaskCanceledException) { return new(acknowledged,queue.Pending.Count,OfflineUploadOutcome.RetryLater); }
   // Only acknowledged items leave the queue, and only in memory, because nothing here saves it.
   if (outcome is OfflineUploadOutcome.Accepted or OfflineUploadOutcome.DuplicateAccepted) { queue.Acknowledge(item.Id); acknowledged++; continue; }
   return new(acknowledged,queue.Pending.Count,outcome);
  }
  return new(acknowledged,queue.Pending.Count,null);
 }
}
