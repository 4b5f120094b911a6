using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zennerix.Core.Updates;

/// <summary>
/// Startup gate that compares the installed tree, the audit log and the journal with a checkpoint
/// stored outside the update root.
/// </summary>
public static class StartupCheckpointGateLab
{
    public sealed record Checkpoint(string Version,string TreeHash,string AuditHash);
    public sealed record Decision(bool Allowed,string Reason);
    public sealed record TrustedAnchor(string CheckpointHash,string JournalHash,string Version,long Generation);
    static string Hash(byte[] data)=>Convert.ToHexString(SHA256.HashData(data));
    static string HashFile(string path){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(s));}
    static void ValidateRoot(string root)
    {
        root=Path.GetFullPath(root);if(!Path.GetFileName(root).StartsWith("ZennerixTreeLab-",StringComparison.Ordinal))throw new IOException("Lab root required");
        if(!Directory.Exists(root))throw new IOException("Lab root missing");FileBoundaryLab.CheckAncestors(root);
    }
    static void ValidateExternal(string root,string path)
    {
        var r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);var p=Path.GetFullPath(path);
        // A separator is appended before the prefix test. With root C:\x\Lab, C:\x\Lab\cp is
        // rejected but C:\x\LabB\cp is allowed.
        if(p.Equals(r,StringComparison.OrdinalIgnoreCase)||p.StartsWith(r+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Checkpoint must be outside update root");
        FileBoundaryLab.CheckAncestors(Path.GetDirectoryName(p)!);
        // A missing checkpoint passes here because Capture creates it. An existing one must not be
        // a reparse point.
        if(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Checkpoint reparse point");
    }
    static string TreeHash(string root)
    {
        var target=Path.Combine(root,"target");FileBoundaryLab.CheckTree(target);
        // Paths are normalised to '/' and sorted ordinally, so the hash does not depend on
        // enumeration order or separator style.
        return Hash(JsonSerializer.SerializeToUtf8Bytes(Directory.GetFiles(target,"*",SearchOption.AllDirectories).Select(file=>new {Path=Path.GetRelativePath(target,file).Replace('\\','/'),Hash=HashFile(file)}).OrderBy(x=>x.Path,StringComparer.Ordinal).ToArray()));
    }
    static string AuditHash(string root)=>Hash(JsonSerializer.SerializeToUtf8Bytes(new UpdateAuditLab(root).VerifyUnderUnified()));
    static string State(string root)=>new UpdateAuditLab(root).InspectUnderUnified();
    static void CheckState(string root)
    {
        // Only these two states count as at rest. Anything else blocks both capture and check.
        var state=State(root);if(state!="NoJournal"&&state!="TerminalNeedsVerification")throw new IOException("Unsafe update state: "+state);
        if(state=="TerminalNeedsVerification")new TreeUpdateEngine(root).VerifyTerminalUnderUnified();
    }
    public static string Capture(string root,string checkpointPath,string approvedVersion)
    {
        ValidateRoot(root);ValidateExternal(root,checkpointPath);using var gate=CommonUpdateGate.Enter(root);CheckState(root);
        if(string.IsNullOrWhiteSpace(approvedVersion))throw new IOException("Version missing");
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new Checkpoint(approvedVersion,TreeHash(root),AuditHash(root)));
        // CreateNew means a checkpoint is never overwritten. Capturing to an existing path throws.
        using(var s=new FileStream(checkpointPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes);s.Flush(true);}
        // Hash of the exact bytes written. Check needs it as trustedHash and must get it from
        // outside the root.
        return Hash(bytes);
    }
    public static Decision Check(string root,string checkpointPath,string trustedHash,string expectedVersion)
    {
        try
        {
            ValidateRoot(root);ValidateExternal(root,checkpointPath);using var gate=CommonUpdateGate.Enter(root);
            if(!File.Exists(checkpointPath))return new(false,"CheckpointMissing");
            var bytes=File.ReadAllBytes(checkpointPath);
            // The hash is compared before deserializing, so bytes that don't match are never
            // parsed.
            if(!string.Equals(Hash(bytes),trustedHash,StringComparison.OrdinalIgnoreCase))return new(false,"CheckpointMismatch");
            var checkpoint=JsonSerializer.Deserialize<Checkpoint>(bytes);if(checkpoint==null)return new(false,"InvalidCheckpoint");
            if(!string.Equals(checkpoint.Version,expectedVersion,StringComparison.Ordinal))return new(false,"VersionMismatch");
            var state=State(root);if(state!="NoJournal"&&state!="TerminalNeedsVerification")return new(false,"UnsafeUpdateState");
            if(checkpoint.TreeHash!=TreeHash(root))return new(false,"TreeMismatch");
            if(checkpoint.AuditHash!=AuditHash(root))return new(false,"AuditMismatch");
            if(state=="TerminalNeedsVerification")new TreeUpdateEngine(root).VerifyTerminalUnderUnified();
            // Tree and audit are hashed again after terminal verification, so any difference it
            // leaves still blocks startup.
            if(checkpoint.TreeHash!=TreeHash(root)||checkpoint.AuditHash!=AuditHash(root))return new(false,"PostCheckMismatch");
            return new(true,"Verified");
        }
        catch(Exception){return new(false,"VerificationError");}
    }
    static string JournalHash(string root)
    {
        // The sentinel lets an anchor record that no journal existed.
        var path=Path.Combine(root,"journal.json");if(!File.Exists(path))return "NO_JOURNAL";
        FileBoundaryLab.CheckFile(path);return HashFile(path);
    }
    public static TrustedAnchor CaptureTrusted(string root,string checkpointPath,string approvedVersion,long generation)
    {
        if(generation<=0)throw new ArgumentOutOfRangeException(nameof(generation));
        ValidateRoot(root);ValidateExternal(root,checkpointPath);using var gate=CommonUpdateGate.Enter(root);
        CheckState(root);if(string.IsNullOrWhiteSpace(approvedVersion))throw new IOException("Version missing");
        var journal=JournalHash(root);
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new Checkpoint(approvedVersion,TreeHash(root),AuditHash(root)));
        // The journal is hashed before and after the tree and audit hashes. A change means an
        // update ran during capture.
        if(journal!=JournalHash(root))throw new InvalidDataException("Journal changed during capture");
        using(var s=new FileStream(checkpointPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes);s.Flush(true);}
        return new(Hash(bytes),journal,approvedVersion,generation);
    }
    public static Decision CheckTrusted(string root,string checkpointPath,TrustedAnchor anchor,string expectedVersion,long minimumGeneration)
    {
        try
        {
            ValidateRoot(root);ValidateExternal(root,checkpointPath);using var gate=CommonUpdateGate.Enter(root);
            // Anchors older than minimumGeneration are refused, and so is a non-positive minimum.
            if(minimumGeneration<=0||anchor.Generation<minimumGeneration)return new(false,"AnchorReplay");
            if(anchor.Version!=expectedVersion)return new(false,"VersionMismatch");
            if(!File.Exists(checkpointPath))return new(false,"CheckpointMissing");
            FileBoundaryLab.CheckFile(checkpointPath);var checkpointBytes=File.ReadAllBytes(checkpointPath);
            if(!string.Equals(Hash(checkpointBytes),anchor.CheckpointHash,StringComparison.OrdinalIgnoreCase))return new(false,"CheckpointMismatch");
            var checkpoint=JsonSerializer.Deserialize<Checkpoint>(checkpointBytes);
            if(checkpoint==null||checkpoint.Version!=expectedVersion)return new(false,"VersionMismatch");
            if(JournalHash(root)!=anchor.JournalHash)return new(false,"JournalMismatch");
            var state=State(root);if(state!="NoJournal"&&state!="TerminalNeedsVerification")return new(false,"UnsafeUpdateState");
            if(TreeHash(root)!=checkpoint.TreeHash)return new(false,"TreeMismatch");
            if(AuditHash(root)!=checkpoint.AuditHash)return new(false,"AuditMismatch");
            if(state=="TerminalNeedsVerification")new TreeUpdateEngine(root).VerifyTerminalUnderUnified();
            // Also re-hashes the checkpoint file, catching a replacement made during the check.
            if(JournalHash(root)!=anchor.JournalHash||TreeHash(root)!=checkpoint.TreeHash||AuditHash(root)!=checkpoint.AuditHash||HashFile(checkpointPath)!=Hash(checkpointBytes))return new(false,"PostCheckMismatch");
            return new(true,"Verified");
        }
        catch{return new(false,"VerificationError");}
    }
}
