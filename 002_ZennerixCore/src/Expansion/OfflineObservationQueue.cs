using System.IO; using System.Linq; using System.Text.Json;
namespace Zennerix.Core.Expansion;
public sealed record QueuedObservation(string Id, DateTimeOffset CreatedAt, string Type, string Payload);
public sealed class OfflineObservationQueue {
 readonly List<QueuedObservation> _items=new();
 public OfflineObservationQueue(int capacity=1000){ if(capacity<1||capacity>100000) throw new ArgumentOutOfRangeException(nameof(capacity)); Capacity=capacity; }
 public int Capacity { get; }
 public IReadOnlyList<QueuedObservation> Pending=>_items.AsReadOnly();
 /// <summary>
 /// An identical resubmission returns true without adding, even at capacity; the same Id with
 /// another Type or Payload returns false.
 /// </summary>
 public bool TryEnqueue(QueuedObservation item){ ArgumentNullException.ThrowIfNull(item); if(string.IsNullOrWhiteSpace(item.Id)||item.Id.Length>128||string.IsNullOrWhiteSpace(item.Type)||item.Type.Length>128||item.Payload is null||item.Payload.Length>65536) return false; var same=_items.FirstOrDefault(x=>x.Id==item.Id); if(same is not null) return same.Type==item.Type && same.Payload==item.Payload; if(_items.Count>=Capacity) return false; _items.Add(item); return true; }
 /// <summary>
 /// Unknown ids are ignored.
 /// </summary>
 public void Acknowledge(string id)=>_items.RemoveAll(x=>x.Id==id);
 /// <summary>
 /// Returns entries in insertion order as a copy.
 /// </summary>
 public IReadOnlyList<QueuedObservation> Batch(int max=100){ if(max<1||max>1000) throw new ArgumentOutOfRangeException(nameof(max)); return _items.Take(max).ToArray(); }
 public string Serialize()=>JsonSerializer.Serialize(_items);
 /// <summary>
 /// Exact duplicate entries collapse into one, while conflicting duplicates, null entries or more
 /// entries than capacity throw.
 /// </summary>
 public static OfflineObservationQueue Deserialize(string json,int capacity=1000){ ArgumentNullException.ThrowIfNull(json); var items=JsonSerializer.Deserialize<List<QueuedObservation>>(json)??throw new InvalidDataException("Offline queue must contain a JSON array"); var q=new OfflineObservationQueue(capacity); var seen=new Dictionary<string,QueuedObservation>(StringComparer.Ordinal); foreach(var item in items){ if(item is null||string.IsNullOrWhiteSpace(item.Id)) throw new InvalidDataException("Invalid offline queue observation"); if(seen.TryGetValue(item.Id,out var existing)){ if(existing.Type!=item.Type||existing.Payload!=item.Payload) throw new InvalidDataException("Conflicting offline queue observation ID"); } seen[item.Id]=item; if(!q.TryEnqueue(item)) throw new InvalidDataException("Invalid or oversized offline queue"); } return q; }
}
