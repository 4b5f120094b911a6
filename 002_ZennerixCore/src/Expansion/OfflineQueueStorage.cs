using System.IO; using System.Security.Cryptography; using System.Text;
namespace Zennerix.Core.Expansion;
public static class ObservationIdentity {
 // Length-prefixed fields prevent ambiguous colon-delimited identifier collisions.
 public static string Create(string deviceId,string day,string key)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{deviceId.Length}:{deviceId}{day.Length}:{day}{key.Length}:{key}")));
}
public static class OfflineQueueStore {
 /// <summary>
 /// A missing file yields an empty queue.
 /// </summary>
 public static OfflineObservationQueue Load(string path,int capacity=1000){ ArgumentException.ThrowIfNullOrWhiteSpace(path); return File.Exists(path)?OfflineObservationQueue.Deserialize(File.ReadAllText(path),capacity):new OfflineObservationQueue(capacity); }
 /// <summary>
 /// Writes and flushes a uniquely named temp file beside the target, then swaps it in, so a failed
 /// write leaves the existing file in place; the finally removes any leftover temp file.
 /// </summary>
 public static void Save(string path,OfflineObservationQueue queue){ ArgumentException.ThrowIfNullOrWhiteSpace(path); ArgumentNullException.ThrowIfNull(queue); string full=Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)??throw new IOException("Queue path has no directory")); string tmp=full+"."+Guid.NewGuid().ToString("N")+".tmp"; try{ using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ using(var sw=new StreamWriter(fs)){ sw.Write(queue.Serialize()); sw.Flush(); fs.Flush(true); } } if(File.Exists(full)) File.Replace(tmp,full,null); else File.Move(tmp,full);} finally{ if(File.Exists(tmp)) File.Delete(tmp);} }
}
