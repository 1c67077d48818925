using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Linq;

namespace FenroVik {
 public sealed class BackupPlan {
  public List<string> Sources{get;set;}
  public string ClientName{get;set;}
  public string Destination{get;set;}
  public int KeepCount{get;set;}
  public bool GoogleEnabled{get;set;}
  public DateTime StartDate{get;set;}
  public string Time{get;set;}
  public string Frequency{get;set;}
  public int WeekDays{get;set;}
  public string Account{get;set;}
  public bool Wake{get;set;}
  public bool CatchUp{get;set;}
  /// <summary>
  /// Each new plan takes the current Windows account and today's date.
  /// </summary>
  public BackupPlan(){Sources=new List<string>{@"C:\PLM\Data",@"C:\PLSF\Term1\W_REG.INI",@"C:\PLSF\Term1\TOUCH.INI"};ClientName=Environment.MachineName;Destination=@"C:\Backups";KeepCount=7;StartDate=DateTime.Today;Time="00:15";Frequency="Daily";WeekDays=127;Account=WindowsIdentity.GetCurrent().Name;}
  public static BackupPlan Defaults(){return new BackupPlan();}
  /// <summary>
  /// MemberwiseClone shares the Sources list, so the list is copied to keep edits to the copy out
  /// of this plan.
  /// </summary>
  public BackupPlan Copy(){BackupPlan copy=(BackupPlan)MemberwiseClone();copy.Sources=Sources==null?null:new List<string>(Sources);return copy;}
  public static string ConfigPath(string stateRoot){return Path.Combine(BackupEngine.FullPath(stateRoot),"BackupPlan.xml");}
  /// <summary>
  /// Validates first, so an invalid plan is never written. Paths are stored fully qualified, and
  /// StartDate uses invariant yyyy-MM-dd so Load parses it under any culture.
  /// </summary>
  public void Save(string stateRoot){BackupEngine.Validate(this,false);var doc=new XDocument(new XElement("BackupPlan",new XAttribute("version","1"),new XElement("Sources",Sources.Select(s=>new XElement("Source",BackupEngine.FullPath(s)))),new XElement("ClientName",ClientName),new XElement("Destination",BackupEngine.FullPath(Destination)),new XElement("KeepCount",KeepCount),new XElement("GoogleEnabled",GoogleEnabled),new XElement("StartDate",StartDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)),new XElement("Time",Time),new XElement("Frequency",Frequency),new XElement("WeekDays",WeekDays),new XElement("Account",Account),new XElement("Wake",Wake),new XElement("CatchUp",CatchUp)));BackupEngine.AtomicXml(ConfigPath(stateRoot),doc);}
  /// <summary>
  /// A missing file throws instead of yielding defaults. A missing Sources, numeric or boolean
  /// element throws and is wrapped with the cause as the inner exception. Only ClientName has a
  /// fallback.
  /// </summary>
  public static BackupPlan Load(string stateRoot){string path=ConfigPath(stateRoot);if(!File.Exists(path))throw new InvalidOperationException("No backup settings have been saved yet. Choose the files and backup folder first.");try{var x=BackupEngine.ReadXml(path).Root;if(x==null||x.Name!="BackupPlan"||(string)x.Attribute("version")!="1")throw new InvalidDataException("Unrecognized backup settings format.");var p=new BackupPlan{Sources=x.Element("Sources").Elements("Source").Select(s=>s.Value).ToList(),ClientName=(string)x.Element("ClientName")??Environment.MachineName,Destination=(string)x.Element("Destination"),KeepCount=(int)x.Element("KeepCount"),GoogleEnabled=(bool)x.Element("GoogleEnabled"),StartDate=DateTime.ParseExact((string)x.Element("StartDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture),Time=(string)x.Element("Time"),Frequency=(string)x.Element("Frequency"),WeekDays=(int)x.Element("WeekDays"),Account=(string)x.Element("Account"),Wake=(bool)x.Element("Wake"),CatchUp=(bool)x.Element("CatchUp")};BackupEngine.Validate(p,false);return p;}catch(Exception ex){throw new InvalidOperationException("The saved backup settings could not be read. Review and save the backup settings again. "+ex.Message,ex);}}
 }
 public sealed class BackupResult{
  /// <summary>
  /// IsGoogleRequested is another name for GoogleRequested, and both read and write the same value.
  /// </summary>
  public string Id{get;set;}public DateTime Started{get;set;}public DateTime Finished{get;set;}public string Status{get;set;}public string ArchivePath{get;set;}public string ArchiveCustomer{get;set;}public DateTimeOffset NamedAt{get;set;}public int NameSequence{get;set;}public int FileCount{get;set;}public long Bytes{get;set;}public string Message{get;set;}public string GoogleFileId{get;set;}public bool GoogleRequested{get;set;} public bool IsGoogleRequested{get{return GoogleRequested;}set{GoogleRequested=value;}}public bool LocalRetained{get;set;}
  /// <summary>
  /// Every member is a string or a value type, so the shallow clone is an independent snapshot.
  /// </summary>
  public BackupResult(){Id=Guid.NewGuid().ToString("N");Status="Running";ArchivePath="";Message="";GoogleFileId="";} internal BackupResult Copy(){return (BackupResult)MemberwiseClone();}
 }
}
