using System.Linq;
using System.Text.Json;

namespace Zennerix.Core.Updates;
/// <summary>
/// Stages a release under the root and commits it only after the copied files still match the
/// signed manifest.
/// </summary>
public sealed class StagedUpdateLab
{
    readonly string root,pin,minimum;
    public StagedUpdateLab(string root,string pin,string minimum){this.root=Path.GetFullPath(root);this.pin=pin;this.minimum=minimum;new TreeUpdateEngine(this.root);}
    string P(string n)=>Path.Combine(root,n);
    static void Safe(string p){if ((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Reparse point");}
    public PersistentUpdateLab.Record Apply(string incoming,byte[] manifest,byte[] signature,byte[] key,Func<bool> health,Action<ReleaseApprovalLab.Decision> audit,Action? afterCopy=null,Action? afterCommit=null)
    {
        // The unified lock is held exclusively for the whole apply. ApplyUnderUnified assumes its
        // caller already holds it.
        using var unified=new FileStream(P("unified.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        return ApplyUnderUnified(incoming,manifest,signature,key,health,audit,afterCopy,afterCommit);
    }
    internal PersistentUpdateLab.Record ApplyUnderUnified(string incoming,byte[] manifest,byte[] signature,byte[] key,Func<bool> health,Action<ReleaseApprovalLab.Decision> audit,Action? afterCopy=null,Action? afterCommit=null)
    {
        // Checks every ancestor of the root, up to the volume root, for reparse points before
        // anything is read or written.
        for(DirectoryInfo? d=new DirectoryInfo(root);d!=null;d=d.Parent)Safe(d.FullName);
        using var staging=new FileStream(P("staging.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Copies of the inputs, so changes the caller makes to its arrays after approval cannot
        // alter what is verified and committed.
        var m=manifest.ToArray();var s=signature.ToArray();var k=key.ToArray();
        FileBoundaryLab.CheckTree(incoming);FileBoundaryLab.CheckTree(P("target"));
        var persistent=new PersistentUpdateLab(root,pin,minimum); var current=persistent.StartupUnderUnified();
        var approval=ReleaseVersionLab.Evaluate(new ReleaseApprovalLab(pin),incoming,m,s,k,ReleaseVersionLab.Initial(current.Version),minimum,audit);
        if(!approval.Approved)throw new InvalidOperationException(approval.Reason);
        var version=approval.Candidate!.Version; var candidate=P("candidate");
        // A leftover candidate folder or file stops the apply. It is never reused or overwritten.
        if(Directory.Exists(candidate)||File.Exists(candidate))throw new InvalidOperationException("Existing staging area");
        var files=JsonSerializer.Deserialize<ReleasePackageLab.Manifest>(m)!.Files;
        var opened=new List<FileStream>();
        Directory.CreateDirectory(candidate);
        try
        {
            foreach(var f in files)
            {
                var source=Path.Combine(incoming,f.Path); var staged=Path.Combine(candidate,f.Path);
                for(DirectoryInfo? d=new DirectoryInfo(Path.GetDirectoryName(source)!);d!=null;d=d.Parent)Safe(d.FullName);
                Safe(source); Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                // CreateNew makes a path that is listed twice, or already staged, throw instead of
                // being overwritten.
                using var read=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read); using var write=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                read.CopyTo(write);write.Flush(true);
            }
            // Runs before the re-checks below, so any change the hook makes to target or candidate
            // is still caught.
            afterCopy?.Invoke();
            FileBoundaryLab.CheckTree(P("target"));FileBoundaryLab.CheckTree(candidate);
            // Staged files stay open with FileShare.Read until commit returns. Nobody else can
            // open them for writing or delete them between Verify and commit.
            foreach(var f in files) {var path=Path.Combine(candidate,f.Path); Safe(path);opened.Add(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read));}
            // The signature is verified against the staged copies, not the incoming folder.
            if(!ReleasePackageLab.Verify(candidate,m,s,k,version))throw new InvalidOperationException("Staged package mismatch");
            return persistent.ApplyUnderUnified(m,s,k,health,audit,afterCommit);
        }
        finally{foreach(var stream in opened)stream.Dispose();}
    }
}
