using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zennerix.Core.Updates;

/// <summary>
/// Runs tree operations under unified.lock and appends each phase to unified.jsonl. Every line
/// carries the previous line's hash.
/// </summary>
public sealed class UnifiedUpdateLab
{
    readonly string root;
    readonly string pin;
    readonly string minimum;

    public UnifiedUpdateLab(string root,string pin,string minimum)
    {
        this.root=Path.GetFullPath(root);
        this.pin=pin;
        this.minimum=minimum;
        // Built only for its constructor checks on the root name and reparse points.
        _=new TreeUpdateEngine(this.root);
    }

    string P(string name)=>Path.Combine(root,name);

    FileStream Lock()=>new(P("unified.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);

    /// <summary>
    /// Hashes the entry with Hash blanked, so the stored hash does not cover itself.
    /// </summary>
    static string Hash(Entry entry)
        =>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry with {Hash=""}))));

    List<Entry> Read()
    {
        var entries=new List<Entry>();
        if(!File.Exists(P("unified.jsonl"))) return entries;
        foreach(var line in File.ReadLines(P("unified.jsonl")))
        {
            var entry=JsonSerializer.Deserialize<Entry>(line) ?? throw new InvalidDataException("Audit record missing");
            // The first line must have an empty Previous, and each later line must point at the
            // hash before it. An edited, removed or reordered line fails here.
            if(entry.Previous!=(entries.LastOrDefault()?.Hash ?? "") || entry.Hash!=Hash(entry))
                throw new InvalidDataException("Audit chain invalid");
            entries.Add(entry);
        }
        return entries;
    }

    void Append(string id,string operation,string phase)
    {
        // Rereads and validates the whole log on every append, so a broken chain blocks all
        // further logging.
        var entries=Read();
        var entry=new Entry(id,operation,phase,DateTimeOffset.UtcNow.ToString("O"),entries.LastOrDefault()?.Hash ?? "","");
        entry=entry with {Hash=Hash(entry)};
        using var stream=new FileStream(P("unified.jsonl"),FileMode.Append,FileAccess.Write,FileShare.Read);
        var bytes=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry)+"\n");
        stream.Write(bytes);
        stream.Flush(true);
    }

    T Run<T>(string operation,Func<string,T> action,Action? beforeDone=null)
    {
        using(Lock())
        {
            var id=Guid.NewGuid().ToString("N");
            // Start is written before the action runs. A crash before Done or Failed leaves an
            // open Start, which RecoverInterrupted looks for.
            Append(id,operation,"Start");
            T result;
            try
            {
                result=action(id);
            }
            catch
            {
                Append(id,operation,"Failed");
                throw;
            }
            // Runs after the action succeeded but before Done is logged.
            beforeDone?.Invoke();
            Append(id,operation,"Done");
            return result;
        }
    }

    public void Initialize(string version)
    {
        Run("Initialize",_=>
        {
            new PersistentUpdateLab(root,pin,minimum).InitializeUnderUnified(version);
            return true;
        });
    }

    public PersistentUpdateLab.Record Startup()
        =>Run("Startup",_=>new PersistentUpdateLab(root,pin,minimum).StartupUnderUnified());

    public PersistentUpdateLab.Record Apply(string incoming,byte[] manifest,byte[] signature,byte[] key,Func<bool> health,
        Action? afterCopy=null,Action? afterCommit=null,Action? beforeDone=null)
        =>Run("Apply",id=>new StagedUpdateLab(root,pin,minimum).ApplyUnderUnified(incoming,manifest,signature,key,health,
            (ReleaseApprovalLab.Decision decision)=>Append(id,"Apply",decision.Approved?"Approved":"Denied"),
            afterCopy,afterCommit),beforeDone);

    public PersistentUpdateLab.Record RecoverInterrupted(Action? beforeReconcile=null)
    {
        using(Lock())
        {
            var entries=Read();
            var record=new PersistentUpdateLab(root,pin,minimum).StartupUnderUnified();
            foreach(var group in entries.GroupBy(entry=>entry.Id))
            {
                var first=group.First();
                // GroupBy keeps file order, so First is the earliest line for that id.
                if(first.Operation!="Apply" || first.Phase!="Start") continue;
                // Each open Apply is closed once. On the next run its Reconciled line makes it
                // count as finished.
                if(group.Any(entry=>entry.Phase is "Done" or "Failed" or "Reconciled")) continue;
                beforeReconcile?.Invoke();
                Append(first.Id,"Apply","Reconciled");
            }
            return record;
        }
    }

    public IReadOnlyList<Entry> History()
    {
        using(Lock()) return Read().AsReadOnly();
    }

    public sealed record Entry(string Id,string Operation,string Phase,string Time,string Previous,string Hash);
}
