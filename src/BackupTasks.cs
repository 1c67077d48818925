/*
 * Manages a per-user scheduled backup. It saves the plan and customer name, installs a locked-down
 * copy of the embedded worker executable, and registers one Windows scheduled task that runs that
 * worker with --backup-run and the state folder. It also runs backups with an optional Google
 * Drive upload. Saving, running and retrying first take a global named mutex, and where a plan is
 * loaded they check that its account resolves to the current user's SID. Schedule saving snapshots
 * the settings file and task XML, and puts both back on failure. The static Root folder holds
 * settings, logs and history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;

namespace FenroVik {
public static class BackupTasks {
    public const string TaskName = "FenroVik Pennylane Backup";
    /// <summary>
    /// Not readonly: RunHeadless replaces it with the folder given on the command line, and every
    /// later call in that process reads and writes there.
    /// </summary>
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroVik", "Pennylane Backup");
    /// <summary>
    /// Lets a using block release the mutex and close its handle in one Dispose; it must be
    /// disposed on the thread that acquired the mutex.
    /// </summary>
    sealed class ReleaseMutex:IDisposable {
        readonly Mutex mutex;
        public ReleaseMutex(Mutex m){mutex=m;}
        public void Dispose(){mutex.ReleaseMutex();mutex.Dispose();}
    }

    public static TaskSnapshot Read(){
        using (var store=new WindowsTaskStore()) return store.Read(TaskName);
    }
    /// <summary>
    /// The name is trimmed and must be 1 to 120 characters with no control characters. A missing
    /// settings file starts from defaults, so the name can be saved before any schedule exists.
    /// </summary>
    public static void SaveCustomerName(string name){
        name=(name??"").Trim();
        if(name.Length==0 || name.Length>120 || name.Any(char.IsControl)) throw new InvalidOperationException("Enter a customer or store name of 1 to 120 characters.");
        using(RunGate()){
        // Refuses if the state folder, the settings file, or any existing parent of either is a
        // link or junction.
        NoLinks(Root);NoLinks(BackupPlan.ConfigPath(Root));
        BackupPlan plan=File.Exists(BackupPlan.ConfigPath(Root))?BackupPlan.Load(Root):BackupPlan.Defaults();
        AccountCheck(plan);
        plan.ClientName=name;
        plan.Save(Root);
        }
    }
    /// <summary>
    /// Resolves the plan's account to a SID and compares it with the running user's SID, so only
    /// the account named in the plan can change or run it.
    /// </summary>
    static void AccountCheck(BackupPlan plan){
        if(SessionAccount.Sid(plan.Account)!=WindowsIdentity.GetCurrent().User.Value)
            throw new InvalidOperationException("Open the app using the Windows account that will run the backup. Google sign-in and backup settings belong to that account.");
    }
    /// <summary>
    /// Builds one unelevated job named after the task, whose command line is the worker plus
    /// --backup-run and the quoted state folder; timing fields are copied from the plan.
    /// </summary>
    public static SchedulePlan Schedule(BackupPlan plan,string worker,string root){
        return new SchedulePlan{StartDate=plan.StartDate,Frequency=plan.Frequency,WeekDays=plan.WeekDays,Account=plan.Account,Wake=plan.Wake,CatchUp=plan.CatchUp,Highest=false,
            Jobs=new List<Job>{new Job{Name=TaskName,Label="Pennylane backup",Executable=worker,Arguments="--backup-run "+Quote(root),WorkingDirectory=Path.GetDirectoryName(worker),Time=plan.Time,DayOffset=0,Selected=true}}};
    }
    /// <summary>
    /// Escapes embedded quotes and drops trailing backslashes so none can escape the closing quote;
    /// C:\State\ becomes "C:\State".
    /// </summary>
    static string Quote(string value){return "\""+value.Replace("\"","\\\"").TrimEnd('\\')+"\"";}
    /// <summary>
    /// A missing task passes. An existing one must carry this app's description prefix and be
    /// defined for the current user's SID, otherwise callers stop before touching it.
    /// </summary>
    static void CheckOwned(TaskSnapshot task){
        if(!task.Exists)return;
        string marker=(string)XDocument.Parse(task.Xml).Root.Element(ScheduleLogic.Ns+"RegistrationInfo").Element(ScheduleLogic.Ns+"Description") ?? "";
        if(!marker.StartsWith("FenroVik Pennylane Backup |",StringComparison.Ordinal))
            throw new InvalidOperationException("Another task already uses the backup task name. Review it in Windows Task Scheduler before replacing it.");
        SchedulePlan existing=ScheduleLogic.ReadDefinition(task.Xml);
        if(SessionAccount.Sid(existing.Account)!=WindowsIdentity.GetCurrent().User.Value)
            throw new InvalidOperationException("This backup task belongs to another Windows account. Open the app as that account to manage it.");
    }
    /// <summary>
    /// Account, plan and Google checks run before InstallWorker, so a bad plan fails without
    /// writing the shared worker folder; the core repeats the account and plan checks under the
    /// gate.
    /// </summary>
    public static DateTime SaveSchedule(BackupPlan plan){
        AccountCheck(plan);
        BackupEngine.Validate(plan,true);
        if(plan.GoogleEnabled&&!GoogleDrive.IsConnected(Root)) throw new InvalidOperationException("Connect Google Drive before scheduling Google backups, or turn off the Google copy for now.");
        using(RunGate())
        using(var store=new WindowsTaskStore())
            return SaveScheduleCore(plan,store,InstallWorker(),Root);
    }
    /// <summary>
    /// Takes the gate again. A named mutex is owned per thread, so when SaveSchedule already holds
    /// it this nested wait succeeds, and each disposal releases one ownership.
    /// </summary>
    internal static DateTime SaveScheduleCore(BackupPlan plan,ITaskStore store,string worker,string stateRoot){
        using(RunGate()){
        AccountCheck(plan);
        BackupEngine.Validate(plan,true);
        stateRoot=BackupEngine.FullPath(stateRoot);
        NoLinks(stateRoot);
        // The state folder must not sit inside a source: with state C:\Data\State and source
        // C:\Data, IsWithin is true and the save is refused.
        foreach(var source in plan.Sources)
            if(IsWithin(stateRoot,BackupEngine.FullPath(source))) throw new InvalidOperationException("The backup settings folder must be outside every source folder.");
        var schedule=Schedule(plan,worker,stateRoot);
        var now=DateTime.Now;
        var previous=store.Read(TaskName);
        CheckOwned(previous);
        // Refuses while the existing task reports state 4 or 2; the same test is repeated after
        // disabling it.
        if(previous.State==4||previous.State==2) throw new InvalidOperationException("Wait for the current backup to finish before changing its schedule.");
        var snapshots=new Dictionary<string,TaskSnapshot>{[TaskName]=previous};
        var issues=ScheduleLogic.Validate(schedule,snapshots,now,true);
        if(issues.Count>0) throw new InvalidOperationException(string.Join(Environment.NewLine,issues));
        var firstRun=ScheduleLogic.FirstRun(schedule,schedule.Jobs[0],now);
        var config=BackupPlan.ConfigPath(stateRoot);
        // Kept in memory for rollback; null records that no settings file existed, which
        // RestoreConfig turns back into a deletion.
        var original=File.Exists(config)?File.ReadAllBytes(config):null;
        Directory.CreateDirectory(stateRoot);
        // Named by local time plus eight hex characters of a new GUID, so two saves in the same
        // second get separate folders; it is kept and named in any error.
        var snapshot=Path.Combine(stateRoot,"Schedule backups",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
        Directory.CreateDirectory(snapshot);
        if(original!=null) File.WriteAllBytes(Path.Combine(snapshot,"BackupPlan.xml"),original);
        if(previous.Exists) File.WriteAllText(Path.Combine(snapshot,"Previous task.xml"),previous.Xml,System.Text.Encoding.Unicode);
        bool replaced=false, settingsChanged=false;
        try{
            // Compares the task XML with the first read, so a change made elsewhere in between
            // aborts before anything is written.
            if(store.Read(TaskName).Xml!=previous.Xml) throw new InvalidOperationException("The backup task changed while saving. Refresh and review it again.");
            // Disabling the old task stops it from starting while settings are replaced; replaced
            // makes the catch block re-register it.
            if(previous.Exists){ replaced=true; store.SetEnabled(TaskName,false); }
            var latest=store.Read(TaskName);
            if(latest.State==4||latest.State==2) throw new InvalidOperationException("The previous backup started while saving. Wait for it to finish and try again.");
            snapshots=new Dictionary<string,TaskSnapshot>{[TaskName]=latest};
            // Set before Save so a partly written settings file is also rolled back.
            settingsChanged=true;
            plan.Save(stateRoot);
            var after=DateTime.Now;
            // firstRun came from the earlier timestamp; if it is already past, the whole save is
            // rolled back and a later time is asked for.
            if(firstRun<=after) throw new InvalidOperationException("The first backup time passed while saving. Choose a later time and save again.");
            // Also covers the case with no previous task, so a partly created task is deleted on
            // failure.
            replaced=true;
            ScheduleService.Apply(store,schedule,snapshots,SessionAccount.Sid(plan.Account),snapshot,after,true);
        } catch(Exception ex){
            // disabled stays true unless restoring settings fails; then the previous task is
            // re-registered with Enabled set to false, so it does not run against settings that
            // could not be put back.
            var problems=new List<string>();bool disabled=true;
            if(settingsChanged){ try{ RestoreConfig(config,original); }catch(Exception restoreError){ disabled=false;problems.Add("Settings could not be restored: "+restoreError.Message); } }
            // A previous task is registered again from its saved XML; without one, any task now
            // under the name is deleted.
            if(replaced){ try{ if(previous.Exists){ string restoredXml=previous.Xml; if(!disabled){var doc=XDocument.Parse(restoredXml);doc.Root.Element(ScheduleLogic.Ns+"Settings").Element(ScheduleLogic.Ns+"Enabled").Value="false";restoredXml=doc.ToString();} store.Register(TaskName,restoredXml);} else if(store.Read(TaskName).Exists) store.Delete(TaskName);}catch(Exception restoreError){ problems.Add("The previous task could not be restored: "+restoreError.Message);} }
            var outcome=problems.Count==0?"Previous backup settings and task were restored.":"RESTORE INCOMPLETE: "+string.Join(" ",problems)+" Review the saved snapshot before running a backup.";
            // Combines the original message, the rollback outcome and the snapshot folder, keeping
            // the original exception as inner exception.
            throw new InvalidOperationException(ex.Message+Environment.NewLine+outcome+Environment.NewLine+"Snapshot: "+snapshot,ex);
        }
        // Returns the next run as the store reports it after applying, not the locally computed
        // firstRun.
        var final=store.Read(TaskName); Log("Backup schedule saved. Next run: "+final.NextRun.ToString("yyyy-MM-dd HH:mm:ss")); return final.NextRun;}
    }
    /// <summary>
    /// Null content deletes the file. Otherwise the bytes go to a uniquely named temp file, flushed
    /// to disk, which then replaces or becomes the config; any leftover temp is removed.
    /// </summary>
    static void RestoreConfig(string config,byte[] previous){
        NoLinks(config);
        if(previous==null){ if(File.Exists(config))File.Delete(config); return; }
        string temp=config+".restore-"+Guid.NewGuid().ToString("N");
        try{using(var target=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){target.Write(previous,0,previous.Length);target.Flush(true);} if(File.Exists(config))File.Replace(temp,config,null); else File.Move(temp,config);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Walks from the full path up to the drive root, testing each existing part for the
    /// reparse-point attribute; parts not created yet are skipped.
    /// </summary>
    static void NoLinks(string path){
        var current=Path.GetFullPath(path);
        while(!string.IsNullOrEmpty(current)){
            if((Directory.Exists(current)||File.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new InvalidOperationException("The worker location cannot contain links or junctions.");
            current=Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Needs administrator rights to write under the machine-wide data folder. If a file with the
    /// same SHA-256 as the embedded worker exists, only its permissions are reapplied. Otherwise
    /// the bytes go to a temp file, which is secured before it replaces or becomes the worker.
    /// </summary>
    public static string InstallWorker(){
        if(!SessionAccount.IsAdmin())
            throw new InvalidOperationException("Administrator access is needed to install the scheduled backup worker. Reopen FenroVik Operations as administrator.");
        string shared=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FenroVik","Operations"),
               directory=Path.Combine(shared,"2.4.0"),file=Path.Combine(directory,"FenroVik.BackupWorker.exe");
        SecureDirectory(shared);SecureDirectory(directory);NoLinks(file);
        byte[] expected;
        using(var resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FenroVik.BackupWorker.exe")){
            if(resource==null) throw new InvalidOperationException("This build does not contain the backup worker. Use the complete production EXE.");
            using(var memory=new MemoryStream()){resource.CopyTo(memory);expected=memory.ToArray();}
        }
        using(var sha=System.Security.Cryptography.SHA256.Create())
            if(File.Exists(file)&&sha.ComputeHash(File.ReadAllBytes(file)).SequenceEqual(sha.ComputeHash(expected))){SecureFile(file);return file;}
        string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        File.WriteAllBytes(temp,expected);
        SecureFile(temp);
        try{if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);SecureFile(file);}
        finally{if(File.Exists(temp))File.Delete(temp);}
        return file;
    }
    static void SecureDirectory(string directory){
        NoLinks(directory);Directory.CreateDirectory(directory);
        var security=new DirectorySecurity();
        // Drops inheritance and inherited rules, leaving Administrators as owner, full control for
        // Administrators and SYSTEM, and read and execute for Users, all passed on to children.
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
        foreach(var sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(directory,security);
    }
    static void SecureFile(string file){
        NoLinks(file);
        var security=new FileSecurity();
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
        foreach(var sid in new[]{WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.LocalSystemSid})
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,AccessControlType.Allow));
        File.SetAccessControl(file,security);
    }
    /// <summary>
    /// Tries the global mutex without waiting; an abandoned mutex counts as acquired. If another
    /// holder has it, the handle is closed and the call fails at once.
    /// </summary>
    static IDisposable RunGate(){
        var gate=new Mutex(false,@"Global\FenroVik.PennylaneBackup.FullRun");
        bool owned;try{owned=gate.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
        if(!owned){gate.Dispose();throw new InvalidOperationException("A backup or Google upload is already in progress. Wait for it to finish.");}
        return new ReleaseMutex(gate);
    }
    public static BackupResult RunNow(BackupPlan plan,Action<string> progress){
        using(RunGate())return RunNowCore(plan,progress);
    }
    /// <summary>
    /// A failed local run returns as is; with Google off the local result is final. Retention runs
    /// only after a completed upload, and its problems are appended and saved.
    /// </summary>
    static BackupResult RunNowCore(BackupPlan plan,Action<string> progress){
        AccountCheck(plan);
        var result=BackupEngine.Run(plan,Root,progress);
        if(result.Status=="Failed") return result;
        if(plan.GoogleEnabled){
            Upload(result,progress);
            if(result.Status=="Completed"){
                var retention=BackupEngine.ApplyRetention(plan,Root);
                if(retention.Count>0){
                    result.Message=result.Message+" Cleanup needs attention: "+string.Join(" ",retention);
                    PersistResult(result);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Verification runs on a copy, with Cloud verified shown as Local complete, so the real status
    /// is untouched; failure stops before upload. An existing GoogleFileId skips the upload, so a
    /// retry only repairs the receipt. Upload errors leave Local complete; a failed receipt leaves
    /// Cloud verified with the ID, and RetryPending picks up both.
    /// </summary>
    static void Upload(BackupResult result,Action<string> progress){
        try{
            var check=result.Copy();if(check.Status=="Cloud verified")check.Status="Local complete";BackupEngine.VerifyStoredArchive(check);
        }catch(Exception ex){
            result.Status="Verification failed";
            result.Message="The local archive failed verification. Google upload was not attempted: "+ex.Message;
            PersistResult(result);
            return;
        }
        string id=result.GoogleFileId;
        if(string.IsNullOrEmpty(id)){
            try{id=GoogleDrive.Upload(result.ArchivePath,Root,progress).FileId;}
            catch(Exception ex){
                result.Status="Local complete";
                result.Message="Local backup is verified. Google upload is pending: "+ex.Message;
                PersistResult(result);
                return;
            }
        }
        try{
            result.Status="Local complete";
            BackupEngine.MarkUploaded(result,Root,id);
        }catch(Exception ex){
            result.GoogleFileId=id;
            result.Status="Cloud verified";
            result.Message="Google Drive upload was verified, but its completion receipt could not be saved. The local copy is kept. Retry pending uploads to repair the receipt. "+ex.Message;
            PersistResult(result);
        }
    }
    /// <summary>
    /// A failed save is appended to the message instead of thrown, so callers still get the result;
    /// the message is logged either way.
    /// </summary>
    static void PersistResult(BackupResult result){
        try{BackupEngine.SaveResult(result,Root);}
        catch(Exception ex){result.Message=result.Message+" The activity record could not be saved: "+ex.Message;}
        Log(result.Message);
    }
    /// <summary>
    /// Retries archives still kept locally that requested Google and are Local complete or Cloud
    /// verified, oldest first. Drive must be connected only if some still lack a file ID. Without
    /// settings there is no account check and no retention. Three pending with two completing gives
    /// "Some uploads need attention. 2 Google upload(s) completed; 1 pending."
    /// </summary>
    public static string RetryPending(Action<string> progress){
        using(RunGate()){
        BackupPlan plan=null;
        if(File.Exists(BackupPlan.ConfigPath(Root))){plan=BackupPlan.Load(Root);AccountCheck(plan);}
        var pending=BackupEngine.History(Root).Where(r=>r.GoogleRequested&&r.LocalRetained&&(r.Status=="Local complete"||r.Status=="Cloud verified")).OrderBy(r=>r.Started).ToList();
        if(pending.Any(r=>string.IsNullOrEmpty(r.GoogleFileId))&&!GoogleDrive.IsConnected(Root)) throw new InvalidOperationException("Connect Google Drive before retrying uploads.");
        int completed=0,failed=0;
        foreach(var result in pending){ Upload(result,progress); if(result.Status=="Completed")completed++; else failed++; }
        var cleanup=plan==null?new List<string>():BackupEngine.ApplyRetention(plan,Root);
        return (failed>0?"Some uploads need attention. ":"")+completed+" Google upload(s) completed; "+failed+" pending."+(cleanup.Count==0?"":" "+string.Join(" ",cleanup));
        }
    }
    public static void SetEnabled(bool enabled){
        using(var store=new WindowsTaskStore()){
            var snap=store.Read(TaskName);
            if(!snap.Exists)throw new InvalidOperationException("Save a backup schedule first.");
            CheckOwned(snap);
            store.SetEnabled(TaskName,enabled);
        }
    }
    /// <summary>
    /// Reads an INI-style file up to 1 MiB into case-insensitive section.key entries. Blank lines,
    /// comment lines and lines without = are skipped, a repeated key keeps its last value, and
    /// quotes around values are trimmed.
    /// </summary>
    public static BackupPlan ImportLegacyConfig(string file){
        if(!File.Exists(file)||new FileInfo(file).Length>1048576)throw new InvalidOperationException("Choose the backup app's config.ini file.");
        var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);string section="";
        foreach(string raw in File.ReadAllLines(file)){
            string line=raw.Trim();if(line.Length==0||line.StartsWith("#")||line.StartsWith(";"))continue;
            if(line.StartsWith("[")&&line.EndsWith("]")){section=line.Substring(1,line.Length-2);continue;}
            int i=line.IndexOf('=');if(i<0)continue;
            values[section+"."+line.Substring(0,i).Trim()]=line.Substring(i+1).Trim().Trim('"');
        }
        string client,source,root;
        if(!values.TryGetValue("Paths.source_folders",out source)||!values.TryGetValue("Paths.root_backup_folder",out root))throw new InvalidOperationException("This config does not contain Paths / source_folders and root_backup_folder.");
        var plan=new BackupPlan{Destination=root,Sources=new List<string>(),GoogleEnabled=false};
        // Keeps only outermost folders: C:\A\B then C:\A leaves C:\A alone, C:\A then C:\A\B skips
        // the second, and duplicates are dropped the same way.
        foreach(var raw in source.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries)) {
            var full=BackupEngine.FullPath(raw.Trim().Trim('"'));
            if(!plan.Sources.Any(existing=>IsWithin(full,existing))) { plan.Sources.RemoveAll(existing=>IsWithin(existing,full)); plan.Sources.Add(full); }
        }
        if(values.TryGetValue("Client Name.Client_name",out client))plan.ClientName=client;
        BackupEngine.Validate(plan,false);
        return plan;
    }
    /// <summary>
    /// Case-insensitive equal-or-nested test: parent C:\Data\ is trimmed to C:\Data, then matches
    /// C:\Data\Sub but not C:\Database.
    /// </summary>
    static bool IsWithin(string path,string parent){return path.Equals(parent,StringComparison.OrdinalIgnoreCase)||path.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Appends a timestamped line to Scheduler.log under Root and swallows every error, so logging
    /// never stops a backup.
    /// </summary>
    public static void Log(string message){
        try{Directory.CreateDirectory(Root);File.AppendAllText(Path.Combine(Root,"Scheduler.log"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  "+message+Environment.NewLine);}catch{}
    }
    /// <summary>
    /// Returns 0 when everything completed, 2 for Local complete or Cloud verified, and 1 for any
    /// other status or any logged error. Root is set before the gate, so plan, history and log all
    /// use the given folder.
    /// </summary>
    public static int RunHeadless(string root){
        try{
            Root=BackupEngine.FullPath(root);using(RunGate()){
            var plan=BackupPlan.Load(Root);var result=RunNowCore(plan,Log);
            return result.Status=="Completed"?0:(result.Status=="Local complete"||result.Status=="Cloud verified"?2:1);
            }
        }catch(Exception ex){Log("Backup could not run: "+ex.Message);return 1;}
    }
}}
