using System.Security.Cryptography;
using System.Text.Json;

namespace Zennerix.Core.Updates;

// Durable hash-chained update history.
public sealed class UpdateAuditLab
{
    readonly string root;
    string P(string name)=>Path.Combine(root,name);
    public UpdateAuditLab(string labRoot)
    {
        root=Path.GetFullPath(labRoot);
        // The root must already exist and its last segment must start with "ZennerixTreeLab-",
        // compared case-sensitively.
        if(!Path.GetFileName(root).StartsWith("ZennerixTreeLab-",StringComparison.Ordinal)||!Directory.Exists(root))throw new InvalidDataException("Lab root required");
        // Every ancestor up to the volume root is checked, so a link anywhere on the path is
        // refused, not just at the lab folder.
        for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)Safe(d.FullName);
    }
    static void Safe(string p){if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Link rejected");}
    /// <summary>
    /// FileShare.None makes this an exclusive lock: a second opener fails while the stream is held.
    /// </summary>
    FileStream Lock(){var p=P("audit.lock");if(File.Exists(p))Safe(p);return new FileStream(p,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
    /// <summary>
    /// The Hash field is blanked before hashing, so an entry's stored hash is never part of its own
    /// input.
    /// </summary>
    static string Hash(Entry e){e=e with{Hash=""};return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(e)));}
    List<Entry> Read()
    {
        var p=P("audit.json");if(!File.Exists(p))return[];Safe(p);var list=JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(p))??throw new InvalidDataException("Audit missing");
        // Sequence must run 1, 2, 3 with no gaps, and each Previous must equal the prior Hash,
        // starting at "GENESIS". One edited entry makes every later read throw.
        var prev="GENESIS";var seq=0;foreach(var e in list)if(e.Sequence!=++seq||e.Previous!=prev||e.Hash!=Hash(e))throw new InvalidDataException("Audit chain mismatch");else prev=e.Hash;
        return list;
    }
    public IReadOnlyList<Entry> Verify(){using(CommonUpdateGate.Enter(root))return VerifyUnderUnified();}
    internal IReadOnlyList<Entry> VerifyUnderUnified(){ using var l=Lock();return Read().AsReadOnly();}
    public Entry Append(string operation,string before,string after,string detail){using(CommonUpdateGate.Enter(root))return AppendUnderUnified(operation,before,after,detail);}
    internal Entry AppendUnderUnified(string operation,string before,string after,string detail)
    {
        using var l=Lock();var all=Read();var e=new Entry(all.Count+1,DateTimeOffset.UtcNow.ToString("O"),operation,before,after,detail,all.Count==0?"GENESIS":all[^1].Hash,"");e=e with{Hash=Hash(e)};
        // The whole history is written to a fresh file and flushed to disk before it replaces
        // audit.json.
        all.Add(e);var temporary=P("audit-"+Guid.NewGuid().ToString("N"));using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,all);f.Flush(true);}
        AuditReplaceLab.Move(temporary,P("audit.json"));return e;
    }
    public string Inspect(){try{using(CommonUpdateGate.Enter(root))return InspectUnderUnified();}catch(Exception){return "Blocked";}}
    /// <summary>
    /// Any failure, including a broken chain or a malformed journal, reports "Blocked". Leftover
    /// backup or staged folders without a journal mean an interrupted update.
    /// </summary>
    internal string InspectUnderUnified(){try{using var l=Lock();Read();var p=P("journal.json");if(!File.Exists(p))return Directory.Exists(P("backup"))||Directory.Exists(P("staged"))?"IncompleteBackup":"NoJournal";Safe(p);using var d=JsonDocument.Parse(File.ReadAllText(p));return d.RootElement.GetProperty("State").GetString() switch{"Prepared"or"Applied"=>"RecoveryRequired","Committed"or"Recovered"=>"TerminalNeedsVerification",_=>"Blocked"};}catch(Exception){return "Blocked";}}
    public sealed record Entry(int Sequence,string Utc,string Operation,string VersionBefore,string VersionAfter,string Detail,string Previous,string Hash);
}
