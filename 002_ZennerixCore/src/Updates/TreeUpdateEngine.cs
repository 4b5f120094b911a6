using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zennerix.Core.Updates;

/// <summary>
/// Applies a tree update under a root whose folder name starts with "ZennerixTreeLab-". The journal
/// moves from Prepared to Applied, then to Committed or Recovered. Each journal maps a relative
/// path to an uppercase hex SHA-256 hash, or to "DIR" for an empty folder.
/// </summary>
public sealed class TreeUpdateEngine
{
    readonly string root;
    internal const string EmptyDir="DIR";

    string P(string name)=>Path.Combine(root,name);

    public TreeUpdateEngine(string labRoot)
    {
        root=Path.GetFullPath(labRoot);
        if(!Path.GetFileName(root).StartsWith("ZennerixTreeLab-",StringComparison.Ordinal) || !Directory.Exists(root))
            throw new InvalidDataException("Dedicated lab required");
        // Walks every ancestor up to the volume root, so a reparse point anywhere above the lab is
        // rejected, not just the lab folder itself.
        for(var directory=new DirectoryInfo(root);directory!=null;directory=directory.Parent)
            Safe(directory.FullName);
    }

    static void Safe(string path)
    {
        if((File.GetAttributes(path) & FileAttributes.ReparsePoint)!=0)
            throw new InvalidDataException("Reparse point: "+path);
    }

