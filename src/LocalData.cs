/*
 * Keeps the scheduler's per-user state in one folder under local application data: an appended
 * Activity.log and a Preferences.xml holding a SchedulePlan's account, frequency, flags and
 * per-job settings. Load falls back to defaults and sets Warning when the file can't be read.
 */
using System;using System.IO;using System.Linq;using System.Text;using System.Xml.Linq;

namespace FenroVik{
public static class LocalData{
 public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenroVik","EOD Scheduler");
 public static string Warning="";
 public static void Log(string message){
  // Each line starts with local time; any failure to write the log is swallowed so logging never
  // interrupts the caller.
  try{Directory.CreateDirectory(Root);File.AppendAllText(Path.Combine(Root,"Activity.log"),DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"  "+message+Environment.NewLine,Encoding.UTF8);}catch{}
 }
 public static SchedulePlan Load(){
  // With no saved file, the defaults from a new SchedulePlan are returned unchanged.
  var plan=new SchedulePlan();string path=Path.Combine(Root,"Preferences.xml");if(!File.Exists(path))return plan;
  // Each missing attribute falls back to a default; only jobs already in plan.Jobs are updated,
  // matched by name, so a saved Job element with no matching name is ignored.
  try{var x=XDocument.Load(path).Root;plan.Account=(string)x.Attribute("account")??plan.Account;plan.Frequency=(string)x.Attribute("frequency")??"Daily";plan.WeekDays=(int?)x.Attribute("weekdays")??62;plan.Wake=(bool?)x.Attribute("wake")??false;plan.CatchUp=(bool?)x.Attribute("catchUp")??false;plan.Highest=(bool?)x.Attribute("highest")??false;foreach(var j in plan.Jobs){var e=x.Elements("Job").FirstOrDefault(item=>(string)item.Attribute("name")==j.Name);if(e!=null){j.Executable=(string)e.Element("Executable")??j.Executable;j.Arguments=(string)e.Element("Arguments")??j.Arguments;j.WorkingDirectory=(string)e.Element("WorkingDirectory")??j.WorkingDirectory;j.Time=(string)e.Attribute("time")??j.Time;j.DayOffset=(int?)e.Attribute("offset")??0;j.Selected=(bool?)e.Attribute("selected")??true;}}return plan;
  }catch(Exception ex){Warning="Saved preferences could not be read. Defaults were loaded. "+ex.Message;Log(Warning);return new SchedulePlan();}
 }
 public static void Save(SchedulePlan p){
  // Like AtomicXml, the document goes to a temporary file first and then replaces or becomes
  // Preferences.xml; errors are not caught here and reach the caller.
  Directory.CreateDirectory(Root);XElement root=new XElement("Preferences",new XAttribute("account",p.Account),new XAttribute("frequency",p.Frequency),new XAttribute("weekdays",p.WeekDays),new XAttribute("wake",p.Wake),new XAttribute("catchUp",p.CatchUp),new XAttribute("highest",p.Highest),p.Jobs.Select(j=>new XElement("Job",new XAttribute("name",j.Name),new XAttribute("time",j.Time),new XAttribute("offset",j.DayOffset),new XAttribute("selected",j.Selected),new XElement("Executable",j.Executable),new XElement("Arguments",j.Arguments??""),new XElement("WorkingDirectory",j.WorkingDirectory))));string path=Path.Combine(Root,"Preferences.xml");string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";new XDocument(root).Save(temp);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
 }
}
}
