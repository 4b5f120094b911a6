namespace Zennerix.Core.Updates;

using System.Security.Cryptography;

public sealed class FileUpdateEngine(string transactionDirectory)
{
 private readonly string root=Path.GetFullPath(transactionDirectory);
 private string JournalPath=>Path.Combine(root,"journal.json");
 private string Backup=>Path.Combine(root,"original.bin");
 private sealed record Journal(string Target,string OriginalHash,string CandidateHash,string State);
 public static string Hash(string path)=>Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
 /// <summary>
 /// FileShare.None makes the lock exclusive, so a second engine on the same directory fails to open
 /// it instead of running alongside. The directory is created first so the open cannot fail on a
 /// missing path.
 /// </summary>
 private FileStream Lock(){Directory.CreateDirectory(root);return new(Path.Combine(root,"transaction.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 private static void Check(string path,string expected){if(!string.Equals(Hash(path),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("SHA256 mismatch: "+path);}
 /// <summary>
 /// CreateNew refuses to overwrite an existing file. Flush(true) pushes the bytes to disk before
 /// any later move relies on them.
 /// </summary>
 private static void DurableCopy(string source,string destination){using var input=File.OpenRead(source);using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);input.CopyTo(output);output.Flush(true);}
 private void Save(Journal j){
 // The journal is written to a unique temp file and then moved over the old one, so a crash
 // part-way through writing never truncates the existing journal.
 var t=JournalPath+"."+Guid.NewGuid().ToString("N");
 using(var o=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
 System.Text.Json.JsonSerializer.Serialize(o,j);o.Flush(true);
}
 File.Move(t,JournalPath,true);
}
 private Journal Read()=>System.Text.Json.JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath))??throw new InvalidDataException("Missing journal");
 private static void Replace(string source,string target,string expected){
 // The stage file sits beside the target, so the move stays within one directory.
 var stage=target+".zennerix-"+Guid.NewGuid().ToString("N");
 DurableCopy(source,stage);Check(stage,expected);
 File.Move(stage,target,true);
 Check(target,expected);
}
 public void Begin(string target,string candidate,string expectedHash){
 using var gate=Lock();
 // One transaction per directory. A leftover journal or backup must be recovered rather than
 // overwritten.
 if(File.Exists(JournalPath)||File.Exists(Backup))throw new InvalidOperationException("Use a fresh transaction directory");
 target=Path.GetFullPath(target);candidate=Path.GetFullPath(candidate);
 if(string.Equals(target,candidate,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Same file");
 Check(candidate,expectedHash);
 var originalHash=Hash(target);
 // The backup is verified before the Prepared journal exists, so Recover never finds a journal
 // without a good backup.
 DurableCopy(target,Backup);Check(Backup,originalHash);
 var journal=new Journal(target,originalHash,expectedHash,"Prepared");
 Save(journal);Replace(candidate,target,expectedHash);
 Save(journal with{State="Applied"});
}
 public void Commit(){
 using var gate=Lock();
 var j=Read();if(j.State!="Applied")throw new InvalidOperationException("Not applied");
 Check(j.Target,j.CandidateHash);
 Save(j with{State="Committed"});
}
 public string Recover(){
 using var gate=Lock();
 var j=Read();
 // Terminal states only re-verify the target and change nothing.
 if(j.State=="Committed"){Check(j.Target,j.CandidateHash);return j.State;}
 if(j.State=="Recovered"){Check(j.Target,j.OriginalHash);return j.State;}
 if(j.State is not("Prepared" or "Applied" or "Recovering"))throw new InvalidDataException("Unknown state");
 Check(Backup,j.OriginalHash);
 // Recovering is saved before the restore, so a crash mid-restore lets Recover run the same
 // restore again.
 Save(j with{State="Recovering"});
 Replace(Backup,j.Target,j.OriginalHash);
 Save(j with{State="Recovered"});
 return "Recovered";
}
}
