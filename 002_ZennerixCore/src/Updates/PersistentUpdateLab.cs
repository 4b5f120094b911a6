namespace Zennerix.Core.Updates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
public sealed class PersistentUpdateLab
{
 private readonly string root,pin,minimum;
 public sealed record Record(string Version,string Tree,string? PendingVersion,string? PendingTree);
 /// <summary>
 /// Holds the serialized record plus its SHA-256 hex, so a truncated or hand-edited version.json
 /// fails in Read.
 /// </summary>
 private sealed record Envelope(string Payload,string Hash);
 public PersistentUpdateLab(string root,string pin,string minimum){this.root=Path.GetFullPath(root);this.pin=pin;this.minimum=minimum;_=new TreeUpdateEngine(this.root);}
 private string P(string n)=>Path.Combine(root,n);private FileStream Lock()=>new(P("persistent.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 private static string Hash(byte[] b)=>Convert.ToHexString(SHA256.HashData(b));
 /// <summary>
 /// Every tree is hashed with the same fixed version string, so two hashes differ only by directory
 /// content.
 /// </summary>
 private string Tree(string name)=>Hash(ReleasePackageLab.CreateManifest(P(name),"0.0.0"));
 private void Save(Record r){string payload=JsonSerializer.Serialize(r);var temp=P("version-"+Guid.NewGuid().ToString("N")+".tmp");
 using(var o=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(o,new Envelope(payload,Hash(Encoding.UTF8.GetBytes(payload))));o.Flush(true);}AuditReplaceLab.Move(temp,P("version.json"));}
 private Record Read(){var e=JsonSerializer.Deserialize<Envelope>(File.ReadAllText(P("version.json")))??throw new InvalidDataException("Missing record");
 // Hash always yields uppercase hex, so an exact comparison is enough.
 if(Hash(Encoding.UTF8.GetBytes(e.Payload))!=e.Hash)throw new InvalidDataException("Checksum mismatch");
 var record=JsonSerializer.Deserialize<Record>(e.Payload)??throw new InvalidDataException("Missing state");
 ReleaseVersionLab.Initial(record.Version);
 // PendingVersion and PendingTree are set together or not at all.
 if((record.PendingVersion==null)!=(record.PendingTree==null))throw new InvalidDataException("Pending mismatch");
 // A pending release must have a higher Sequence than the installed one.
 if(record.PendingVersion!=null&&ReleaseVersionLab.Initial(record.PendingVersion).Sequence<=ReleaseVersionLab.Initial(record.Version).Sequence)throw new InvalidDataException("Invalid pending version");
 return record;}
 /// <summary>
 /// Public entry points take unified.lock first. The UnderUnified variants expect the caller to
 /// already hold it, then take persistent.lock.
 /// </summary>
 private FileStream Outer()=>new(P("unified.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 public void Initialize(string version){using var outer=Outer();InitializeUnderUnified(version);}
 internal void InitializeUnderUnified(string version){
 using var g=Lock();
 if(File.Exists(P("version.json"))||new UpdateCoordinatorLab(root).InspectUnderUnified()!="NoJournal")throw new InvalidOperationException("Already initialized or transaction exists");
 ReleaseVersionLab.Initial(version);Save(new(version,Tree("target"),null,null));
}
 private Record Sync(){
 var r=Read();var c=new UpdateCoordinatorLab(root);var startup=c.CheckStartupUnderUnified();
 if(!startup.Allowed)throw new InvalidOperationException("Startup blocked");
 string current=Tree("target");
 if(r.PendingVersion!=null){
 // Committed with the pending tree on disk promotes the pending release. Recovered or Clean with
 // the old tree drops it. Any other combination is treated as corruption.
 if(startup.State=="Committed"&&current==r.PendingTree)r=new(r.PendingVersion,current,null,null);
 else if((startup.State=="Recovered"||startup.State=="Clean")&&current==r.Tree)r=r with{PendingVersion=null,PendingTree=null};
 else throw new InvalidDataException("Pending state mismatch");Save(r);
}else if(current!=r.Tree)throw new InvalidDataException("Installed tree mismatch");
 return r;}
 public Record Startup(){using var outer=Outer();return StartupUnderUnified();}
 internal Record StartupUnderUnified(){using var g=Lock();return Sync();}
 public Record Apply(byte[] manifest,byte[] signature,byte[] key,Func<bool> health,Action<ReleaseApprovalLab.Decision> audit,Action? afterCommit=null){using var outer=Outer();return ApplyUnderUnified(manifest,signature,key,health,audit,afterCommit);}
 internal Record ApplyUnderUnified(byte[] manifest,byte[] signature,byte[] key,Func<bool> health,Action<ReleaseApprovalLab.Decision> audit,Action? afterCommit=null){
 // The inputs are copied once, so later changes to the caller's arrays cannot alter the bytes that
 // are checked and applied.
 using var g=Lock();var current=Sync();var m=manifest.ToArray();var s=signature.ToArray();var k=key.ToArray();
 var currentState=ReleaseVersionLab.Initial(current.Version);
 var d=ReleaseVersionLab.Evaluate(new ReleaseApprovalLab(pin),P("candidate"),m,s,k,currentState,minimum,audit);
 if(!d.Approved)throw new InvalidOperationException(d.Reason);
 string version=d.Candidate.Version;
 string candidateTree=Tree("candidate");
 if(!ReleasePackageLab.Verify(P("candidate"),m,s,k,version))throw new InvalidOperationException("Candidate mismatch");
 // Pending is recorded before the tree changes, so a crash mid-update leaves a record that Sync
 // can resolve on the next startup.
 Save(current with{PendingVersion=version,PendingTree=candidateTree});
 var secure=new SecureUpdateLab(root,pin,currentState,minimum);
 secure.ApplyUnderUnified(m,s,k,health,_=>{});
 afterCommit?.Invoke();
 // Sync promotes the pending version once the commit is visible.
 return Sync();
}
}