    /// <summary>
    /// FileShare.None makes a second opener on the same root fail until this stream is disposed.
    /// </summary>
    FileStream Lock()=>new(P("lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);

    static bool IsDirKey(string key)=>key.EndsWith(Path.DirectorySeparatorChar);

    static Dictionary<string,string> Scan(string dir)
    {
        Safe(dir);
        // Keys compare case-insensitively, so two entries that differ only in case make Add throw
        // instead of one hash hiding the other.
        var map=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        void Walk(string current)
        {
            var any=false;
            foreach(var entry in Directory.EnumerateFileSystemEntries(current))
            {
                any=true;
                Safe(entry);
                if(Directory.Exists(entry)) Walk(entry);
                else
                {
                    using var stream=File.OpenRead(entry);
                    map.Add(Path.GetRelativePath(dir,entry),Convert.ToHexString(SHA256.HashData(stream)));
                }
            }
            // Only empty subfolders get a key, such as "a/b/" mapped to "DIR", so they survive a
            // compare. The scanned root never does, and an empty tree scans to an empty map.
            if(!any && !string.Equals(Path.GetFullPath(current),Path.GetFullPath(dir),StringComparison.OrdinalIgnoreCase))
                map.Add(Path.GetRelativePath(dir,current)+Path.DirectorySeparatorChar,EmptyDir);
        }
        Walk(dir);
        return map;
    }

    static void Check(string dir,Dictionary<string,string> expected)
    {
        var actual=Scan(dir);
        // With equal counts and every expected key matched, the tree can hold no extra entries.
        if(actual.Count!=expected.Count || expected.Any(pair=>!actual.TryGetValue(pair.Key,out var value) || value!=pair.Value))
            throw new InvalidDataException("Tree mismatch: "+dir);
    }

    static void Copy(string from,string to,Action? afterFile=null)
    {
        var expected=Scan(from);
        Directory.CreateDirectory(to);
        Safe(to);
        foreach(var key in expected.Keys)
        {
            if(IsDirKey(key))
            {
                Directory.CreateDirectory(Path.Combine(to,key));
                continue;
            }
            var destination=Path.Combine(to,key);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var source=File.OpenRead(Path.Combine(from,key));
            // CreateNew throws if a file already exists at that path, so copying into a leftover
            // folder fails rather than merging.
            using var target=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            source.CopyTo(target);
            target.Flush(true);
            afterFile?.Invoke();
        }
        Check(to,expected);
    }

    void Save(Journal journal)
    {
        var temporary=P("journal-"+Guid.NewGuid().ToString("N"));
        using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        {
            JsonSerializer.Serialize(stream,journal);
            stream.Flush(true);
        }
        // The temporary file is flushed and then renamed over journal.json, so a reader sees
        // either the whole old journal or the whole new one.
        File.Move(temporary,P("journal.json"),true);
    }

    Journal Read()
    {
        Safe(P("journal.json"));
        return JsonSerializer.Deserialize<Journal>(File.ReadAllText(P("journal.json")))
            ?? throw new InvalidDataException("Journal missing");
    }

    string JournalFingerprint()
    {
        var path=P("journal.json");
        FileBoundaryLab.CheckFile(path);
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    void CheckJournalFingerprint(string expected)
    {
        if(JournalFingerprint()!=expected) throw new InvalidDataException("Journal changed during recovery");
    }

    void Restore(string source,Dictionary<string,string> expected,Action? afterFile=null)
    {
        // The fingerprint is rechecked before and after each move, so a journal rewritten while
        // this runs aborts the restore.
        var fingerprint=JournalFingerprint();
        var target=P("target");
        var stage=P("recovery-stage-"+Guid.NewGuid().ToString("N"));
        var preserved=P("recovery-preserved-"+Guid.NewGuid().ToString("N"));
        FileBoundaryLab.CheckTree(source);
        Check(source,expected);
        var targetExisted=Directory.Exists(target);
        Dictionary<string,string>? targetTree=null;
        if(targetExisted)
        {
            FileBoundaryLab.CheckTree(target);
            targetTree=Scan(target);
        }
        var targetPreserved=false;
        var stageMoved=false;
        try
        {
            // Copies rather than moves the backup, which keeps the backup intact for a later
            // recovery attempt.
            Copy(source,stage,afterFile);
            FileBoundaryLab.CheckTree(source);
            FileBoundaryLab.CheckTree(stage);
            Check(source,expected);
            Check(stage,expected);
            CheckJournalFingerprint(fingerprint);
            if(targetExisted)
            {
                FileBoundaryLab.CheckTree(target);
                Check(target,targetTree!);
                // The current target is moved aside, not deleted, so the catch below can put it
                // back.
                Directory.Move(target,preserved);
                targetPreserved=true;
            }
            else if(Directory.Exists(target) || File.Exists(target))
                throw new InvalidDataException("Unexpected target during recovery");
            Check(stage,expected);
            Check(source,expected);
            CheckJournalFingerprint(fingerprint);
            Directory.Move(stage,target);
            stageMoved=true;
            FileBoundaryLab.CheckTree(target);
            Check(target,expected);
            Check(source,expected);
            CheckJournalFingerprint(fingerprint);
        }
        catch
        {
            // Pushes the new target aside first, so the preserved tree only returns to an empty
            // slot.
            if(stageMoved && Directory.Exists(target))
                Directory.Move(target,P("recovery-rejected-"+Guid.NewGuid().ToString("N")));
            if(targetPreserved && !Directory.Exists(target) && !File.Exists(target))
                Directory.Move(preserved,target);
            throw;
        }
    }

    public void Begin(Action? afterDelete=null,Action? duringBackup=null)
    {
        using(CommonUpdateGate.Enter(root)) BeginUnderUnified(afterDelete,duringBackup);
    }

    internal void BeginUnderUnified(Action? afterDelete=null,Action? duringBackup=null)
    {
        using(Lock())
        {
            // A backup without a journal means Begin stopped before Prepared was saved.
            // AbandonIncomplete handles that case.
            if(File.Exists(P("journal.json")) || Directory.Exists(P("backup")))
                throw new InvalidOperationException("Existing transaction");
            var original=Scan(P("target"));
            var candidate=Scan(P("candidate"));
            Copy(P("target"),P("backup"),duringBackup);
            Check(P("backup"),original);
            Copy(P("candidate"),P("staged"));
            Check(P("staged"),candidate);
            var journal=new Journal("Prepared",original,candidate);
            // Prepared is saved before the target is deleted, so after a crash from here on
            // Recover can rebuild the target from the backup.
            Save(journal);
            Check(P("target"),original);
            Check(P("backup"),original);
            Check(P("staged"),candidate);
            Check(P("candidate"),candidate);
            Directory.Delete(P("target"),true);
            afterDelete?.Invoke();
            Check(P("backup"),original);
            Check(P("staged"),candidate);
            // Copies rather than moves, so staged stays in place for Archive.
            Copy(P("staged"),P("target"));
            Check(P("target"),candidate);
            // Applied is written only after the new target matches the candidate hashes.
            Save(journal with {State="Applied"});
        }
    }

    public void Commit()
    {
        using(CommonUpdateGate.Enter(root)) CommitUnderUnified();
    }

    internal void CommitUnderUnified()
    {
        using(Lock())
        {
            var journal=Read();
            if(journal.State!="Applied") throw new InvalidOperationException("Not applied");
            Check(P("target"),journal.Candidate);
            Save(journal with {State="Committed"});
        }
    }

    public string Recover(Action? duringRestore=null)
    {
        using(CommonUpdateGate.Enter(root)) return RecoverUnderUnified(duringRestore);
    }

    internal string RecoverUnderUnified(Action? duringRestore=null)
    {
        using(Lock())
        {
            var journal=Read();
            // Committed is final: recovery only verifies the target and never rolls it back.
            if(journal.State=="Committed")
            {
                Check(P("target"),journal.Candidate);
                return journal.State;
            }
            if(journal.State is not ("Prepared" or "Applied" or "Recovered"))
                throw new InvalidDataException("Unknown state");
            // A repeated call after a finished recovery does not restore again. A target that no
            // longer matches falls through to a fresh restore.
            if(journal.State=="Recovered" && TreeMatches(P("target"),journal.Original))
            {
                Check(P("backup"),journal.Original);
                return "Recovered";
            }
            Check(P("backup"),journal.Original);
            Restore(P("backup"),journal.Original,duringRestore);
            Check(P("target"),journal.Original);
            // Recovered is saved only after the restored target is verified.
            Save(journal with {State="Recovered"});
            return "Recovered";
        }
    }

    static bool TreeMatches(string dir,Dictionary<string,string> expected)
    {
        if(!Directory.Exists(dir)) return false;
        try
        {
            Check(dir,expected);
            return true;
        }
        catch(InvalidDataException)
        {
            return false;
        }
    }

    internal string InspectTerminalUnderUnified()
    {
        using(Lock())
        {
            var journal=Read();
            if(journal.State=="Committed")
            {
                Check(P("target"),journal.Candidate);
                return "Committed";
            }
            if(journal.State=="Recovered")
            {
                Check(P("backup"),journal.Original);
                // RepairNeeded marks a recovered journal whose target has since drifted. Calling
                // Recover again restores it from the backup.
                return TreeMatches(P("target"),journal.Original)?"Recovered":"RepairNeeded";
            }
            throw new InvalidDataException("Non-terminal recovery state");
        }
    }

    string Archive(string label)
    {
        var history=P("history");
        Directory.CreateDirectory(history);
        Safe(history);
        // The name is the UTC time to milliseconds, then the label, then 8 GUID hex digits.
        // Archives sort by time, and two archives in the same millisecond still differ.
        var destination=Path.Combine(history,DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+"-"+label+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
        Directory.CreateDirectory(destination);
        foreach(var name in new[]{"backup","staged"})
        {
            if(!Directory.Exists(P(name))) continue;
            Safe(P(name));
            Directory.Move(P(name),Path.Combine(destination,name));
        }
        if(File.Exists(P("journal.json")))
        {
            Safe(P("journal.json"));
            // The journal is moved after backup and staged.
            File.Move(P("journal.json"),Path.Combine(destination,"journal.json"));
        }
        return destination;
    }

    public string FinalizeTerminal()
    {
        using(CommonUpdateGate.Enter(root)) return FinalizeUnderUnified();
    }

    internal string FinalizeUnderUnified()
    {
        using(Lock())
        {
            var journal=Read();
            if(journal.State=="Committed")
                Check(P("target"),journal.Candidate);
            else if(journal.State=="Recovered")
            {
                Check(P("backup"),journal.Original);
                Check(P("target"),journal.Original);
            }
            else throw new InvalidOperationException("Not terminal");
            Archive(journal.State.ToLowerInvariant());
            return journal.State;
        }
    }

    public void AbandonIncomplete()
    {
        using(CommonUpdateGate.Enter(root)) AbandonIncompleteUnderUnified();
    }

    internal void AbandonIncompleteUnderUnified()
    {
        using(Lock())
        {
            // Applies only to leftovers from a Begin that stopped before its first journal save.
            if(File.Exists(P("journal.json"))) throw new InvalidOperationException("Journal exists");
            if(!Directory.Exists(P("backup")) && !Directory.Exists(P("staged")))
                throw new InvalidOperationException("Nothing to abandon");
            if(!Directory.Exists(P("target"))) throw new InvalidDataException("Target missing");
            FileBoundaryLab.CheckTree(P("target"));
            // The result is discarded. The scan runs only so that reparse points or case-clashing
            // names throw before anything is archived.
            Scan(P("target"));
            Archive("abandoned");
        }
    }

    internal void VerifyTerminalUnderUnified()
    {
        using(Lock())
        {
            var journal=Read();
            if(journal.State=="Committed")
            {
                Check(P("target"),journal.Candidate);
                return;
            }
            if(journal.State=="Recovered")
            {
                Check(P("backup"),journal.Original);
                Check(P("target"),journal.Original);
                return;
            }
            throw new InvalidDataException("Non-terminal recovery state");
        }
    }

    sealed record Journal(string State,Dictionary<string,string> Original,Dictionary<string,string> Candidate);
}
