using System.IO.Compression;

namespace Zennerix.Core.Updates;

// Local coordinator that keeps audit, journal and tree engines synchronized.
public sealed class UpdateCoordinatorLab
{
    readonly string root;readonly UpdateAuditLab audit;readonly TreeUpdateEngine engine;
    public UpdateCoordinatorLab(string labRoot){root=Path.GetFullPath(labRoot);audit=new UpdateAuditLab(root);engine=new TreeUpdateEngine(root);}    FileStream Lock(){var p=Path.Combine(root,"coordinator.lock");if(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Link rejected");return new FileStream(p,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
    /// <summary>
    /// Lock order is the common gate, then coordinator.lock, then audit.lock inside the audit
    /// calls.
    /// </summary>
    public string Inspect(){using(CommonUpdateGate.Enter(root))return InspectUnderUnified();}    internal string InspectUnderUnified(){using var l=Lock();return audit.InspectUnderUnified();}
    /// <summary>
    /// The Failed entry is written before the engine exception is rethrown, so every Start is
    /// followed by Failed or Done.
    /// </summary>
    void Run(string op,Action action){audit.AppendUnderUnified(op+"Start","", "", "Started");try{action();}catch{audit.AppendUnderUnified(op+"Failed","", "", "EngineFailure");throw;}audit.AppendUnderUnified(op+"Done","", "", "Completed");}
    public void Begin(){using(CommonUpdateGate.Enter(root))BeginUnderUnified();}    internal void BeginUnderUnified(){using var l=Lock();if(audit.InspectUnderUnified()!="NoJournal")throw new InvalidOperationException("Update blocked");Run("Begin",()=>engine.BeginUnderUnified(null,null));}
    /// <summary>
    /// Commit is allowed only while the journal is Prepared or Applied.
    /// </summary>
    public void Commit(){using(CommonUpdateGate.Enter(root))CommitUnderUnified();}    internal void CommitUnderUnified(){using var l=Lock();if(audit.InspectUnderUnified()!="RecoveryRequired")throw new InvalidOperationException("Commit blocked");Run("Commit",engine.CommitUnderUnified);}    public string Recover(){using(CommonUpdateGate.Enter(root))return RecoverUnderUnified();}
    internal string RecoverUnderUnified(){string result;string state;using(Lock()){state=audit.InspectUnderUnified();if(state is not("RecoveryRequired"or"TerminalNeedsVerification"))throw new InvalidOperationException("Recovery blocked");result="";Run("Recover",()=>result=engine.RecoverUnderUnified(null));state=result;}return state;}    public StartupSafetyLab.Decision CheckStartup(){using(CommonUpdateGate.Enter(root))return CheckStartupUnderUnified();}
    /// <summary>
    /// A terminal state goes to recovery only when the engine reports "RepairNeeded". "Blocked" and
    /// "IncompleteBackup" are refused without touching the tree.
    /// </summary>
    internal StartupSafetyLab.Decision CheckStartupUnderUnified(){string result;using(Lock()){var s=audit.InspectUnderUnified();if(s=="NoJournal")return Directory.Exists(Path.Combine(root,"target"))?new(true,"Clean"):new(false,"MissingTarget");if(s=="TerminalNeedsVerification"){var q=engine.InspectTerminalUnderUnified();if(q!="RepairNeeded")return new(true,q);}else if(s!="RecoveryRequired")return new(false,s);result="";Run("StartupRecover",()=>result=engine.RecoverUnderUnified(null));return new(true,result);}}
    public string Finalize(){using(CommonUpdateGate.Enter(root))return FinalizeUnderUnified();}    internal string FinalizeUnderUnified(){using var l=Lock();if(audit.InspectUnderUnified()!="TerminalNeedsVerification")throw new InvalidOperationException("Finalize blocked");string r="";Run("Finalize",()=>r=engine.FinalizeUnderUnified());return r;}
    /// <summary>
    /// Abandon is allowed only when backup or staged folders remain without a journal.
    /// </summary>
    public void AbandonIncomplete(){using(CommonUpdateGate.Enter(root)){using var l=Lock();if(audit.InspectUnderUnified()!="IncompleteBackup")throw new InvalidOperationException("Abandon blocked");Run("Abandon",engine.AbandonIncompleteUnderUnified);}}
    public string Export(){using(CommonUpdateGate.Enter(root))return ExportUnderUnified();}
    /// <summary>
    /// A broken chain makes Verify throw before the archive file is created. Operations outside
    /// Begin, Commit and Recover are exported as "Other", and ReleaseApproval is always "BLOCKED".
    /// </summary>
    internal string ExportUnderUnified(){using var l=Lock();var s=audit.InspectUnderUnified();var events=audit.VerifyUnderUnified();var p=Path.Combine(root,"diagnostic-"+Guid.NewGuid().ToString("N")+".zip");using var f=new FileStream(p,FileMode.CreateNew);using var z=new ZipArchive(f,ZipArchiveMode.Create);using var e=z.CreateEntry("summary.json").Open();System.Text.Json.JsonSerializer.Serialize(e,new{State=s,ReleaseApproval="BLOCKED",Count=events.Count,Events=events.Select(x=>new{x.Sequence,x.Utc,Operation=x.Operation switch{"BeginStart"or"BeginDone"or"BeginFailed"or"CommitStart"or"CommitDone"or"CommitFailed"or"RecoverStart"or"RecoverDone"or"RecoverFailed"=>x.Operation,_=>"Other"}})});return p;}
}
