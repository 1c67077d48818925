/*
 * Backs up chosen folders and files into one ZIP in a destination folder, reads the ZIP back to
 * compare every entry with what was read from the source, and keeps one XML history record per
 * run. BackupPlan holds the settings and round-trips them through BackupPlan.xml under a state
 * root. BackupEngine.Run takes a plan, writes and checks the archive, saves a BackupResult and,
 * for a local-only run, trims older completed copies. A run with Google enabled ends as "Local
 * complete"; VerifyStoredArchive accepts only such a result, and MarkUploaded then records the
 * file id and sets "Completed". Settings and history are all written through AtomicXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Linq;

namespace FenroVik {
 /// <summary>
 /// Settings for one backup job; Save and Load both pass them through Validate, so an invalid plan
 /// is neither written nor returned.
 /// </summary>
 public sealed class BackupPlan {
  public List<string> Sources{get;set;}
  public string ClientName{get;set;}
  public string Destination{get;set;}
  public int KeepCount{get;set;}
  public bool GoogleEnabled{get;set;}
  public DateTime StartDate{get;set;}
  /// <summary>
  /// Parsed by ScheduleLogic.ParseTime during Validate for every frequency, not only timed ones.
  /// </summary>
  public string Time{get;set;}
  public string Frequency{get;set;}
  /// <summary>
  /// Validate range-checks this (1 to 127) only when Frequency is "Weekly"; otherwise any value is
  /// kept and saved.
  /// </summary>
  public int WeekDays{get;set;}
  public string Account{get;set;}
  public bool Wake{get;set;}
  public bool CatchUp{get;set;}
  /// <summary>
  /// Load's object initializer also runs this constructor, so the current Windows account is looked
  /// up before the saved values overwrite the defaults.
  /// </summary>
  public BackupPlan(){Sources=new List<string>{@"C:\PLM\Data",@"C:\PLSF\Term1\W_REG.INI",@"C:\PLSF\Term1\TOUCH.INI"};ClientName=Environment.MachineName;Destination=@"C:\Backups";KeepCount=7;StartDate=DateTime.Today;Time="00:15";Frequency="Daily";WeekDays=127;Account=WindowsIdentity.GetCurrent().Name;}
  public static BackupPlan Defaults(){return new BackupPlan();}
  /// <summary>
  /// MemberwiseClone would share the Sources list, so the copy gets its own list; the other members
  /// are strings and values, which need no copy, and a null Sources stays null.
  /// </summary>
  public BackupPlan Copy(){BackupPlan copy=(BackupPlan)MemberwiseClone();copy.Sources=Sources==null?null:new List<string>(Sources);return copy;}
  public static string ConfigPath(string stateRoot){return Path.Combine(BackupEngine.FullPath(stateRoot),"BackupPlan.xml");}
  /// <summary>
  /// Validate runs without checking the disk, so a plan whose sources are missing right now can
  /// still be saved, and an invalid plan throws before the old file is touched. Sources and
  /// Destination are stored as full paths and StartDate in invariant yyyy-MM-dd, which Load parses
  /// back with the same format.
  /// </summary>
  public void Save(string stateRoot){BackupEngine.Validate(this,false);var doc=new XDocument(new XElement("BackupPlan",new XAttribute("version","1"),new XElement("Sources",Sources.Select(s=>new XElement("Source",BackupEngine.FullPath(s)))),new XElement("ClientName",ClientName),new XElement("Destination",BackupEngine.FullPath(Destination)),new XElement("KeepCount",KeepCount),new XElement("GoogleEnabled",GoogleEnabled),new XElement("StartDate",StartDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)),new XElement("Time",Time),new XElement("Frequency",Frequency),new XElement("WeekDays",WeekDays),new XElement("Account",Account),new XElement("Wake",Wake),new XElement("CatchUp",CatchUp)));BackupEngine.AtomicXml(ConfigPath(stateRoot),doc);}
  /// <summary>
  /// A missing file gets its own message; inside the try, a wrong root name or version, a missing
  /// numeric, bool or date element, or a plan Validate rejects all become one
  /// InvalidOperationException that asks the user to save again. Only a missing ClientName falls
  /// back, to the machine name.
  /// </summary>
  public static BackupPlan Load(string stateRoot){string path=ConfigPath(stateRoot);if(!File.Exists(path))throw new InvalidOperationException("No backup settings have been saved yet. Choose the files and backup folder first.");try{var x=BackupEngine.ReadXml(path).Root;if(x==null||x.Name!="BackupPlan"||(string)x.Attribute("version")!="1")throw new InvalidDataException("Unrecognized backup settings format.");var p=new BackupPlan{Sources=x.Element("Sources").Elements("Source").Select(s=>s.Value).ToList(),ClientName=(string)x.Element("ClientName")??Environment.MachineName,Destination=(string)x.Element("Destination"),KeepCount=(int)x.Element("KeepCount"),GoogleEnabled=(bool)x.Element("GoogleEnabled"),StartDate=DateTime.ParseExact((string)x.Element("StartDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture),Time=(string)x.Element("Time"),Frequency=(string)x.Element("Frequency"),WeekDays=(int)x.Element("WeekDays"),Account=(string)x.Element("Account"),Wake=(bool)x.Element("Wake"),CatchUp=(bool)x.Element("CatchUp")};BackupEngine.Validate(p,false);return p;}catch(Exception ex){throw new InvalidOperationException("The saved backup settings could not be read. Review and save the backup settings again. "+ex.Message,ex);}}
 }
 public sealed class BackupResult{
  /// <summary>
  /// Status takes "Running", "Local complete", "Completed", "Failed" or "Unreadable" in this file;
  /// Started and Finished are UTC while NamedAt is local time.
  /// </summary>
  public string Id{get;set;}public DateTime Started{get;set;}public DateTime Finished{get;set;}public string Status{get;set;}public string ArchivePath{get;set;}public string ArchiveCustomer{get;set;}public DateTimeOffset NamedAt{get;set;}public int NameSequence{get;set;}public int FileCount{get;set;}public long Bytes{get;set;}public string Message{get;set;}public string GoogleFileId{get;set;}public bool GoogleRequested{get;set;}public bool LocalRetained{get;set;}
  /// <summary>
  /// Id is a 32-digit hex GUID and becomes the history file name, so saving the same result again
  /// overwrites its record.
  /// </summary>
  public BackupResult(){Id=Guid.NewGuid().ToString("N");Status="Running";ArchivePath="";Message="";GoogleFileId="";} internal BackupResult Copy(){return (BackupResult)MemberwiseClone();}
 }
 /// <summary>
 /// The Pennylane backup itself: one verified ZIP a run, a history record for every result, and
 /// the number of local copies to keep. Every stored path and comparison goes through FullPath.
 /// </summary>
 public static class BackupEngine{
  /// <summary>
  /// Path.GetFullPath throws for null or empty input and resolves a relative path against the
  /// process's current directory.
  /// </summary>
  public static string FullPath(string path){return Path.GetFullPath(path);}
  /// <summary>
  /// Throws InvalidOperationException with a message for the user. With checkFiles, every source
  /// must also exist now.
  /// </summary>
  public static void Validate(BackupPlan plan,bool checkFiles){
   if(plan.Sources==null||plan.Sources.Count==0)throw new InvalidOperationException("Choose at least one folder or file to back up.");
   // Every source must be non-blank and rooted; the offending value is appended so the user can
   // see which entry failed.
   foreach(var source in plan.Sources)if(string.IsNullOrWhiteSpace(source)||!Path.IsPathRooted(source))throw new InvalidOperationException("Use a full path for every folder or file to back up, such as C:\\PLM. ("+source+")");
   if(string.IsNullOrWhiteSpace(plan.Destination)||!Path.IsPathRooted(plan.Destination))throw new InvalidOperationException("Choose a full backup folder path, such as C:\\Backups.");
   if(plan.KeepCount<1||plan.KeepCount>99)throw new InvalidOperationException("Keep between 1 and 99 completed local backups.");
   ScheduleLogic.ParseTime(plan.Time);
   if(plan.Frequency!="Daily"&&plan.Frequency!="Weekly"&&plan.Frequency!="Once")throw new InvalidOperationException("Choose daily, selected weekdays, or one time.");
   if(plan.Frequency=="Weekly"&&(plan.WeekDays<1||plan.WeekDays>127))throw new InvalidOperationException("Choose at least one weekday.");
   // A null name counts as empty; after trimming it must be 1 to 120 characters with no control
   // characters, so "  Store 5  " passes as "Store 5".
   string name=(plan.ClientName??"").Trim();
   if(name.Length==0||name.Length>120||name.Any(char.IsControl))throw new InvalidOperationException("Enter a customer or store name of 1 to 120 characters.");
   // Only Run passes checkFiles as true; Save and Load skip this disk check.
   if(checkFiles)foreach(var source in plan.Sources)if(!File.Exists(source)&&!Directory.Exists(source))throw new InvalidOperationException("This folder or file to back up was not found: "+source);
  }
  /// <summary>
  /// Like LocalData.Save: the document goes to a temporary file in the same folder first, so a
  /// partly written save never replaces the existing file.
  /// </summary>
  public static void AtomicXml(string path,XDocument doc){
   // The temporary file sits beside the target (path plus "." plus a GUID plus ".tmp") so the
   // replace or move stays on one volume.
   Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   // File.Replace with no backup file swaps in the new content when a file exists; otherwise
   // File.Move creates it. The finally block removes the temporary file if saving or replacing
   // threw.
   try{doc.Save(temp);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  public static XDocument ReadXml(string path){return XDocument.Load(path);}
  /// <summary>
  /// Letters and digits, with a dash for every other run of characters, at most 40 in all. For
  /// example, "Joe's Café &amp; Bar" gives "Joe-s-Café-Bar".
  /// </summary>
  public static string CustomerFileLabel(string name){
   var label=new System.Text.StringBuilder();
   // The 40-character limit is checked before each character, and spaces after a dash add nothing:
   // "A, B" gives 'A', then '-' for the comma, nothing for the space, then 'B', so "A-B".
   foreach(char c in (name??"").Trim()){if(label.Length>=40)break;if(char.IsLetterOrDigit(c))label.Append(c);else if(label.Length>0&&label[label.Length-1]!='-')label.Append('-');}
   // Trimming drops a leading or trailing dash, as in "Bar!" becoming "Bar"; a name with no
   // letters or digits becomes "Backup".
   string text=label.ToString().Trim('-');return text.Length==0?"Backup":text;
  }
  /// <summary>
  /// The name as typed, with characters that Windows refuses in a folder name replaced by "_".
  /// </summary>
  public static string CustomerFolderName(string name){
   // Trailing dots and spaces are removed after replacement, so "A/B." becomes "A_B"; no length
   // cap is applied here beyond Validate's 120.
   string folder=new string((name??"").Trim().Select(c=>char.IsControl(c)||"<>:\"/\\|?*".IndexOf(c)>=0?'_':c).ToArray()).TrimEnd('.',' ');
   return folder.Length==0?"Backup":folder;
  }
  public static long? AvailableBytes(string path){
   // Returns null when the drive is not ready or when resolving the path or drive throws.
   try{var drive=new DriveInfo(Path.GetPathRoot(FullPath(path)));return drive.IsReady?drive.AvailableFreeSpace:(long?)null;}catch{return null;}
  }
  /// <summary>
  /// What was written for one file: the entry name, the bytes read from the source, and the SHA-256
  /// of those same bytes, used later to check the read-back.
  /// </summary>
  sealed class Entry{public string Name;public long Length;public byte[] Hash;}
  /// <summary>
  /// Writes one ZIP of every source under the customer folder, each by its path below the drive
  /// root (C:\PLM\Data\a becomes &lt;customer&gt;/PLM/Data/a), then reads it back and checks every entry
  /// against what was read from the source. Any failure leaves a "Failed" result and no ZIP. The
  /// result is saved in either case.
  /// </summary>
  public static BackupResult Run(BackupPlan plan,string stateRoot,Action<string> progress){
   progress=progress??delegate{};
   // GoogleRequested records the plan's choice at run time, independent of the later status.
   var result=new BackupResult{Started=DateTime.UtcNow,GoogleRequested=plan.GoogleEnabled};
   FileStream output=null;
   try{
    // With checkFiles, a missing source fails the run before any ZIP is created.
    Validate(plan,true);
    string destination=FullPath(plan.Destination);Directory.CreateDirectory(destination);
    result.ArchiveCustomer=CustomerFolderName(plan.ClientName);result.NamedAt=DateTimeOffset.Now;
    // The name is the customer label, an underscore and the local time as yyyy-MM-dd_HHmmss.
    string name=CustomerFileLabel(plan.ClientName)+"_"+result.NamedAt.ToString("yyyy-MM-dd_HHmmss",CultureInfo.InvariantCulture);
    // CreateNew claims the name, so a second backup in the same second takes the next sequence.
    for(int sequence=1;output==null;sequence++){
     // The first attempt has no suffix; later ones add "_2", "_3" and so on.
     string path=Path.Combine(destination,name+(sequence==1?"":"_"+sequence)+".zip");
     // Only an IOException while the file already exists, up to sequence 999, moves on to the next
     // name; any other error, such as an unwritable folder, reaches the outer catch and fails the
     // run.
     try{output=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None);result.ArchivePath=path;result.NameSequence=sequence;}
     catch(IOException)when(File.Exists(path)&&sequence<1000){}
    }
    // The case-insensitive set keeps a file reached through two sources, such as a folder and a
    // file inside it, to one entry at its first position.
    var files=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var source in plan.Sources.Select(FullPath)){
     // A file source is used as it is; a folder is walked recursively and sorted
     // case-insensitively so the entry order is the same each run, and an empty folder adds
     // nothing.
     var found=File.Exists(source)?new[]{source}:Directory.EnumerateFiles(source,"*",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).ToArray();
     files.AddRange(found.Where(seen.Add));
    }
    var entries=new List<Entry>();
    // leaveOpen is true so that disposing the archive writes it out but leaves the stream open for
    // the read-back below.
    using(var zip=new ZipArchive(output,ZipArchiveMode.Create,true)){
     foreach(var file in files){
      progress("Backing up "+(entries.Count+1)+" of "+files.Count+": "+Path.GetFileName(file));
      // Size and write time are taken before reading; the relative name drops the root, so
      // "C:\PLM\Data\a" with root "C:\" gives "PLM/Data/a".
      var before=new FileInfo(file);long length=before.Length;DateTime changed=before.LastWriteTimeUtc;string relative=file.Substring(Path.GetPathRoot(file).Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar,'/');
      var entry=new Entry{Name=result.ArchiveCustomer+"/"+relative};
      // FileShare.Read refuses a file that another program has open for writing.
      using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))
      using(var target=zip.CreateEntry(entry.Name,CompressionLevel.Optimal).Open())
      using(var sha=SHA256.Create()){entry.Length=Copy(input,target,sha);entry.Hash=sha.Hash;}
      var after=new FileInfo(file);
      // The bytes actually copied and the size and write time afterwards must all match the values
      // taken before, or the whole run fails.
      if(entry.Length!=length||after.Length!=length||after.LastWriteTimeUtc!=changed)throw new IOException("This file changed while it was being backed up: "+file);
      entries.Add(entry);
     }
    }
    // Flushing to disk before rewinding means the read-back checks what was written out.
    output.Flush(true);
    progress("Verifying the backup archive...");
    output.Position=0;
    using(var zip=new ZipArchive(output,ZipArchiveMode.Read,true)){
     // Entries are compared by position, so an extra or lost entry fails here before the per-entry
     // checks.
     if(zip.Entries.Count!=entries.Count)throw new InvalidDataException("The archive does not hold every file.");
     for(int i=0;i<entries.Count;i++){
      var written=zip.Entries[i];long length;byte[] hash;
      using(var stream=written.Open())using(var sha=SHA256.Create()){length=Copy(stream,Stream.Null,sha);hash=sha.Hash;}
      // Name, length and hash must all match what was recorded when the entry was written.
      if(written.FullName!=entries[i].Name||length!=entries[i].Length||!hash.SequenceEqual(entries[i].Hash))throw new InvalidDataException("The archive copy of "+entries[i].Name+" does not match the source.");
     }
    }
    // Closing and nulling output marks the ZIP as kept, so the catch below no longer deletes it.
    output.Dispose();output=null;
    result.FileCount=entries.Count;result.Bytes=entries.Sum(e=>e.Length);result.LocalRetained=true;
    // "Completed" only without Google; with Google the copy waits as "Local complete" and is left
    // out of retention.
    result.Status=plan.GoogleEnabled?"Local complete":"Completed";
    result.Message=plan.GoogleEnabled?"Local backup of "+result.FileCount+" files is verified. Google upload is pending.":"Backup of "+result.FileCount+" files completed and verified.";
   }catch(Exception ex){
    // output is non-null only for a ZIP this run created and has not finished, so a failure in
    // Validate or naming deletes nothing; a failed delete is ignored.
    if(output!=null){output.Dispose();try{File.Delete(result.ArchivePath);}catch{}}
    result.Status="Failed";result.LocalRetained=false;result.FileCount=0;result.Bytes=0;
    result.Message="The backup did not complete, and no partial ZIP was kept: "+ex.Message;
   }
   result.Finished=DateTime.UtcNow;
   // RunNowCore applies retention only after an upload, so a local-only backup applies it here.
   try{
    // The result is saved before retention so the History read there counts this run among the
    // newest copies.
    SaveResult(result,stateRoot);
    // Retention problems do not change the status; they are appended to the message and the record
    // is saved again.
    if(result.Status=="Completed"){var problems=ApplyRetention(plan,stateRoot);if(problems.Count>0){result.Message+=" Cleanup needs attention: "+string.Join(" ",problems);SaveResult(result,stateRoot);}}
   }catch(Exception ex){result.Message+=" The activity record could not be saved: "+ex.Message;}
   // The result is returned even if its record could not be saved; the message then says so.
   return result;
  }
  static long Copy(Stream from,Stream to,HashAlgorithm hash){
   byte[] buffer=new byte[81920];long total=0;int read;
   // The hash, when given, sees exactly the bytes written to the target; VerifyStoredArchive
   // passes null to count bytes only.
   while((read=from.Read(buffer,0,buffer.Length))>0){if(hash!=null)hash.TransformBlock(buffer,0,read,null,0);to.Write(buffer,0,read);total+=read;}
   // An empty final block completes the hash so its Hash property can be read.
   if(hash!=null)hash.TransformFinalBlock(buffer,0,0);return total;
  }
  /// <summary>
  /// Keeps the KeepCount newest completed local copies and deletes older completed ones that the
  /// history recorded. Copies still waiting for Google are never deleted. Returns the problems.
  /// </summary>
  public static List<string> ApplyRetention(BackupPlan plan,string stateRoot){
   var problems=new List<string>();
   // With KeepCount 3 and five completed, retained copies, the three newest are skipped and the
   // two oldest are deleted; "Local complete", "Failed" and "Unreadable" records are never chosen.
   foreach(var old in History(stateRoot).Where(r=>r.Status=="Completed"&&r.LocalRetained).OrderByDescending(r=>r.Started).Skip(plan.KeepCount)){
    // A copy whose file is already gone is still marked as not retained so it is not chosen again.
    try{if(File.Exists(old.ArchivePath))File.Delete(old.ArchivePath);old.LocalRetained=false;SaveResult(old,stateRoot);}
    catch(Exception ex){problems.Add("The older backup "+old.ArchivePath+" could not be removed: "+ex.Message);}
   }
   return problems;
  }
  /// <summary>
  /// Checks a local copy before it is uploaded: still waiting for Google, kept, present, and
  /// reading back whole with the recorded file count and size.
  /// </summary>
  public static void VerifyStoredArchive(BackupResult result){
   if(result.Status!="Local complete")throw new InvalidOperationException("Only a verified local backup that is waiting for Google can be uploaded.");
   if(!result.LocalRetained||string.IsNullOrEmpty(result.ArchivePath)||!File.Exists(result.ArchivePath))throw new InvalidOperationException("The local backup archive is missing: "+result.ArchivePath);
   int count=0;long bytes=0;
   try{
    // Every entry is read to its end, which makes a damaged entry throw; the ZipArchive owns and
    // closes the file stream. Only count and total size are compared, since no hashes are stored.
    using(var zip=new ZipArchive(new FileStream(result.ArchivePath,FileMode.Open,FileAccess.Read,FileShare.Read),ZipArchiveMode.Read))
     foreach(var entry in zip.Entries)using(var stream=entry.Open()){count++;bytes+=Copy(stream,Stream.Null,null);}
   }catch(InvalidDataException ex){throw new InvalidOperationException("The local backup archive can no longer be read: "+ex.Message,ex);}
   if(count!=result.FileCount||bytes!=result.Bytes)throw new InvalidOperationException("The local backup archive changed after it was made.");
  }
  public static void MarkUploaded(BackupResult result,string stateRoot,string fileId){
   // Status becomes "Completed" here, which makes this copy eligible for a later ApplyRetention.
   result.GoogleFileId=fileId;result.Status="Completed";result.Message="Backup of "+result.FileCount+" files is verified locally and in Google Drive.";
   SaveResult(result,stateRoot);
  }
  static string HistoryFolder(string stateRoot){return Path.Combine(FullPath(stateRoot),"History");}
  public static void SaveResult(BackupResult result,string stateRoot){
   // ArchiveCustomer may be null for a run that failed before naming, so it is stored as empty
   // text.
   AtomicXml(Path.Combine(HistoryFolder(stateRoot),result.Id+".xml"),new XDocument(new XElement("BackupResult",new XAttribute("version","1"),new XElement("Id",result.Id),new XElement("Started",result.Started),new XElement("Finished",result.Finished),new XElement("Status",result.Status),new XElement("ArchivePath",result.ArchivePath),new XElement("ArchiveCustomer",result.ArchiveCustomer??""),new XElement("NamedAt",result.NamedAt),new XElement("NameSequence",result.NameSequence),new XElement("FileCount",result.FileCount),new XElement("Bytes",result.Bytes),new XElement("Message",result.Message),new XElement("GoogleFileId",result.GoogleFileId),new XElement("GoogleRequested",result.GoogleRequested),new XElement("LocalRetained",result.LocalRetained))));
  }
  /// <summary>
  /// Every saved result, newest first. A record that cannot be read comes back with no start date
  /// and a message that says so.
  /// </summary>
  public static List<BackupResult> History(string stateRoot){
   var results=new List<BackupResult>();string folder=HistoryFolder(stateRoot);
   if(!Directory.Exists(folder))return results;
   // A record that cannot be parsed still appears, so a damaged file shows in the history instead
   // of vanishing.
   foreach(var file in Directory.GetFiles(folder,"*.xml")){
    try{var x=ReadXml(file).Root;results.Add(new BackupResult{Id=(string)x.Element("Id"),Started=(DateTime)x.Element("Started"),Finished=(DateTime)x.Element("Finished"),Status=(string)x.Element("Status"),ArchivePath=(string)x.Element("ArchivePath"),ArchiveCustomer=(string)x.Element("ArchiveCustomer"),NamedAt=(DateTimeOffset)x.Element("NamedAt"),NameSequence=(int)x.Element("NameSequence"),FileCount=(int)x.Element("FileCount"),Bytes=(long)x.Element("Bytes"),Message=(string)x.Element("Message"),GoogleFileId=(string)x.Element("GoogleFileId"),GoogleRequested=(bool)x.Element("GoogleRequested"),LocalRetained=(bool)x.Element("LocalRetained")});}
    catch(Exception ex){results.Add(new BackupResult{Id=Path.GetFileNameWithoutExtension(file),Status="Unreadable",Message="This activity record could not be read: "+ex.Message});}
   }
   // Newest first by Started, the order ApplyRetention relies on when skipping KeepCount copies.
   return results.OrderByDescending(r=>r.Started).ToList();
  }
 }
}
