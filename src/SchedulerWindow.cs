/*
 * Builds and runs a WPF window, loaded from an embedded XAML resource, with two workspaces. The
 * end-of-day workspace edits a SchedulePlan and saves its selected jobs as Windows scheduled
 * tasks. The backup workspace edits a BackupPlan through a five-step wizard plus overview and
 * activity sections. Show rebuilds the whole page on each navigation: it sets page, redraws the
 * sidebar and body, then calls UpdateFooter, while input controls write straight into plan or
 * backupPlan so previews read live values. Actions report problems by throwing
 * InvalidOperationException, which Guard turns into a logged warning dialog. Long backup and
 * Google work runs on the thread pool, and backupBusy blocks navigation and closing until it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace FenroVik {
/// <summary>
/// Holds a loaded Window in a public field rather than deriving from Window; every named element it
/// touches is looked up by name in that loaded layout.
/// </summary>
public sealed class SchedulerWindow {
 /// <summary>
 /// plan is the single editable end-of-day plan that the Schedule and Paths pages write into
 /// directly. snapshots maps a task name to the last TaskSnapshot read from Windows, and Refresh
 /// replaces the whole dictionary.
 /// </summary>
 public Window Window; SchedulePlan plan; Dictionary<string,TaskSnapshot> snapshots=new Dictionary<string,TaskSnapshot>();
 /// <summary>
 /// page holds the current page key, which drives the footer text and the footer button's action.
 /// loadWarning takes priority over the missing-path notice on the Schedule page. nav keeps the
 /// sidebar buttons so SetBackupBusyControls can disable them.
 /// </summary>
 string page="Schedule"; readonly bool preview; string loadWarning=""; readonly Dictionary<string,Button> nav=new Dictionary<string,Button>();
 /// <summary>
 /// constructing is true while Show builds a page body, so control events raised during
 /// construction don't rebuild the footer half-way. summary and selectedDate point into the current
 /// Schedule page only, and Show nulls them before each rebuild.
 /// </summary>
 bool constructing; TextBlock summary,selectedDate;
 /// <summary>
 /// backupBusy is true while background work runs and gates navigation, footer actions and window
 /// closing. backupNext and backupSources exist only while the Schedule or Files view is on screen;
 /// BackupPage clears them on every render.
 /// </summary>
 BackupPlan backupPlan; bool backupBusy; TextBlock backupNext; StackPanel backupSources; TaskSnapshot backupTaskSnapshot;
 /// <summary>
 /// The copies-to-keep value is held as raw text so an invalid entry survives redraws until
 /// BackupProposal parses and rejects it.
 /// </summary>
 string backupLoadWarning=""; string backupKeepText="7"; string backupTaskWarning="";
 /// <summary>
 /// The customer name last known to be saved, compared with backupPlan.ClientName to show a saved
 /// or changed status. InitBackup leaves it null in preview, when no config file exists or when
 /// loading failed.
 /// </summary>
 string savedCustomerName="";
 /// <summary>
 /// Current backup section key: Overview, Activity or one of the BackupSteps entries; BackupPage
 /// resets unknown values to Overview.
 /// </summary>
 string backupSection="Overview";
 /// <summary>
 /// Parses a hex colour string into a new Brush on every call.
 /// </summary>
 static Brush BrushOf(string hex){return (Brush)new BrushConverter().ConvertFromString(hex);}
 /// <summary>
 /// Returns null when no element has that name or when it is not of type T.
 /// </summary>
 T Find<T>(string name) where T:class{return Window.FindName(name) as T;}
 static TextBlock Text(string s,double size,Brush color){return new TextBlock{Text=s,FontSize=size,Foreground=color,TextWrapping=TextWrapping.Wrap};}
 static TextBlock Label(string s){var b=Text(s,10,Muted);b.FontWeight=FontWeights.SemiBold;b.Margin=new Thickness(0,0,0,9);return b;}
 static StackPanel Stack(){return new StackPanel();}
 static Border Card(UIElement content,Thickness padding){return new Border{Background=Brushes.White,BorderBrush=BrushOf("#DEE6EB"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=padding,Child=content};}
 static TextBlock Hint(string s){var b=Text(s,12,Muted);b.LineHeight=19;b.Margin=new Thickness(0,8,0,0);return b;}
 static Grid Columns(params GridLength[] widths){var g=new Grid();foreach(var w in widths)g.ColumnDefinitions.Add(new ColumnDefinition{Width=w});return g;}
 static GridLength Star{get{return new GridLength(1,GridUnitType.Star);}}
 static void At(Grid g,UIElement e,int column){Grid.SetColumn(e,column);g.Children.Add(e);}
 /// <summary>
 /// Every click is routed through Guard, so an exception thrown by the action becomes a warning
 /// dialog instead of ending the app.
 /// </summary>
 Button Button(string text,Action action,bool primary){var b=new Button{Content=text};if(primary)b.Style=(Style)Window.FindResource("Primary");b.Click+=delegate{Guard(action);};return b;}
 /// <summary>
 /// The full exception text goes to the log, while the dialog shows only the message.
 /// </summary>
 void Guard(Action action){try{action();}catch(Exception ex){LocalData.Log(ex.ToString());MessageBox.Show(Window,ex.Message,"Please check this",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 /// <summary>
 /// An empty message collapses the banner. success selects the positive or warning colours for both
 /// the background and the text.
 /// </summary>
 void Notice(string message,bool success){var b=Find<Border>("Notice");b.Visibility=string.IsNullOrEmpty(message)?Visibility.Collapsed:Visibility.Visible;b.Background=BrushOf(success?"#E4F5EF":"#FFF3D9");Find<TextBlock>("NoticeText").Foreground=BrushOf(success?"#17624D":"#78571B");Find<TextBlock>("NoticeText").Text=message;}
 static Brush Ink=BrushOf("#152B3B"),Muted=BrushOf("#637583"),Teal=BrushOf("#087F75"),Indigo=BrushOf("#5264BD");
 /// <summary>
 /// The order of BackupSteps is the wizard order. Its indices must line up with BackupStepLabels
 /// and with the five-entry guidance array in UpdateBackupFooter.
 /// </summary>
 static readonly string[] BackupSteps=new string[]{"Customer","Files","Storage","Schedule","Google Drive"};
 static readonly string[] BackupStepLabels=new string[]{"Customer","Files to back up","Storage & copies","Backup schedule","Google Drive (optional)"};
 /// <summary>
 /// Maps an icon name to path geometry in a 24-unit box. Task names such as "No WReg" and
 /// "POSClose" pick their own shapes, and any name not listed gets the default geometry.
 /// </summary>
 static System.Windows.Shapes.Path Icon(string name,Brush brush,double size){string d;switch(name){
   case "Customer":d="M8,7 A4,4 0 1 1 16,7 A4,4 0 1 1 8,7 M3,22 L3,19 A9,7 0 0 1 21,19 L21,22";break;
   case "Google Drive":d="M6,18 A5,5 0 0 1 5,8 A7,7 0 0 1 18,7 A5,5 0 0 1 19,18 Z M12,9 L12,16 M9,12 L12,9 15,12";break;
   case "Schedule":d="M3,4 L21,4 21,21 3,21 Z M3,9 L21,9 M7,1 L7,6 M17,1 L17,6 M7,13 L10,13 M14,13 L17,13 M7,17 L10,17";break;
   case "Status":d="M3,3 L21,3 21,21 3,21 Z M6,12 L10,16 18,8";break;
   case "Paths":d="M2,6 L10,6 12,9 22,9 22,21 2,21 Z M2,11 L22,11";break;
   case "Storage":d="M4,3 L20,3 22,13 22,21 2,21 2,13 Z M2,13 L22,13 M6,17 L8,17 M17,17 L18,17";break;
   case "Help":d="M12,2 A10,10 0 1 1 11.99,2 M12,10 L12,17 M12,6 L12,7";break;
   case "No WReg":d="M4,3 L20,3 20,21 4,21 Z M8,7 L16,7 M8,11 L16,11 M8,15 L12,15";break;
   case "POSClose":d="M3,3 L21,3 21,16 3,16 Z M8,21 L16,21 M12,16 L12,21 M8,9 L11,12 17,6";break;
   default:d="M12,2 A10,10 0 1 1 11.99,2 M12,5 L12,12 17,15";break;
  }return new System.Windows.Shapes.Path{Data=Geometry.Parse(d),Stroke=brush,StrokeThickness=1.6,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Stretch=Stretch.Uniform,Width=size,Height=size};}
 public SchedulerWindow(bool previewMode){
  // Every later Find call depends on the named elements defined in this embedded XAML resource.
  preview=previewMode;using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("FenroVik.App.xaml"))Window=(Window)XamlReader.Load(s);
  // The window takes the smaller of its preferred size and the work area less 32 pixels; a
  // 1366×728 work area gives 1220×696.
  Rect work=SystemParameters.WorkArea;Window.Width=Math.Min(1220,work.Width-32);Window.Height=Math.Min(850,work.Height-32);
  using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("FenroVik.Icon.png")){
   // CacheOption.OnLoad makes EndInit read the whole stream, so the stream can be disposed when
   // the using block ends. Freeze then makes the image immutable before it is shared with the
   // window icon.
   var bmp=new BitmapImage();bmp.BeginInit();bmp.CacheOption=BitmapCacheOption.OnLoad;bmp.StreamSource=icon;bmp.EndInit();bmp.Freeze();Find<Image>("BrandIcon").Source=bmp;Window.Icon=bmp;
  }
  // Below 780 pixels of height the subtitle and sidebar tip collapse to leave room for the page
  // body.
  Find<TextBlock>("ModeLabel").Text=preview?"Read-only preview":"Administrator";Window.SizeChanged+=delegate{Find<TextBlock>("PageSubtitle").Visibility=Window.ActualHeight<780?Visibility.Collapsed:Visibility.Visible;Find<Border>("SidebarTip").Visibility=Window.ActualHeight<780?Visibility.Collapsed:Visibility.Visible;};
  // Refresh must run before ImportExisting, which reads snapshots to pull existing task settings
  // into plan. Both share one Guard, so a failure while reading tasks skips the import but still
  // lets the window open.
  plan=LocalData.Load();loadWarning=LocalData.Warning;Guard(delegate{Refresh();ImportExisting();});InitBackup();
  // The header customer button jumps straight to the backup Customer step. It is ignored while
  // background work runs.
  Find<Button>("CustomerNameButton").Click+=delegate{if(!backupBusy)Guard(delegate{backupSection="Customer";Show("Backup");});};
  // The footer action depends on the page: the backup wizard step, Review, saving preferences, a
  // status refresh, or opening the data folder for any other page (Help).
  Find<Button>("FooterAction").Click+=delegate{Guard(delegate{
   if(page=="Backup")HandleBackupAction();
   else if(page=="Schedule"){Review();}
   else if(page=="Paths"){SavePreferences();}
   else if(page=="Status"){Refresh();Show("Status");}
   else OpenData();
  });};
  // Back only acts on the Backup page. The first Show runs last so the initial page is built after
  // all handlers and backup state exist.
  Find<Button>("FooterBack").Click+=delegate{if(page=="Backup"&&!backupBusy)Guard(BackupPreviousStep);};Show("Schedule");
 }
 /// <summary>
 /// Rebuilds the sidebar on every Show. The highlighted button is the one whose key matches
 /// backupSection in the backup workspace, or page otherwise.
 /// </summary>
 void DrawNavigation(bool backup){
  var navigation=Find<StackPanel>("WorkspaceNavigation");navigation.Children.Clear();nav.Clear();
  Find<TextBlock>("WorkspaceLabel").Text=backup?"PENNYLANE BACKUP":"END OF DAY";
  var keys=backup?new[]{"Overview","Customer","Files","Storage","Schedule","Google Drive","Activity"}:new[]{"Schedule","Status","Paths","Help"};
  var texts=backup?new[]{"Overview","Customer","Files to back up","Storage & copies","Backup schedule","Google Drive","Backup activity"}:new[]{"Schedule","Task status","Program paths","Activity & help"};
  for(int i=0;i<keys.Length;i++){var key=keys[i];var b=new Button{Style=(Style)Window.FindResource("Nav"),Padding=new Thickness(13,11,10,11)};
   // Several backup keys reuse other icons: Files uses the Paths folder, Overview uses Status and
   // Activity uses Help; other keys use their own name.
   var p=new StackPanel{Orientation=Orientation.Horizontal};var icon=Icon(key=="Files"?"Paths":key=="Customer"?"Customer":key=="Overview"?"Status":key=="Activity"?"Help":key,BrushOf("#B8CEDB"),17);icon.Margin=new Thickness(0,0,10,0);p.Children.Add(icon);p.Children.Add(Text(texts[i],12,BrushOf("#D1E1E8")));b.Content=p;
   b.Background=BrushOf(key==(backup?backupSection:page)?"#234A5D":"#102B3D");AutomationProperties.SetName(b,(backup?"Backup ":"EOD ")+key);
   // key is declared inside the loop, so each click handler opens its own section rather than the
   // last one.
   b.Click+=delegate{if(!backupBusy)Guard(delegate{if(backup)OpenBackupSection(key);else Show(key);});};nav[key]=b;navigation.Children.Add(b);}}
 /// <summary>
 /// Reads one snapshot per plan job through a fresh store and replaces snapshots as a whole. The
 /// store is disposed straight after.
 /// </summary>
 void Refresh(){using(var store=new WindowsTaskStore())snapshots=ScheduleService.ReadAll(store,plan);}
 /// <summary>
 /// For each job whose task exists and passes ReplacementProblem, copies the installed program,
 /// arguments, folder, time and day offset into the plan job. The first imported definition becomes
 /// the reference for plan-wide options, and any later task whose options differ sets a warning.
 /// Tasks with a replacement problem are skipped with their own warning. Both warnings write the
 /// same field, so the last one set is the one shown.
 /// </summary>
 void ImportExisting(){SchedulePlan reference=null;foreach(var j in plan.Jobs){TaskSnapshot s;if(snapshots.TryGetValue(j.Name,out s)&&s.Exists){if(ScheduleLogic.ReplacementProblem(s)!=null){loadWarning="Some existing tasks have custom settings. Review Task status before replacing them.";continue;}var existing=ScheduleLogic.ReadDefinition(s.Xml);var job=existing.Jobs[0];j.Executable=job.Executable;j.Arguments=job.Arguments;j.WorkingDirectory=job.WorkingDirectory;j.Time=job.Time;j.DayOffset=job.DayOffset;if(reference==null)reference=existing;else if(existing.Frequency!=reference.Frequency||existing.Account!=reference.Account||existing.WeekDays!=reference.WeekDays||existing.Wake!=reference.Wake||existing.CatchUp!=reference.CatchUp||existing.Highest!=reference.Highest)loadWarning="Existing tasks use different options. Review each task; saving selected tasks applies the options shown here to all of them.";
}}if(reference!=null){plan.Frequency=reference.Frequency;plan.WeekDays=reference.WeekDays;plan.Account=reference.Account;plan.Wake=reference.Wake;plan.CatchUp=reference.CatchUp;plan.Highest=reference.Highest;plan.StartDate=reference.StartDate<DateTime.Today?DateTime.Today:reference.StartDate;}}
 /// <summary>
 /// Show drops the Schedule-page references and clears the notice before rebuilding. It disables
 /// the outer vertical scroll for Backup because each backup view supplies its own scroller.
 /// constructing brackets the body build so UpdateFooter waits for the finished controls.
 /// </summary>
 void Show(string which){page=which;summary=null;selectedDate=null;Notice("",false);SetWorkspaceTabState(which=="Backup");var scroller=Find<ScrollViewer>("BodyScroller");scroller.VerticalScrollBarVisibility=which=="Backup"?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto;scroller.ScrollToTop();Find<TextBlock>("HeaderContext").Text=which=="Backup"?"OPERATIONS  /  PENNYLANE BACKUP":"OPERATIONS  /  END OF DAY";DrawNavigation(which=="Backup");UpdateCustomerHeader();constructing=true;if(which=="Schedule"){Title("A smooth close starts here.","Choose your tasks, pick a date, and set the evening in motion.");Find<ContentControl>("Body").Content=SchedulePage();}if(which=="Status"){Title("Every task, in view.","Live information from Windows Task Scheduler. Refresh to see the latest result.");Find<ContentControl>("Body").Content=StatusPage();}if(which=="Paths"){Title("Ready for your POS.","Set the program locations and Windows account for this customer’s computer.");Find<ContentControl>("Body").Content=PathsPage();}if(which=="Help"){Title("Clarity at closing time.","Your activity history, practical guidance, and a few things to know.");Find<ContentControl>("Body").Content=HelpPage();}if(which=="Backup"){
  // Wizard steps get the Next/Back subtitle; Overview and Activity get the menu hint instead.
  Title(backupSection=="Overview"?"Your backup workspace.":backupSection=="Customer"?"Make it yours.":backupSection=="Files"?"Everything in one ZIP.":backupSection=="Storage"?"A safe place for every copy.":backupSection=="Schedule"?"Your backup schedule.":backupSection=="Activity"?"Your backup activity.":"An optional Google Drive copy.",Array.IndexOf(BackupSteps,backupSection)>=0?"Use Next to check each step. Back keeps your entries.":"Choose a section from the Pennylane Backup menu on the left.");
  Find<ContentControl>("Body").Content=BackupPage();
 }constructing=false;UpdateFooter();
  // A load warning wins over the missing-path count. Two jobs with a missing program or folder
  // produce "2 program locations need attention."
  if(which=="Schedule"){int missing=plan.Jobs.Count(j=>!File.Exists(j.Executable)||!Directory.Exists(j.WorkingDirectory));if(loadWarning.Length>0)Notice(loadWarning,false);else if(missing>0)Notice(missing+" program location"+(missing==1?" needs":"s need")+" attention. Open Program paths before saving these tasks.",false);}
 }
 void Title(string title,string subtitle){Find<TextBlock>("PageTitle").Text=title;Find<TextBlock>("PageSubtitle").Text=subtitle;}
 /// <summary>
 /// Jobs go in the star-width left column and the date, repeat and preview cards in the fixed
 /// 300-pixel right column.
 /// </summary>
 UIElement SchedulePage(){var grid=Columns(Star,new GridLength(22),new GridLength(300));var left=Stack();var right=Stack();At(grid,left,0);At(grid,right,2);
  // Copies each job's suggested time from Job.Defaults by matching Name and resets it to the same
  // day, then rebuilds the page. First throws if a plan job has no default with its name, and
  // Guard reports that.
  var routineHeader=Columns(Star,GridLength.Auto);At(routineHeader,Label("YOUR CLOSING ROUTINE"),0);var defaultTimes=Button("Use suggested times",delegate{var recommended=Job.Defaults();foreach(var job in plan.Jobs){job.Time=recommended.First(x=>x.Name==job.Name).Time;job.DayOffset=0;}Show("Schedule");},false);defaultTimes.Padding=new Thickness(9,3,9,3);defaultTimes.FontSize=10;defaultTimes.Margin=new Thickness(0,0,0,9);At(routineHeader,defaultTimes,1);left.Children.Add(routineHeader);
  // Indexed by job position, so the page expects at most three jobs.
  string[] hints={"Prepare the register for closing.","Close the point-of-sale session.","Run the end-of-day process."};
  for(int i=0;i<plan.Jobs.Count;i++){var job=plan.Jobs[i];var section=Stack();
   var row=Columns(GridLength.Auto,Star,GridLength.Auto);var icon=Icon(job.Name,Teal,22);var iconWell=new Border{Background=BrushOf("#E8F5F2"),CornerRadius=new CornerRadius(9),Padding=new Thickness(11),Child=icon,Margin=new Thickness(0,0,12,0)};At(row,iconWell,0);var titles=Stack();var name=Text(job.Label,17,Ink);name.FontWeight=FontWeights.SemiBold;titles.Children.Add(name);titles.Children.Add(Hint(hints[i]));At(row,titles,1);
   // Ticking writes Selected straight into the job and refreshes the footer count and preview.
   var check=new CheckBox{IsChecked=job.Selected,ToolTip="Include "+job.Label+" when saving",VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(10,3,0,0)};AutomationProperties.SetName(check,"Schedule "+job.Label);check.Checked+=delegate{job.Selected=true;UpdateFooter();};check.Unchecked+=delegate{job.Selected=false;UpdateFooter();};At(row,check,2);section.Children.Add(row);
   var fields=Columns(new GridLength(112),new GridLength(12),Star);fields.Margin=new Thickness(56,14,0,0);
   // MaxLength 8 fits the longest formatted time, HH:mm:ss.
   var time=new TextBox{Text=job.Time,FontSize=18,FontWeight=FontWeights.SemiBold,ToolTip="Type 1158 for 11:58, or 115830 for 11:58:30 (24-hour time)",MaxLength=8};AutomationProperties.SetName(time,job.Label+" time");BindTimeEntry(time,job);At(fields,time,0);
   // DayOffset is the selected index: 0 for the same day, 1 for the next day. Math.Max stops a
   // cleared selection (-1) from being stored.
   var day=new ComboBox{ItemsSource=new[]{"Same day","Next day"},SelectedIndex=job.DayOffset,ToolTip="Next day supports a close after midnight"};AutomationProperties.SetName(day,job.Label+" day");day.SelectionChanged+=delegate{job.DayOffset=Math.Max(0,day.SelectedIndex);UpdateFooter();};At(fields,day,2);section.Children.Add(fields);
   var card=Card(section,new Thickness(16));card.Margin=new Thickness(0,0,0,10);left.Children.Add(card);}
  var sequenceNote=Hint("Suggested order: No WReg → POS Close → EOD. These are separate timed tasks; allow each program enough time to finish.");sequenceNote.Margin=new Thickness(2,0,0,0);left.Children.Add(sequenceNote);
  var dateHeader=Columns(Star,GridLength.Auto);At(dateHeader,Label("FIRST BUSINESS DATE"),0);var today=Button("Today",delegate{plan.StartDate=DateTime.Today;Show("Schedule");},false);today.Padding=new Thickness(8,2,8,2);today.FontSize=10;today.Margin=new Thickness(0,0,0,8);At(dateHeader,today,1);
  // selectedDate is kept so a calendar click can update this label without rebuilding the page.
  var dateBlock=Stack();dateBlock.Children.Add(dateHeader);selectedDate=Text(plan.StartDate.ToString("dddd, MMMM d"),16,Ink);selectedDate.FontWeight=FontWeights.SemiBold;dateBlock.Children.Add(selectedDate);dateBlock.Children.Add(CalendarPicker());
  // Frequency maps Daily to index 0 and Weekly to 1; any other value shows as One time.
  dateBlock.Children.Add(Label("REPEAT"));var repeat=new ComboBox{ItemsSource=new[]{"Every day","Selected weekdays","One time"},SelectedIndex=plan.Frequency=="Daily"?0:(plan.Frequency=="Weekly"?1:2)};AutomationProperties.SetName(repeat,"Repeat schedule");dateBlock.Children.Add(repeat);
  // Boxes are laid out Monday first, but each bit index is the DayOfWeek value, so Sunday is bit
  // 0; Monday plus Friday gives 2|32 = 34. day copies d so each handler keeps its own bit.
  var days=new WrapPanel{Margin=new Thickness(0,8,0,0),Visibility=plan.Frequency=="Weekly"?Visibility.Visible:Visibility.Collapsed};foreach(var d in new[]{1,2,3,4,5,6,0}){int day=d;var c=new CheckBox{Content=((DayOfWeek)d).ToString().Substring(0,3),IsChecked=(plan.WeekDays&(1<<d))!=0,Margin=new Thickness(0,3,10,3)};c.Checked+=delegate{plan.WeekDays|=1<<day;UpdateFooter();};c.Unchecked+=delegate{plan.WeekDays&=~(1<<day);UpdateFooter();};days.Children.Add(c);}dateBlock.Children.Add(days);
  // Attached after the weekday panel exists because it toggles that panel's visibility when Weekly
  // is chosen.
  repeat.SelectionChanged+=delegate{plan.Frequency=repeat.SelectedIndex==0?"Daily":repeat.SelectedIndex==1?"Weekly":"Once";days.Visibility=plan.Frequency=="Weekly"?Visibility.Visible:Visibility.Collapsed;UpdateFooter();};
  dateBlock.Children.Add(Hint("Times follow this computer’s local clock. Weekdays refer to the business date."));right.Children.Add(Card(dateBlock,new Thickness(18)));
  // The summary text starts empty and is filled by UpdateFooter once construction finishes.
  var summaryBlock=Stack();summaryBlock.Children.Add(Label("COMING UP"));summary=Text("",12,Ink);summary.LineHeight=22;summaryBlock.Children.Add(summary);var summaryCard=Card(summaryBlock,new Thickness(18));summaryCard.Margin=new Thickness(0,14,0,0);right.Children.Add(summaryCard);return grid;}
 /// <summary>
 /// Input containing anything other than digits and colons is returned untouched, untrimmed. Input
 /// made only of colons becomes empty.
 /// </summary>
 static string FormatTypedTime(string raw){string text=raw.Trim();if(text.Any(c=>c!=':'&&(c<'0'||c>'9')))return raw;if(text.Length>0&&text.All(c=>c==':'))return "";
  // Three to six bare digits are split into pairs: "1158" becomes "11:58", "115830" becomes
  // "11:58:30", "11583" becomes "11:58:3" and "115" becomes "11:5".
  int colon=text.IndexOf(':');if(colon<0&&text.Length>=3&&text.Length<=6){string d=text;text=d.Substring(0,2)+":"+d.Substring(2,Math.Min(2,d.Length-2));if(d.Length>4)text+=":"+d.Substring(4);}
  else if(colon==1||colon==2){if(text.LastIndexOf(':')==colon){string minute=text.Substring(colon+1);if(minute.Length>=3&&minute.Length<=4)text=text.Substring(0,colon+1)+minute.Substring(0,2)+":"+minute.Substring(2);}}
  // Every other digit-and-colon form, such as "12" or seven bare digits, comes back trimmed but
  // otherwise unchanged.
  return text;}
 /// <summary>
 /// Keeps the caret after the same digit it followed before reformatting. A caret at the end of raw
 /// stays at the end, and a caret before any digit goes to 0.
 /// </summary>
 static int FormattedCaret(string raw,string formatted,int caret){if(caret>=raw.Length)return formatted.Length;int digits=raw.Take(caret).Count(c=>c>='0'&&c<='9');if(digits==0)return 0;
  // Walks formatted until the counted digit is reached. For raw "1158" with the caret after "115",
  // three digits are counted and the caret lands at 4 in "11:58".
  for(int i=0;i<formatted.Length;i++)if(formatted[i]>='0'&&formatted[i]<='9')if(--digits==0)return i+1;return formatted.Length;}
 /// <summary>
 /// The formatting flag stops the programmatic replacement from re-entering this handler.
 /// BeginChange and EndChange group the select-all and replace into one edit before the caret is
 /// restored. job.Time receives the trimmed text on every change, formatted or not.
 /// </summary>
 void BindTimeEntry(TextBox box,Job job){bool formatting=false;box.TextChanged+=delegate{if(formatting)return;string raw=box.Text,text=FormatTypedTime(raw);if(raw!=text){int caret=FormattedCaret(raw,text,box.CaretIndex);formatting=true;box.BeginChange();try{box.SelectAll();box.SelectedText=text;box.Select(caret,0);}finally{box.EndChange();formatting=false;}}job.Time=box.Text.Trim();UpdateFooter();};
   // With no selection and no modifier, Backspace just after a colon and Delete just before one
   // only move the caret across the colon, so separators are never deleted alone.
   box.PreviewKeyDown+=delegate(object sender,KeyEventArgs e){if(box.SelectionLength!=0||Keyboard.Modifiers!=ModifierKeys.None)return;int caret=box.CaretIndex;if(e.Key==Key.Back&&caret>0&&box.Text[caret-1]==':'){box.CaretIndex=caret-1;e.Handled=true;return;}if(e.Key==Key.Delete&&caret<box.Text.Length&&box.Text[caret]==':'){box.CaretIndex=caret+1;e.Handled=true;}};
   // Typing ":" in front of an existing colon steps over it, and typing it right after a colon is
   // swallowed, so "::" cannot appear.
   box.PreviewTextInput+=delegate(object sender,TextCompositionEventArgs e){if(e.Text!=":"||box.SelectionLength!=0)return;int caret=box.CaretIndex;if(caret<box.Text.Length&&box.Text[caret]==':'){box.CaretIndex=caret+1;e.Handled=true;return;}if(caret>0&&box.Text[caret-1]==':')e.Handled=true;};}
 /// <summary>
 /// Draws a month grid that sets plan.StartDate. month is a captured local changed by the arrow
 /// buttons, and draw is declared first so it can call itself to redraw.
 /// </summary>
 UIElement CalendarPicker()
  {StackPanel panel=Stack();panel.Margin=new Thickness(0,12,0,17);DateTime month=new DateTime(plan.StartDate.Year,plan.StartDate.Month,1);Action draw=null;
   draw=delegate{panel.Children.Clear();
    var header=Columns(GridLength.Auto,Star,GridLength.Auto);
    var previous=Button("‹",delegate{month=month.AddMonths(-1);draw();},false);
    previous.Padding=new Thickness(8,1,8,3);previous.FontSize=23;previous.BorderThickness=new Thickness(0);
    // Previous is disabled once the shown month is the current month, so earlier months cannot be
    // reached.
    previous.IsEnabled=month>new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);
    AutomationProperties.SetName(previous,"Previous month");At(header,previous,0);
    var title=Text(month.ToString("MMMM yyyy"),12,Ink);title.HorizontalAlignment=HorizontalAlignment.Center;title.VerticalAlignment=VerticalAlignment.Center;title.FontWeight=FontWeights.SemiBold;At(header,title,1);
    var next=Button("›",delegate{month=month.AddMonths(1);draw();},false);next.Padding=new Thickness(8,1,8,3);next.FontSize=23;next.BorderThickness=new Thickness(0);AutomationProperties.SetName(next,"Next month");At(header,next,2);panel.Children.Add(header);
    var calendar=new System.Windows.Controls.Primitives.UniformGrid{Columns=7,Rows=7,Margin=new Thickness(0,5,0,0)};
    foreach(var name in new[]{"M","T","W","T","F","S","S"}){var label=Text(name,10,Muted);label.HorizontalAlignment=HorizontalAlignment.Center;label.VerticalAlignment=VerticalAlignment.Center;calendar.Children.Add(label);}
    // Steps back to the Monday on or before the 1st: ((DayOfWeek+6)%7) counts days since Monday,
    // so a month starting on a Sunday (0) goes back 6 days.
    DateTime first=month.AddDays(-(((int)month.DayOfWeek+6)%7));
    // 42 cells give six full weeks, which with the seven header labels fill the 7×7 grid.
    for(int i=0;i<42;i++)
     {DateTime date=first.AddDays(i);var day=Button(date.Day.ToString(),delegate{plan.StartDate=date;if(date.Month!=month.Month)month=new DateTime(date.Year,date.Month,1);if(selectedDate!=null)selectedDate.Text=date.ToString("dddd, MMMM d");draw();UpdateFooter();},false);
      // Days before today are disabled, and today gets a one-pixel border.
      day.Padding=new Thickness(0);day.Height=25;day.Margin=new Thickness(1);day.FontSize=11;day.BorderThickness=new Thickness(date==DateTime.Today?1:0);day.BorderBrush=Teal;day.IsEnabled=date>=DateTime.Today;
      day.Background=date==plan.StartDate?Teal:Brushes.White;day.Foreground=date==plan.StartDate?Brushes.White:(date.Month==month.Month?Ink:Muted);
      AutomationProperties.SetName(day,date.ToString("dddd, dd MMMM yyyy"));calendar.Children.Add(day);}
    panel.Children.Add(calendar);};draw();return panel;}
 /// <summary>
 /// Backup pages get their own footer. During construction nothing is updated, and the Back button
 /// is hidden on all end-of-day pages.
 /// </summary>
 void UpdateFooter(){if(page=="Backup"){if(!constructing)UpdateBackupFooter();return;}if(constructing)return;Find<Button>("FooterBack").Visibility=Visibility.Collapsed;var title=Find<TextBlock>("FooterTitle");var detail=Find<TextBlock>("FooterDetail");var action=Find<Button>("FooterAction");
  // The review action stays disabled until at least one job is selected.
  if(page=="Schedule"){int selected=plan.Jobs.Count(j=>j.Selected);title.Text=selected+" task"+(selected==1?"":"s")+" selected  ·  "+ScheduleLogic.Describe(plan);detail.Text="Runs while "+plan.Account+" is signed in. You can close this app.";action.Content="Review schedule  →";action.IsEnabled=selected>0;
   // Lists the first run of each selected job at the current time and adds any start notice to
   // both the preview and the footer detail. Any exception while computing it is replaced by a
   // generic prompt, and with no job selected the list is replaced by a hint.
   if(summary!=null)try{var now=DateTime.Now;summary.Text=string.Join(Environment.NewLine,plan.Jobs.Where(j=>j.Selected).Select(j=>j.Label+"  ·  "+ScheduleLogic.FirstRun(plan,j,now).ToString("ddd d MMM, h:mm:ss tt")));string startNotice=ScheduleLogic.StartNotice(plan,now);if(startNotice.Length>0){summary.Text+=Environment.NewLine+Environment.NewLine+startNotice;detail.Text=startNotice;detail.Foreground=BrushOf("#946112");}else detail.Foreground=Muted;if(selected==0)summary.Text="Select a task to preview its next run.";}catch{summary.Text="Choose valid times and at least one day to preview the schedule.";}
  }else if(page=="Paths"){title.Text="Settings for this computer";detail.Text="Saved preferences take effect in Windows tasks after you review and save a schedule.";action.Content="Save preferences";action.IsEnabled=true;
  }else if(page=="Status"){title.Text="Windows Task Scheduler";detail.Text="A start request is not a completion result. Refresh after the program finishes.";action.Content="Refresh status";action.IsEnabled=true;
  }else{title.Text="Local history & backups";detail.Text="No internet connection is required.";action.Content="Open data folder";action.IsEnabled=true;}}
 /// <summary>
 /// One card per job. j copies the loop variable so each field's setter and getter target their own
 /// job.
 /// </summary>
 UIElement PathsPage(){var page=Stack();foreach(var job in plan.Jobs){var j=job;var card=Stack();var title=Text(j.Label,17,Ink);title.FontWeight=FontWeights.SemiBold;card.Children.Add(title);card.Children.Add(Hint("Windows task: \\"+j.Name));
   // PathField gets a setter and a getter so Browse starts from the current value rather than the
   // value at render time.
   card.Children.Add(PathField("PROGRAM (.EXE)",j.Executable,false,v=>j.Executable=v,()=>j.Executable));
   card.Children.Add(PathField("WORKING FOLDER",j.WorkingDirectory,true,v=>j.WorkingDirectory=v,()=>j.WorkingDirectory));
   // Arguments are stored exactly as typed, unlike paths and the account name, which are trimmed.
   var arguments=Stack();arguments.Margin=new Thickness(0,12,0,0);arguments.Children.Add(Label("ARGUMENTS"));var box=new TextBox{Text=j.Arguments};AutomationProperties.SetName(box,j.Label+" arguments");box.TextChanged+=delegate{j.Arguments=box.Text;};arguments.Children.Add(box);card.Children.Add(arguments);
   var wrapped=Card(card,new Thickness(22));wrapped.Margin=new Thickness(0,0,0,15);page.Children.Add(wrapped);}
  var setup=Stack();var setupTitle=Text("Windows account & power",17,Ink);setupTitle.FontWeight=FontWeights.SemiBold;setup.Children.Add(setupTitle);setup.Children.Add(Hint("Use the POS operator’s Windows account. It must stay signed in; locking the screen is fine. Tasks cannot run after sign-out or shutdown."));
  // The account name is stored trimmed; Review later resolves it to a SID.
  var account=new TextBox{Text=plan.Account,Margin=new Thickness(0,12,0,8)};account.TextChanged+=delegate{plan.Account=account.Text.Trim();};AutomationProperties.SetName(account,"POS Windows account");setup.Children.Add(account);
  setup.Children.Add(CheckOption("Wake this computer from sleep for scheduled tasks",plan.Wake,v=>plan.Wake=v));setup.Children.Add(CheckOption("Run missed tasks when the computer becomes available",plan.CatchUp,v=>plan.CatchUp=v));
  setup.Children.Add(Hint("Missed-run recovery may close the POS later than planned and may start related tasks together. Leave it off unless that behavior suits the store."));
  setup.Children.Add(CheckOption("Run POS programs with the highest privileges available to this account",plan.Highest,v=>plan.Highest=v));
  setup.Children.Add(Hint("The scheduler app always requests administrator access. The POS programs keep their normal permissions unless you select this option."));
  page.Children.Add(Card(setup,new Thickness(22)));return page;}
 /// <summary>
 /// Builds a labelled path box whose hint re-checks existence on every keystroke, as a directory or
 /// a file depending on directory.
 /// </summary>
 UIElement PathField(string label,string initial,bool directory,Action<string> changed,Func<string> current){var panel=Stack();panel.Margin=new Thickness(0,14,0,0);panel.Children.Add(Label(label));
  var row=Columns(Star,new GridLength(10),GridLength.Auto);var input=new TextBox{Text=initial};AutomationProperties.SetName(input,label);
  var validity=Hint("");Action update=delegate{bool exists=directory?Directory.Exists(input.Text):File.Exists(input.Text);validity.Text=exists?"Found on this computer":"Not found on this computer";validity.Foreground=BrushOf(exists?"#087F75":"#A56A16");};
  // The setter receives the trimmed text, while the existence check uses the box text as typed.
  input.TextChanged+=delegate{changed(input.Text.Trim());update();};At(row,input,0);
  // Folders use the Windows Forms folder dialog, which is disposed, and files use the WPF open
  // dialog. The starting path is used only if the current value exists. Setting input.Text fires
  // TextChanged, which writes the choice back to the job.
  var browse=Button("Browse…",delegate{if(directory){using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Choose the POS working folder",SelectedPath=Directory.Exists(current())?current():"",ShowNewFolderButton=false})if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)input.Text=dialog.SelectedPath;}else{var dialog=new OpenFileDialog{Title="Choose the POS program",Filter="Windows programs (*.exe)|*.exe",CheckFileExists=true};if(File.Exists(current()))dialog.FileName=current();if(dialog.ShowDialog(Window)==true)input.Text=dialog.FileName;}},false);
  At(row,browse,2);panel.Children.Add(row);panel.Children.Add(validity);update();return panel;}
 CheckBox CheckOption(string label,bool value,Action<bool> changed){var box=new CheckBox{Content=Text(label,13,Ink),IsChecked=value,Margin=new Thickness(0,12,0,0)};box.Checked+=delegate{changed(true);};box.Unchecked+=delegate{changed(false);};return box;}
 /// <summary>
 /// A job with no snapshot gets a blank TaskSnapshot carrying only its name, so the card still
 /// renders. The pill colour checks State 4 first, then whether the task exists and is enabled.
 /// </summary>
 UIElement StatusPage(){var page=Stack();foreach(var jobNow in plan.Jobs){var j=jobNow;TaskSnapshot s;snapshots.TryGetValue(j.Name,out s);if(s==null)s=new TaskSnapshot{Name=j.Name};var card=Stack();var headerRow=Columns(Star,GridLength.Auto);var name=Text(j.Label,18,Ink);name.FontWeight=FontWeights.SemiBold;At(headerRow,name,0);var pill=new Border{Background=BrushOf(s.State==4?"#E1F2FF":(s.Exists&&s.Enabled?"#E1F4EC":"#EEF1F4")),CornerRadius=new CornerRadius(10),Padding=new Thickness(11,5,11,5),Child=Text(s.Status,11,Teal)};At(headerRow,pill,1);card.Children.Add(headerRow);
   // Dates from year 2000 or earlier are shown as having no value. A definition that cannot be
   // parsed shows its error message inside the card instead of breaking the page. Extra
   // diagnostics appear only for the POSClose and No WReg tasks.
   if(s.Exists){card.Children.Add(Hint("Next run: "+(s.NextRun.Year>2000?s.NextRun.ToString("ddd, dd MMM yyyy  h:mm:ss tt"):"No upcoming run")));card.Children.Add(Hint("Last run: "+(s.LastRun.Year>2000?s.LastRun.ToString("dd MMM yyyy  HH:mm:ss"):"Never")+"  ·  "+s.ResultText));try{var definition=ScheduleLogic.ReadDefinition(s.Xml);var job=definition.Jobs[0];card.Children.Add(Hint(job.Executable+" "+job.Arguments));card.Children.Add(Hint("Start in: "+job.WorkingDirectory+"  ·  Account: "+definition.Account));if(j.Name=="POSClose")card.Children.Add(Hint(PosDiagnostics.CloseResult(job.WorkingDirectory,s.LastRun)));if(j.Name=="No WReg")card.Children.Add(Hint(PosDiagnostics.RegisterState()));}catch(Exception ex){card.Children.Add(Hint(ex.Message));}
    // Run now is enabled under the same conditions RunNow checks again: the task is enabled and
    // State is neither 4 nor 2.
    var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,15,0,0)};var run=Button("Run now",delegate{RunNow(j.Name);},false);run.Margin=new Thickness(0,0,10,0);run.IsEnabled=s.Enabled&&s.State!=4&&s.State!=2;actions.Children.Add(run);
    // wasEnabled is captured at render time, so the button always asks for the opposite of what it
    // displayed.
    bool wasEnabled=s.Enabled;actions.Children.Add(Button(wasEnabled?"Pause task":"Resume task",delegate{Toggle(j.Name,!wasEnabled);},false));card.Children.Add(actions);
   }else card.Children.Add(Hint("No Windows task is installed under \\"+j.Name+". Select it on the Schedule page to create it."));
   var wrapped=Card(card,new Thickness(22));wrapped.Margin=new Thickness(0,0,0,15);page.Children.Add(wrapped);}
  // Opens the Task Scheduler snap-in through mmc.exe.
  var open=Button("Open Windows Task Scheduler",delegate{Process.Start(new ProcessStartInfo("mmc.exe","taskschd.msc"){UseShellExecute=true});},false);page.Children.Add(open);
  return page;}
 /// <summary>
 /// Re-reads the task from Windows instead of trusting snapshots. It then refuses in preview, for a
 /// missing or protected task, a paused or busy task, or a missing program or folder. POSClose also
 /// runs CheckBeforeManualClose against the live No WReg task. The confirmation defaults to No, and
 /// declining returns before the refresh. Show clears the notice, so the success notice is set
 /// after it.
 /// </summary>
 void RunNow(string name){if(preview)throw new InvalidOperationException("This preview is read-only. The production app requests administrator access.");using(var store=new WindowsTaskStore()){var current=store.Read(name);if(!current.Exists)throw new InvalidOperationException("Create this task first.");var blocked=ScheduleLogic.ReplacementProblem(current);if(blocked!=null)throw new InvalidOperationException(blocked);if(!current.Enabled||current.State==4||current.State==2)throw new InvalidOperationException("This task is paused or already running.");var definition=ScheduleLogic.ReadDefinition(current.Xml);var job=definition.Jobs[0];if(!File.Exists(job.Executable)||!Directory.Exists(job.WorkingDirectory))throw new InvalidOperationException("The installed task’s program or working folder is missing. Update Program paths, then save the schedule.");if(name=="POSClose")PosDiagnostics.CheckBeforeManualClose(store.Read("No WReg"));if(MessageBox.Show(Window,"Run "+name+" immediately?\n\n"+job.Executable+" "+job.Arguments+"\n\nThis may close a POS session or start end-of-day processing. Ensure the store is ready.","Run task now",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;store.Run(name);LocalData.Log("Run requested: "+name);}Refresh();Show("Status");Notice("Start requested for "+name+". Refresh status after it finishes to check the result.",true);}
 /// <summary>
 /// Rejects the change in preview, for a task that has disappeared, or for one that
 /// ReplacementProblem protects.
 /// </summary>
 void Toggle(string name,bool enabled){if(preview)throw new InvalidOperationException("This preview is read-only.");using(var store=new WindowsTaskStore()){var current=store.Read(name);if(!current.Exists)throw new InvalidOperationException("The task no longer exists.");var blocked=ScheduleLogic.ReplacementProblem(current);if(blocked!=null)throw new InvalidOperationException(blocked);
    // Keeps an order between the tasks: No WReg cannot be paused while POSClose is still enabled.
    if(name=="No WReg"&&!enabled&&store.Read("POSClose").Enabled)throw new InvalidOperationException("Pause POS Close first so it cannot run while No WReg is paused.");
    // Resuming POSClose re-checks SchedulePrerequisite against live snapshots of both tasks. The
    // parsed job is renamed POSClose so the check finds it under that key.
    if(name=="POSClose"){if(enabled){var definition=ScheduleLogic.ReadDefinition(current.Xml);definition.Jobs[0].Name="POSClose";var registerTask=store.Read("No WReg");var related=new Dictionary<string,TaskSnapshot>{{"No WReg",registerTask},{"POSClose",current}};var problem=PosDiagnostics.SchedulePrerequisite(definition,related);if(problem!=null)throw new InvalidOperationException(problem);}}
    // Only resuming asks for confirmation, defaulting to No; pausing applies at once and is
    // logged.
    if(enabled&&MessageBox.Show(Window,"Resume "+name+"? Its saved schedule will become active. If missed-run recovery is enabled, it may run soon.","Resume task",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;store.SetEnabled(name,enabled);LocalData.Log((enabled?"Resumed: ":"Paused: ")+name);}Refresh();Show("Status");Notice(name+(enabled?" resumed.":" paused. Any current run can still finish."),true);}
 /// <summary>
 /// Writes only local preferences; installed Windows tasks change only when a schedule is reviewed
 /// and saved.
 /// </summary>
 void SavePreferences(){if(preview)throw new InvalidOperationException("This preview is read-only.");LocalData.Save(plan);LocalData.Log("Program preferences saved.");Notice("Preferences saved. Review and save a schedule to apply them to Windows tasks.",true);}
 /// <summary>
 /// Works on a copy of plan and a fresh copy of snapshots, with one fixed reviewTime for both the
 /// displayed first runs and the later check. Validation, prerequisite and account-SID problems are
 /// all collected and thrown together, joined by blank lines.
 /// </summary>
 void Review(){var proposed=plan.Copy();Refresh();var currentSnapshots=new Dictionary<string,TaskSnapshot>(snapshots);var reviewTime=DateTime.Now;var problems=ScheduleLogic.Validate(proposed,currentSnapshots,reviewTime,true);var relationProblem=PosDiagnostics.SchedulePrerequisite(proposed,currentSnapshots);if(relationProblem!=null)problems.Add(relationProblem);string sid="";try{sid=SessionAccount.Sid(proposed.Account);}catch(Exception ex){problems.Add(ex.Message);}if(problems.Count>0)throw new InvalidOperationException(string.Join("\n\n",problems));
  // The dialog shares the main window's resources so the Primary button style resolves.
  var dialog=new Window{Title="Review closing schedule",Owner=Window,WindowStartupLocation=WindowStartupLocation.CenterOwner,Width=770,Height=Math.Min(760,SystemParameters.WorkArea.Height-60),MinHeight=500,Background=BrushOf("#F4F6F8"),FontFamily=Window.FontFamily,FontSize=13,Foreground=Ink,ShowInTaskbar=false,ResizeMode=ResizeMode.CanResize};dialog.Resources=Window.Resources;
  var outer=new DockPanel{Margin=new Thickness(25)};var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};DockPanel.SetDock(buttons,Dock.Bottom);
  var cancel=new Button{Content="Back to editing",Margin=new Thickness(0,0,10,0)};cancel.Click+=delegate{dialog.DialogResult=false;};buttons.Children.Add(cancel);
  // In preview the apply button is disabled, so the dialog can only be cancelled.
  var apply=new Button{Content=preview?"Read-only preview":"Save "+proposed.Jobs.Count(j=>j.Selected)+" task(s)",Style=(Style)Window.FindResource("Primary"),IsEnabled=!preview};apply.Click+=delegate{dialog.DialogResult=true;};buttons.Children.Add(apply);outer.Children.Add(buttons);
  var content=Stack();content.Children.Add(Text("Your closing schedule",25,Ink));content.Children.Add(Hint(ScheduleLogic.Describe(proposed)+"  ·  "+TimeZoneInfo.Local.DisplayName));content.Children.Add(Hint("Runs as "+proposed.Account+" while signed in. "+(proposed.Highest?"Highest available privileges.":"Normal program privileges.")));
  content.Children.Add(Hint("Wake from sleep: "+(proposed.Wake?"on":"off")+"  ·  Missed-run recovery: "+(proposed.CatchUp?"on":"off")));string startNotice=ScheduleLogic.StartNotice(proposed,reviewTime);if(startNotice.Length>0)content.Children.Add(new Border{Background=BrushOf("#FFF3D9"),CornerRadius=new CornerRadius(8),Padding=new Thickness(13),Margin=new Thickness(0,14,0,0),Child=Text(startNotice,13,BrushOf("#78571B"))});
  // Each selected job is labelled UPDATE when its task exists and CREATE otherwise.
  foreach(var j in proposed.Jobs.Where(x=>x.Selected)){var c=Stack();var title=Text((currentSnapshots[j.Name].Exists?"UPDATE":"CREATE")+"  ·  "+j.Label,16,Ink);title.FontWeight=FontWeights.SemiBold;c.Children.Add(title);
   c.Children.Add(Hint("First run: "+ScheduleLogic.FirstRun(proposed,j,reviewTime).ToString("dddd, dd MMM yyyy  h:mm:ss tt")));
   c.Children.Add(Hint("Windows task: \\"+j.Name+"\nProgram: "+j.Executable+"\nArguments: "+j.Arguments+"\nStart in: "+j.WorkingDirectory));
   //show the exact old definition so an unexpected task cannot be replaced silently
   if(currentSnapshots[j.Name].Exists)try{var old=ScheduleLogic.ReadDefinition(currentSnapshots[j.Name].Xml);c.Children.Add(Hint("Replaces: "+ScheduleLogic.Describe(old)+" at "+old.Jobs[0].Time+" · "+old.Account+(currentSnapshots[j.Name].Enabled?"":" · currently paused (will be enabled)")));}catch{}
   var card=Card(c,new Thickness(17));card.Margin=new Thickness(0,15,0,0);content.Children.Add(card);}
  content.Children.Add(Hint("Only selected tasks will be created or updated. Existing definitions are backed up before changes. These timers do not wait for earlier tasks to finish."));if(proposed.CatchUp)content.Children.Add(Hint("Missed-run recovery is on: tasks can run later than planned, possibly together."));
  outer.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});dialog.Content=outer;
  // Closing or choosing Back to editing returns without touching Windows.
  if(dialog.ShowDialog()!=true)return;
  // Recomputes each first run at the moment of confirmation. A daily job reviewed at 23:27 for
  // 23:28 and confirmed at 23:29 now first runs a day later, so saving is refused.
  if(proposed.Jobs.Where(j=>j.Selected).Any(j=>ScheduleLogic.FirstRun(proposed,j,reviewTime)!=ScheduleLogic.FirstRun(proposed,j,DateTime.Now)))throw new InvalidOperationException("A scheduled time passed while the review was open. Review the schedule again to confirm the new first run.");
  // Applies the proposal with the resolved SID and the local data root, then logs the saved names
  // and re-reads each task to record its next run and state.
  using(var store=new WindowsTaskStore()){var result=ScheduleService.Apply(store,proposed,currentSnapshots,sid,LocalData.Root,DateTime.Now,true);LocalData.Log("Saved tasks: "+string.Join(", ",result.Names)+". Backup: "+result.BackupDirectory);foreach(var n in result.Names){var created=store.Read(n);LocalData.Log("Next run for "+n+": "+created.NextRun.ToString("yyyy-MM-dd HH:mm:ss")+"; state="+created.Status);}}
  // Preferences are saved after the tasks. A failure here does not undo the tasks; it is logged
  // and turns the success notice into a warning.
  string preferenceWarning="";try{LocalData.Save(proposed);}catch(Exception ex){preferenceWarning=" Tasks are saved, but preferences could not be saved: "+ex.Message;LocalData.Log(preferenceWarning);}Refresh();Show("Status");Notice("Schedule saved to Windows. You can close this app; keep the POS Windows account signed in."+preferenceWarning,preferenceWarning.Length==0);}
 UIElement HelpPage(){var page=Stack();var guidance=Stack();guidance.Children.Add(Text("A simple customer setup",18,Ink));
  guidance.Children.Add(Hint("1. Open Program paths and confirm each .exe and working folder.\n2. Set the customer’s signed-in POS Windows account.\n3. Choose tasks, business date, repeat pattern and times.\n4. Review and save. Check Task status after the first scheduled run."));
  guidance.Children.Add(Hint("Suggested times from the original helper: No WReg 23:28, POS Close 23:32, EOD 23:50. Adjust them to finish after the store’s last sale and allow each program to complete."));
  guidance.Children.Add(Hint("For a midnight crossing, use Next day on the later steps. A daily or weekly sequence already started today moves together to the next eligible business date. One-time schedules must be in the future."));
  guidance.Children.Add(Hint("Windows 10 and 11 desktop editions, including Pro and LTSC/LTSB, are the compatibility target. Uses the built-in .NET Framework and Windows Task Scheduler. Local administrator access is required; organizational policy can restrict scheduling."));
  guidance.Children.Add(Hint("The PC must be powered on. Sleep wake-up depends on hardware and power settings. Programs must support the customer’s Windows version. Changing the system time zone changes these local-time schedules; review them after a clock or time-zone change."));
  guidance.Children.Add(Hint("The app does not bundle or modify the POS programs. Run now starts the installed Windows task, using its saved paths. A zero exit code is the program’s reported result; verify the customer’s EOD reports during deployment."));
  guidance.Children.Add(Hint("Existing custom tasks with extra triggers, different sign-in methods or unrelated programs are protected from replacement. Manage those through Windows Task Scheduler."));
  page.Children.Add(Card(guidance,new Thickness(22)));
  // Shows the last 35 lines of Activity.log in their original order, or the read error's message
  // if reading fails.
  var log=Stack();log.Children.Add(Text("Recent activity",18,Ink));string file=Path.Combine(LocalData.Root,"Activity.log");string text="No changes have been recorded on this computer yet.";try{if(File.Exists(file))text=string.Join(Environment.NewLine,File.ReadLines(file).Reverse().Take(35).Reverse().ToArray());}catch(Exception ex){text=ex.Message;}
  var box=new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MinHeight=130,MaxHeight=240,Margin=new Thickness(0,12,0,0),FontSize=11};log.Children.Add(box);
  log.Children.Add(Hint("Preferences, logs and task XML backups are stored locally:\n"+LocalData.Root));var logCard=Card(log,new Thickness(22));logCard.Margin=new Thickness(0,16,0,0);page.Children.Add(logCard);return page;}
 /// <summary>
 /// Creates the data folder first so Explorer always has a folder to open.
 /// </summary>
 void OpenData(){Directory.CreateDirectory(LocalData.Root);Process.Start(new ProcessStartInfo("explorer.exe","\""+LocalData.Root+"\""){UseShellExecute=true});}
 /// <summary>
 /// From the first step, or from a section outside the wizard (index -1), Back goes to Overview.
 /// </summary>
 void BackupPreviousStep(){var i=Array.IndexOf(BackupSteps,backupSection);OpenBackupSection(i>0?BackupSteps[i-1]:"Overview");}
 /// <summary>
 /// Starts from defaults and moves the default start date to tomorrow once it is 00:15 or later. A
 /// saved config replaces the defaults only outside preview, and a load failure keeps the defaults
 /// and records a warning. savedCustomerName is set only when a config file exists and loaded
 /// cleanly.
 /// </summary>
 void InitBackup(){backupPlan=BackupPlan.Defaults();if(DateTime.Today.AddMinutes(15)<=DateTime.Now)backupPlan.StartDate=DateTime.Today.AddDays(1);if(!preview&&File.Exists(BackupPlan.ConfigPath(BackupTasks.Root))){try{backupPlan=BackupPlan.Load(BackupTasks.Root);}catch(Exception ex){backupLoadWarning=ex.Message+" Your existing settings have not been replaced.";}}backupKeepText=backupPlan.KeepCount.ToString(CultureInfo.InvariantCulture);savedCustomerName=!preview&&backupLoadWarning.Length==0&&File.Exists(BackupPlan.ConfigPath(BackupTasks.Root))?backupPlan.ClientName:null;RefreshBackupTask();Find<Button>("EodWorkspaceTab").Click+=delegate{if(!backupBusy)Guard(delegate{Show("Schedule");});};Find<Button>("BackupWorkspaceTab").Click+=delegate{if(!backupBusy)Guard(delegate{Show("Backup");});};
    // Cancels closing while backup or Google work is still running.
    Window.Closing+=delegate(object sender,System.ComponentModel.CancelEventArgs e){if(backupBusy){e.Cancel=true;Notice("Please wait for the current backup or Google connection to finish before closing this window.",false);}};}
 /// <summary>
 /// Returns quietly if the layout lacks either tab button. The active tab gets the tinted
 /// background and the thicker border.
 /// </summary>
 void SetWorkspaceTabState(bool backup){var eod=Find<Button>("EodWorkspaceTab");var pennylane=Find<Button>("BackupWorkspaceTab");if(eod==null||pennylane==null)return;eod.Background=BrushOf(backup?"#FFFFFF":"#E3F3EF");eod.BorderBrush=BrushOf(backup?"#D5E0E5":"#63B8A8");pennylane.Background=BrushOf(backup?"#EEF0FF":"#FFFFFF");pennylane.BorderBrush=BrushOf(backup?"#A0AAE0":"#D5E0E5");eod.BorderThickness=new Thickness(backup?1:2);pennylane.BorderThickness=new Thickness(backup?2:1);}
 static Border BackupCard(UIElement body){var card=Card(body,new Thickness(19));card.Margin=new Thickness(0,0,0,16);return card;}
 static TextBlock BackupHeading(string text){var block=Text(text,17,Ink);block.FontWeight=FontWeights.SemiBold;return block;}
 Button BackupButton(string text,Action action,bool primary){var button=Button(text,action,primary);button.Padding=new Thickness(12,8,12,8);button.Margin=new Thickness(0,0,8,8);return button;}
 /// <summary>
 /// Guard for every backup action that writes or starts work: refuses in preview and while another
 /// operation runs.
 /// </summary>
 void EnsureBackupEditable(){if(preview)throw new InvalidOperationException("This is a read-only preview. Open the production app to save schedules, make backups, or connect Google Drive.");if(backupBusy)throw new InvalidOperationException("Please wait for the current operation to finish.");}
 /// <summary>
 /// Falls back to the machine name only while backupPlan does not exist yet.
 /// </summary>
 void UpdateCustomerHeader(){string name=backupPlan==null?Environment.MachineName:backupPlan.ClientName;Find<TextBlock>("MachineLabel").Text="Customer: "+(string.IsNullOrWhiteSpace(name)?"Choose a name":name)+"  ·  Change";}
 /// <summary>
 /// Saves only the customer name. The rebuild then shows it as saved, because savedCustomerName now
 /// matches.
 /// </summary>
 void SaveBackupCustomer(){EnsureBackupEditable();BackupTasks.SaveCustomerName(backupPlan.ClientName);savedCustomerName=backupPlan.ClientName;BackupRefresh();Notice("Customer name saved: "+savedCustomerName+". New backups will use this name.",true);}
 /// <summary>
 /// Clears any earlier warning. In preview the snapshot is never read, and a read failure clears it
 /// and stores the message for the footer.
 /// </summary>
 void RefreshBackupTask(){backupTaskWarning="";if(preview)return;try{backupTaskSnapshot=BackupTasks.Read();}catch(Exception ex){backupTaskSnapshot=null;backupTaskWarning="Saved schedule status could not be read: "+ex.Message;}}
 /// <summary>
 /// Rebuilds only when the Backup page is showing, so it is harmless from other pages.
 /// </summary>
 void BackupRefresh(){RefreshBackupTask();if(page=="Backup")Show("Backup");}
 /// <summary>
 /// Skips paths already listed, ignoring case, so "C:\PLM" and "c:\plm" count as one source.
 /// </summary>
 void AddBackupSources(IEnumerable<string> paths){foreach(string path in paths)if(!backupPlan.Sources.Contains(path,StringComparer.OrdinalIgnoreCase))backupPlan.Sources.Add(path);DrawBackupSources();UpdateBackupFooter();}
 /// <summary>
 /// Does nothing unless the Files view is showing. position fixes each row's index. Removing a row
 /// redraws the list because every later index shifts down. Edits are stored trimmed.
 /// </summary>
 void DrawBackupSources(){if(backupSources==null)return;backupSources.Children.Clear();if(backupPlan.Sources.Count==0)backupSources.Children.Add(Hint("No sources added yet. Choose a file or folder above."));for(int i=0;i<backupPlan.Sources.Count;i++){int position=i;var row=Columns(Star,new GridLength(7),new GridLength(32));row.Margin=new Thickness(0,0,0,7);var path=new TextBox{Text=backupPlan.Sources[position],FontSize=12,Padding=new Thickness(8,5,8,5),ToolTip=backupPlan.Sources[position]};AutomationProperties.SetName(path,"Backup source "+(position+1));path.TextChanged+=delegate{backupPlan.Sources[position]=path.Text.Trim();path.ToolTip=path.Text;UpdateBackupFooter();};At(row,path,0);var remove=Button("×",delegate{backupPlan.Sources.RemoveAt(position);DrawBackupSources();UpdateBackupFooter();},false);remove.FontSize=17;remove.Padding=new Thickness(4);remove.ToolTip="Remove this source";AutomationProperties.SetName(remove,"Remove backup source "+(position+1));At(row,remove,2);backupSources.Children.Add(row);}}
 /// <summary>
 /// Same formatting and colon handling as BindTimeEntry, but writes to backupPlan.Time and
 /// refreshes the backup footer.
 /// </summary>
 void BindBackupTime(TextBox box){bool formatting=false;
  box.TextChanged+=delegate{if(formatting)return;string raw=box.Text,text=FormatTypedTime(raw);if(raw!=text){int caret=FormattedCaret(raw,text,box.CaretIndex);formatting=true;box.BeginChange();try{box.SelectAll();box.SelectedText=text;box.Select(caret,0);}finally{box.EndChange();formatting=false;}}backupPlan.Time=box.Text.Trim();UpdateBackupFooter();};
  box.PreviewKeyDown+=delegate(object sender,KeyEventArgs e){if(box.SelectionLength!=0||Keyboard.Modifiers!=ModifierKeys.None)return;int caret=box.CaretIndex;if(e.Key==Key.Back&&caret>0&&box.Text[caret-1]==':'){box.CaretIndex=caret-1;e.Handled=true;return;}if(e.Key==Key.Delete&&caret<box.Text.Length&&box.Text[caret]==':'){box.CaretIndex=caret+1;e.Handled=true;}};
  box.PreviewTextInput+=delegate(object sender,TextCompositionEventArgs e){if(e.Text!=":"||box.SelectionLength!=0)return;int caret=box.CaretIndex;if(caret<box.Text.Length&&box.Text[caret]==':'){box.CaretIndex=caret+1;e.Handled=true;return;}if(caret>0&&box.Text[caret-1]==':')e.Handled=true;};}
 /// <summary>
 /// The setup panel is shown only while Google uploads are on. The checkbox toggles it in place
 /// without rebuilding the page.
 /// </summary>
 UIElement BackupGoogleCard(){var body=Stack();body.Children.Add(BackupHeading("Add a Google Drive copy"));
 var setup=Stack();setup.Visibility=backupPlan.GoogleEnabled?Visibility.Visible:Visibility.Collapsed;
 body.Children.Add(CheckOption("Yes, upload each completed backup to Google Drive",backupPlan.GoogleEnabled,delegate(bool value){backupPlan.GoogleEnabled=value;setup.Visibility=value?Visibility.Visible:Visibility.Collapsed;UpdateBackupFooter();}));
 // The connection summary is read again on every render, so it reflects the latest import, connect
 // or disconnect.
 string summary=preview?"Connect your Google account in the production app.":GoogleDrive.GetConnectionSummary(BackupTasks.Root);
 setup.Children.Add(Hint(summary));setup.Children.Add(Hint("First-time setup: import the Google setup JSON provided by your installer, then connect your Google account."));
 // After importing the client JSON, the page is rebuilt so the summary shows the new setup state.
 var row=new WrapPanel{Margin=new Thickness(0,12,0,0)};var import=BackupButton("Import Google setup",delegate{EnsureBackupEditable();var dialog=new OpenFileDialog{Title="Choose your Google Desktop OAuth client JSON",Filter="Google client JSON (*.json)|*.json",CheckFileExists=true};if(dialog.ShowDialog(Window)!=true)return;GoogleDrive.ImportClient(dialog.FileName,BackupTasks.Root);BackupRefresh();Notice("Google desktop app setup imported. Select Connect Google Drive to sign in.",true);},false);import.IsEnabled=!preview;row.Children.Add(import);
 // Connecting runs on a background thread through BeginBackupWork, with its progress messages
 // shown in the work panel.
 var connect=BackupButton("Connect Google Drive",delegate{EnsureBackupEditable();BeginBackupWork("Opening Google sign-in…",delegate(Action<string> progress){return GoogleDrive.Connect(BackupTasks.Root,progress);});},false);connect.IsEnabled=!preview;row.Children.Add(connect);
 // Disconnect is offered only outside preview while a connection exists, and asks first,
 // defaulting to No.
 if(!preview&&GoogleDrive.IsConnected(BackupTasks.Root))row.Children.Add(BackupButton("Disconnect",delegate{EnsureBackupEditable();if(MessageBox.Show(Window,"Disconnect Google Drive from this app? Local backups stay available. Reconnect before the next Google upload.","Disconnect Google Drive",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;GoogleDrive.Disconnect(BackupTasks.Root);BackupRefresh();Notice("Google Drive disconnected from this app.",true);},false));
 setup.Children.Add(row);setup.Children.Add(Hint("Local copies are kept if an upload fails. Google copies stay in Drive until you remove them; the copies-to-keep setting applies locally."));
 body.Children.Add(setup);
 return BackupCard(body);}
 /// <summary>
 /// Shows at most the first six history entries, none in preview. Completed, Local complete and any
 /// other status each get their own colour. Start times from year 2000 or earlier are labelled as
 /// an activity record.
 /// </summary>
 UIElement BackupHistoryCard(){var body=Stack();body.Children.Add(BackupHeading("Recent backups"));var history=preview?new List<BackupResult>():BackupEngine.History(BackupTasks.Root);if(history.Count==0)body.Children.Add(Hint("Your completed backups and any problems will appear here. A successful local backup means every archived file passed verification."));foreach(var result in history.Take(6)){var row=Stack();row.Margin=new Thickness(0,13,0,0);var title=Columns(Star,GridLength.Auto);At(title,Text(result.Started.Year>2000?result.Started.ToLocalTime().ToString("ddd d MMM yyyy · h:mm tt"):"Activity record",12,Ink),0);string statusColor=result.Status=="Completed"?"#087F75":(result.Status=="Local complete"?"#806616":"#A64936");At(title,Text(result.Status,12,BrushOf(statusColor)),1);row.Children.Add(title);row.Children.Add(Hint(result.Message));if(result.FileCount>0)row.Children.Add(Hint(result.FileCount+" files · "+BackupSize(result.Bytes)+(result.LocalRetained?" · Local copy retained":" · Local copy not retained")));
 // Show ZIP appears only when the local copy was retained and the file is still there; "/select,"
 // makes Explorer highlight the file.
 if(result.LocalRetained&&File.Exists(result.ArchivePath)){var archive=result.ArchivePath;var path=Hint(archive);path.FontSize=11;row.Children.Add(path);row.Children.Add(BackupButton("Show ZIP",delegate{Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+archive+"\""){UseShellExecute=true});},false));}
 body.Children.Add(row);}
 if(!preview)body.Children.Add(BackupButton("Open backup activity folder",delegate{Directory.CreateDirectory(BackupTasks.Root);Process.Start(new ProcessStartInfo("explorer.exe","\""+BackupTasks.Root+"\""){UseShellExecute=true});},false));
 return BackupCard(body);}
 /// <summary>
 /// Uses 1024-based units with up to two decimals: 1536 gives "1.5 KB" and 5368709120 gives "5 GB".
 /// </summary>
 static string BackupSize(long bytes){if(bytes>=1024L*1024*1024)return (bytes/(1024.0*1024*1024)).ToString("0.##")+" GB";if(bytes>=1024L*1024)return (bytes/(1024.0*1024)).ToString("0.##")+" MB";if(bytes>=1024L)return (bytes/1024.0).ToString("0.##")+" KB";return bytes+" bytes";}
 /// <summary>
 /// Parses the time with invariant 24-hour formats. Once returns the start date and time even if it
 /// has passed, leaving callers to check. Weekly needs a mask from 1 to 127. Otherwise the
 /// candidate moves forward a day at a time until it is in the future and on an allowed day; a
 /// Monday-only mask (2) with a Saturday start gives the following Monday.
 /// </summary>
 DateTime BackupFirstRun(BackupPlan proposed){DateTime time;if(!DateTime.TryParseExact(proposed.Time,new[]{"H:mm","HH:mm","H:mm:ss","HH:mm:ss"},CultureInfo.InvariantCulture,DateTimeStyles.None,out time))throw new InvalidOperationException("Enter a valid backup time.");DateTime candidate=proposed.StartDate.Date.Add(time.TimeOfDay);if(proposed.Frequency=="Once")return candidate;if(proposed.Frequency=="Weekly"&&(proposed.WeekDays<1||proposed.WeekDays>127))throw new InvalidOperationException("Choose at least one weekday.");while(candidate<=DateTime.Now||(proposed.Frequency=="Weekly"&&(proposed.WeekDays&(1<<(int)candidate.DayOfWeek))==0))candidate=candidate.AddDays(1);return candidate;}
 /// <summary>
 /// Fills the footer in three passes. The first sets the generic text and next-run preview, with
 /// parse or weekday errors shown in warning colour. The second, outside preview, replaces the
 /// detail with the saved task's state. The third, on wizard steps, replaces the title, detail and
 /// action with step text. backupNext is updated on every pass that reaches the preview.
 /// </summary>
 void UpdateBackupFooter(){if(page!="Backup"||backupPlan==null)return;var title=Find<TextBlock>("FooterTitle");var detail=Find<TextBlock>("FooterDetail");var action=Find<Button>("FooterAction");int stepIndex=Array.IndexOf(BackupSteps,backupSection);Find<Button>("FooterBack").Visibility=stepIndex>=0?Visibility.Visible:Visibility.Collapsed;Find<Button>("FooterBack").IsEnabled=!backupBusy;title.Text=backupPlan.Sources.Count+" source"+(backupPlan.Sources.Count==1?"":"s")+" · "+(backupPlan.GoogleEnabled?"Local + Google Drive":"Local backup");detail.Foreground=Muted;detail.Text="Follow the setup steps to check your backup settings.";action.Content=backupSection=="Activity"?"Back to overview":(backupTaskSnapshot!=null&&backupTaskSnapshot.Exists?"Edit backup setup →":"Set up backup →");action.IsEnabled=!backupBusy;try{DateTime next=BackupFirstRun(backupPlan);string schedule="Next planned backup: "+next.ToString("ddd d MMM, h:mm:ss tt");if(backupNext!=null)backupNext.Text=schedule;if(backupPlan.Frequency=="Once"&&next<=DateTime.Now){detail.Text="This one-time backup is in the past. Choose a future date and time.";detail.Foreground=BrushOf("#946112");}else detail.Text=schedule+". The app can be closed.";}catch(Exception ex){if(backupNext!=null)backupNext.Text=ex.Message;detail.Text=ex.Message;detail.Foreground=BrushOf("#946112");}
  // The saved-task state takes priority over the planned-run text: a read warning first, then no
  // task, a paused task, or the task's own next run.
  if(!preview){if(backupTaskWarning.Length>0){detail.Text=backupTaskWarning;detail.Foreground=BrushOf("#946112");}else if(backupTaskSnapshot==null||!backupTaskSnapshot.Exists)detail.Text="No saved schedule yet. Start setup to choose your settings.";else if(!backupTaskSnapshot.Enabled)detail.Text="Saved schedule is paused. Resume it in Schedule, or review your changes.";else detail.Text="Saved next run: "+(backupTaskSnapshot.NextRun.Year>2000?backupTaskSnapshot.NextRun.ToString("ddd d MMM, h:mm tt"):"none")+". Review to apply changes.";}
  // The last step's action reads "Review backup schedule" or "Skip Google Drive" depending on
  // GoogleEnabled; step 2 (index 1) reads "Next: Storage & copies →".
  if(stepIndex>=0){title.Text="Step "+(stepIndex+1)+" of "+BackupSteps.Length+" · "+BackupStepLabels[stepIndex];detail.Foreground=Muted;detail.Text=new[]{"Check the name for these backups, then continue.","All selected folders and files go into one ZIP.","Choose where to save and how many copies to keep.","Confirm the date, time and repeat pattern.","Google Drive is optional. You can keep backups local."}[stepIndex];action.Content=stepIndex>=BackupSteps.Length-1?(backupPlan.GoogleEnabled?"Review backup schedule →":"Skip Google Drive →"):"Next: "+(stepIndex==0?"Files":(stepIndex==1?"Storage & copies":(stepIndex==2?"Backup schedule":"Google Drive")))+" →";}}
 /// <summary>
 /// NumberStyles.None rejects signs and whitespace, so " 7" or "-1" fail here. KeepCount is written
 /// into backupPlan before copying, and validation and the Google check run on the copy.
 /// </summary>
 BackupPlan BackupProposal(){int keep;if(!int.TryParse(backupKeepText,NumberStyles.None,CultureInfo.InvariantCulture,out keep))throw new InvalidOperationException("Enter the number of completed local backups to keep, such as 7.");backupPlan.KeepCount=keep;var proposed=backupPlan.Copy();BackupEngine.Validate(proposed,!preview);if(proposed.GoogleEnabled&&!preview&&!GoogleDrive.IsConnected(BackupTasks.Root))throw new InvalidOperationException("Connect Google Drive before enabling Google uploads, or turn off Google uploads to use local backups.");return proposed;}
 /// <summary>
 /// A scheduled one-time backup whose time has passed is refused before the dialog opens. The
 /// method returns true only when Save or Start is chosen.
 /// </summary>
 bool ReviewBackup(BackupPlan proposed,bool scheduled){DateTime first=BackupFirstRun(proposed);if(scheduled&&proposed.Frequency=="Once"&&first<=DateTime.Now)throw new InvalidOperationException("Choose a future date and time for this one-time backup.");
  var dialog=new Window{Title=scheduled?"Review backup schedule":"Review backup now",Owner=Window,Width=680,Height=Math.Min(700,SystemParameters.WorkArea.Height-70),WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=BrushOf("#F4F6F8"),FontFamily=Window.FontFamily,FontSize=13,Foreground=Ink,ShowInTaskbar=false};dialog.Resources=Window.Resources;
  var outer=new DockPanel{Margin=new Thickness(25)};var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};DockPanel.SetDock(buttons,Dock.Bottom);
  var back=new Button{Content="Back to editing",Margin=new Thickness(0,0,10,0)};back.Click+=delegate{dialog.DialogResult=false;};buttons.Children.Add(back);
  var apply=new Button{Content=preview?"Read-only preview":(scheduled?"Save backup schedule":"Start backup"),Style=(Style)Window.FindResource("Primary"),IsEnabled=!preview};apply.Click+=delegate{dialog.DialogResult=true;};buttons.Children.Add(apply);
  outer.Children.Add(buttons);
  var content=Stack();content.Children.Add(Text(scheduled?"Your Pennylane backup schedule":"Ready to make a backup?",25,Ink));if(!string.IsNullOrWhiteSpace(proposed.ClientName))content.Children.Add(Hint(proposed.ClientName));content.Children.Add(Hint(scheduled?proposed.Frequency+" · First run: "+first.ToString("dddd, dd MMM yyyy · h:mm:ss tt"):"This starts immediately. Check that POS closing and EOD have finished."));content.Children.Add(Hint("Sources:\n"+string.Join("\n",proposed.Sources)));content.Children.Add(Hint("Local destination:\n"+proposed.Destination));content.Children.Add(Hint("Keep "+proposed.KeepCount+" completed local backups. Pending Google uploads are protected."));content.Children.Add(Hint(proposed.GoogleEnabled?"Google Drive: upload every completed backup. Failed uploads remain local for retry.":"Google Drive: off. Save locally only."));if(scheduled)content.Children.Add(Hint("Runs while "+proposed.Account+" is signed in. Wake from sleep: "+(proposed.Wake?"on":"off")+". Missed-run recovery: "+(proposed.CatchUp?"on":"off")+"."));
  content.Children.Add(Hint("Missing, locked or changing files cause a clear failure. Source files are never deleted by this backup."));outer.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});dialog.Content=outer;return dialog.ShowDialog()==true;}
 /// <summary>
 /// Overview leads into the first step and Activity goes back to Overview. Each step advances to
 /// the next one, and only the last step (Google Drive) opens the schedule review.
 /// </summary>
 void HandleBackupAction(){if(backupBusy)return;if(backupSection=="Overview"){OpenBackupSection("Customer");return;}if(backupSection=="Activity"){OpenBackupSection("Overview");return;}int index=Array.IndexOf(BackupSteps,backupSection);if(index>=0&&index<BackupSteps.Length-1){OpenBackupSection(BackupSteps[index+1]);return;}if(backupSection!="Google Drive")return;ReviewBackupSchedule();}
 /// <summary>
 /// Turns Google uploads off and rebuilds before reviewing, so the page shows them off even if the
 /// review is cancelled.
 /// </summary>
 void SkipBackupGoogle(){if(backupBusy)return;backupPlan.GoogleEnabled=false;BackupRefresh();ReviewBackupSchedule();}
 /// <summary>
 /// The first run is computed before the dialog and again after it; if the time passed in between,
 /// saving is refused. backupPlan becomes the saved copy, and the load warning is cleared because
 /// valid settings are now stored.
 /// </summary>
 void ReviewBackupSchedule(){var proposed=BackupProposal();var reviewedFirstRun=BackupFirstRun(proposed);if(!ReviewBackup(proposed,true))return;EnsureBackupEditable();if(reviewedFirstRun!=BackupFirstRun(proposed))throw new InvalidOperationException("The planned backup time passed while this review was open. Review again to confirm the new first run.");DateTime next=BackupTasks.SaveSchedule(proposed);backupPlan=proposed;
  savedCustomerName=proposed.ClientName;backupLoadWarning="";BackupRefresh();Notice("Backup schedule saved. Next run: "+next.ToString("ddd, dd MMM yyyy · h:mm:ss tt")+". Keep the Windows account signed in; you can close this app.",true);}
 /// <summary>
 /// Only Completed, Local complete and Cloud verified count as success. Any other status throws on
 /// the worker thread and is shown as a warning notice.
 /// </summary>
 void BackupRunNow(){EnsureBackupEditable();var proposed=BackupProposal();if(!ReviewBackup(proposed,false))return;BeginBackupWork("Backup in progress",delegate(Action<string> progress){var result=BackupTasks.RunNow(proposed,progress);if(result.Status!="Completed" && result.Status!="Local complete" && result.Status!="Cloud verified")throw new InvalidOperationException(result.Message);return result.Status+": "+result.Message;});}
 /// <summary>
 /// Marks busy and disables controls on the UI thread, then runs the work on the thread pool.
 /// Progress and completion are both marshalled back with BeginInvoke. BackupRefresh runs before
 /// Notice because the rebuild clears the notice. Results starting with Local complete, Cloud
 /// verified or Some uploads need attention are shown in warning colours.
 /// </summary>
 void BeginBackupWork(string initial,Func<Action<string>,string> work){EnsureBackupEditable();backupBusy=true;SetBackupBusyControls(true);Notice("",false);Find<TextBlock>("BackupWorkTitle").Text=initial;UpdateBackupProgress(initial);ThreadPool.QueueUserWorkItem(delegate{string final="";Exception failure=null;try{final=work(delegate(string message){Window.Dispatcher.BeginInvoke(new Action(delegate{UpdateBackupProgress(message);}));});}catch(Exception ex){failure=ex;}Window.Dispatcher.BeginInvoke(new Action(delegate{backupBusy=false;SetBackupBusyControls(false);BackupRefresh();if(failure!=null)Notice(failure.Message,false);else Notice(final,!final.StartsWith("Local complete:",StringComparison.OrdinalIgnoreCase)&&!final.StartsWith("Cloud verified:",StringComparison.OrdinalIgnoreCase)&&!final.StartsWith("Some uploads need attention",StringComparison.OrdinalIgnoreCase));}));});}
 /// <summary>
 /// Shows the full progress message as a tooltip in case the panel truncates it.
 /// </summary>
 void UpdateBackupProgress(string message){Find<TextBlock>("BackupWorkDetail").Text=message;Find<TextBlock>("BackupWorkDetail").ToolTip=message;Find<TextBlock>("FooterDetail").Text="Please keep this app open until the current operation finishes.";}
 /// <summary>
 /// Disables every way to navigate or start another action while busy, and shows the indeterminate
 /// work panel.
 /// </summary>
 void SetBackupBusyControls(bool busy){Find<ContentControl>("Body").IsEnabled=!busy;Find<Button>("EodWorkspaceTab").IsEnabled=!busy;Find<Button>("BackupWorkspaceTab").IsEnabled=!busy;Find<Button>("CustomerNameButton").IsEnabled=!busy;foreach(Button button in nav.Values)button.IsEnabled=!busy;Find<Button>("FooterAction").IsEnabled=!busy;Find<Button>("FooterBack").IsEnabled=!busy;Find<Border>("BackupWorkPanel").Visibility=busy?Visibility.Visible:Visibility.Collapsed;Find<ProgressBar>("BackupWorkBar").IsIndeterminate=busy;}
 /// <summary>
 /// Every section change rebuilds through BackupRefresh, which also re-reads the saved task.
 /// </summary>
 void OpenBackupSection(string section){backupSection=section;BackupRefresh();}
 static ScrollViewer BackupScroll(UIElement content){return new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(0,0,5,0)};}
 static Border SoftNote(string title,string detail,string tint){var p=Stack();var t=Text(title,13,Ink);t.FontWeight=FontWeights.SemiBold;p.Children.Add(t);p.Children.Add(Hint(detail));return new Border{Background=BrushOf(tint),CornerRadius=new CornerRadius(12),Padding=new Thickness(18),Child=p};}
 /// <summary>
 /// Clears backupSources and backupNext so only the view built now can set them. An unknown section
 /// falls back to Overview, and a load warning is shown again on every render.
 /// </summary>
 UIElement BackupPage(){if(backupPlan==null)InitBackup();backupSources=null;backupNext=null;var page=new Grid();UIElement section;
  switch(backupSection){case "Customer":section=BackupCustomerView();break;case "Files":section=BackupFilesView();break;case "Storage":section=BackupStorageView();break;case "Schedule":section=BackupScheduleView();break;case "Google Drive":section=BackupCloudView();break;case "Activity":section=BackupActivityView();break;default:backupSection="Overview";section=BackupOverviewView();break;}
  page.Children.Add(section);if(!string.IsNullOrEmpty(backupLoadWarning))Notice(backupLoadWarning,false);return page;}
 /// <summary>
 /// Builds the overview from the customer strip, a banner with the latest result, three metric
 /// buttons and the local and cloud destination cards.
 /// </summary>
 UIElement BackupOverviewView()
  {
   var welcome=Stack();
   var customerRow=Columns(Star,GridLength.Auto);
   var customerName=Text("Customer: "+(string.IsNullOrWhiteSpace(backupPlan.ClientName)?"Choose a name":backupPlan.ClientName),15,Ink);
   customerName.FontWeight=FontWeights.SemiBold;
   customerName.VerticalAlignment=VerticalAlignment.Center;
   customerName.TextWrapping=TextWrapping.NoWrap;
   customerName.TextTrimming=TextTrimming.CharacterEllipsis;
   At(customerRow,customerName,0);
   var customerButton=Button("Change customer",delegate{OpenBackupSection("Customer");},false);
   customerButton.Padding=new Thickness(12,7,12,7);
   At(customerRow,customerButton,1);
   var customerStrip=Card(customerRow,new Thickness(16,8,16,8));
   customerStrip.Margin=new Thickness(0,0,0,10);
   welcome.Children.Add(customerStrip);
   // The first history entry is treated as the latest result.
   var history=preview ? new List<BackupResult>() : BackupEngine.History(BackupTasks.Root);
   BackupResult last=history.FirstOrDefault();
   var hero=Columns(Star,new GridLength(20),GridLength.Auto);
   var heroText=Stack();
   var heroTag=Text("PENNYLANE BACKUP",10,BrushOf("#B9D3E9"));heroTag.FontWeight=FontWeights.SemiBold;heroText.Children.Add(heroTag);
   // The positive banner title appears only when the latest status is exactly Completed.
   var heroTitle=Text(last!=null&&last.Status=="Completed"?"A good copy. Peace of mind.":"Ready for your next backup.",25,Brushes.White);heroTitle.FontWeight=FontWeights.SemiBold;heroTitle.Margin=new Thickness(0,8,0,5);heroText.Children.Add(heroTitle);heroText.Children.Add(Text(last==null?"Choose your files once. Let the schedule take care of the rest.":"Latest result: "+last.Status+"  ·  "+last.Started.ToLocalTime().ToString("MMM d, h:mm tt"),12,BrushOf("#CFDFEE")));
   At(hero,heroText,0);
   var runNow=Button("Back up now  →",BackupRunNow,false);
   runNow.Background=Brushes.White;
   runNow.Foreground=BrushOf("#294965");
   runNow.BorderThickness=new Thickness(0);
   runNow.FontWeight=FontWeights.SemiBold;
   runNow.IsEnabled=!preview;
   runNow.VerticalAlignment=VerticalAlignment.Center;
   At(hero,runNow,2);
   welcome.Children.Add(new Border{Child=hero,Background=new LinearGradientBrush(Color.FromRgb(23,58,80),Color.FromRgb(82,100,189),0),Padding=new Thickness(24,16,24,16),CornerRadius=new CornerRadius(16),Margin=new Thickness(0,0,0,14)});
   var step=Columns(Star,new GridLength(13),Star,new GridLength(13),Star);
   At(step,BackupMetric(backupPlan.Sources.Count.ToString(),"selected sources","Files","Paths"),0);
   // Shows the copies-to-keep text as typed, even if it is not yet a valid number.
   At(step,BackupMetric(backupKeepText,"local copies to keep","Storage","Storage"),2);
   At(step,BackupMetric(backupPlan.Time,"planned backup time","Schedule","Schedule"),4);
   welcome.Children.Add(step);
   var places=Columns(Star,new GridLength(16),Star);places.Margin=new Thickness(0,12,0,0);
   var local=Stack();local.Children.Add(BackupHeading("Your local copy"));var dest=Hint(backupPlan.Destination);dest.TextWrapping=TextWrapping.NoWrap;dest.TextTrimming=TextTrimming.CharacterEllipsis;dest.ToolTip=backupPlan.Destination;local.Children.Add(dest);
   // A null free-space value means no usable destination yet, so the card prompts for one instead.
   long? free=BackupEngine.AvailableBytes(backupPlan.Destination);local.Children.Add(Hint(free.HasValue?BackupSize(free.Value)+" available":"Choose a destination in Storage"));var open=Button("Open backup folder  →",delegate{OpenBackupFolder(backupPlan.Destination);},false);open.Margin=new Thickness(0,10,0,0);open.Padding=new Thickness(10,7,10,7);local.Children.Add(open);
   At(places,Card(local,new Thickness(16)),0);var cloud=Stack();cloud.Children.Add(BackupHeading("An extra copy in the cloud"));cloud.Children.Add(Hint(backupPlan.GoogleEnabled?"Google uploads enabled for new backups.":"Add Google Drive for an off-site copy."));cloud.Children.Add(Hint("Local backups work on their own."));var google=Button("Google Drive settings  →",delegate{OpenBackupSection("Google Drive");},false);google.Margin=new Thickness(0,10,0,0);google.Padding=new Thickness(10,7,10,7);cloud.Children.Add(google);
   At(places,Card(cloud,new Thickness(16)),2);
   welcome.Children.Add(places);
   return BackupScroll(welcome);
  }
 /// <summary>
 /// The whole metric card is one button that opens its section.
 /// </summary>
 UIElement BackupMetric(string value,string caption,string section,string icon)
  {
   var content=Columns(Star,GridLength.Auto);
   var text=Stack();var number=Text(value,25,Ink);number.FontWeight=FontWeights.SemiBold;text.Children.Add(number);text.Children.Add(Hint(caption));At(content,text,0);var glyph=Icon(icon,Indigo,24);glyph.Margin=new Thickness(8,0,0,0);At(content,glyph,1);
   var button=Button("",delegate{OpenBackupSection(section);},false);button.Content=content;button.HorizontalContentAlignment=HorizontalAlignment.Stretch;button.Padding=new Thickness(18,15,18,15);return button;
  }
 /// <summary>
 /// Three rows: the heading, a star-height scrolling source list, and the action buttons pinned
 /// below.
 /// </summary>
 UIElement BackupFilesView()
  {
   var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=Star});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   var intro=Stack();intro.Children.Add(BackupHeading("Folders + files. One backup."));intro.Children.Add(Hint("All selected sources are combined into one ZIP. Open your customer folder to find PLM, PLSF and your other folders."));intro.Margin=new Thickness(0,0,0,8);grid.Children.Add(intro);
   // backupSources must be set before DrawBackupSources, which does nothing while it is null.
   backupSources=Stack();DrawBackupSources();var scroll=BackupScroll(backupSources);scroll.MinHeight=65;Grid.SetRow(scroll,1);grid.Children.Add(scroll);
   var footer=Stack();footer.Margin=new Thickness(0,10,0,0);var actions=new WrapPanel();actions.Children.Add(BackupButton("+ Add folder",delegate{using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Choose a folder to back up",ShowNewFolderButton=false})if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)AddBackupSources(new[]{dialog.SelectedPath});},false));
   actions.Children.Add(BackupButton("+ Add files",delegate{var dialog=new OpenFileDialog{Title="Choose files to back up",Filter="All files (*.*)|*.*",Multiselect=true};if(dialog.ShowDialog(Window)==true)AddBackupSources(dialog.FileNames);},false));
   // Replaces sources, destination and customer name from the old config in memory only; nothing
   // is saved until a review.
   var import=BackupButton("Import old config",delegate{EnsureBackupEditable();var dialog=new OpenFileDialog{Title="Choose the old config.ini",Filter="Configuration files (*.ini)|*.ini"};if(dialog.ShowDialog(Window)!=true)return;var legacy=BackupTasks.ImportLegacyConfig(dialog.FileName);backupPlan.Sources=new List<string>(legacy.Sources);backupPlan.Destination=legacy.Destination;backupPlan.ClientName=legacy.ClientName;BackupRefresh();Notice("Source paths, destination and customer name imported. Review before saving.",true);},false);import.IsEnabled=!preview;actions.Children.Add(import);
   // Replaces the whole source list only after a Yes, defaulting to No.
   actions.Children.Add(BackupButton("Full PLM + PLSF",delegate{if(MessageBox.Show(Window,"Replace the source list with C:\\PLM and C:\\PLSF?","Use full Pennylane folders",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes){backupPlan.Sources=new List<string>(){"C:\\PLM","C:\\PLSF"};DrawBackupSources();UpdateBackupFooter();}},false));
   footer.Children.Add(actions);footer.Children.Add(Hint("Close POS and finish EOD first. Missing, locked or changing files stop the backup."));Grid.SetRow(footer,2);grid.Children.Add(footer);return Card(grid,new Thickness(20));
  }
 /// <summary>
 /// Edits the customer name and previews the resulting ZIP file name and inner folder layout.
 /// </summary>
 UIElement BackupCustomerView()
  {
   var page=Stack();
   var card=Stack();
   card.Children.Add(BackupHeading("Customer / store name"));
   card.Children.Add(Hint("Use the store name you want to see on each new backup."));
   var client=new TextBox{Text=backupPlan.ClientName ?? "",MaxLength=120,FontSize=22,Margin=new Thickness(0,14,0,0)};
   AutomationProperties.SetName(client,"Customer or store name");
   card.Children.Add(client);
   var status=Hint("");
   card.Children.Add(status);
   var save=BackupButton("Save customer name",SaveBackupCustomer,true);save.IsEnabled=!preview;save.Margin=new Thickness(0,14,0,0);
   AutomationProperties.SetName(save,"Save customer name");card.Children.Add(save);
   page.Children.Add(BackupCard(card));
   var filename=Stack();
   filename.Children.Add(BackupHeading("Easy to recognise. Easy to restore."));
   var sample=Text("",17,Indigo);sample.Margin=new Thickness(0,13,0,0);filename.Children.Add(sample);
   var contents=Hint("");filename.Children.Add(contents);
   filename.Children.Add(Hint("One ZIP contains every selected folder and file. New backups use this layout; existing backups keep their original structure."));
   page.Children.Add(BackupCard(filename));
   // The sample name uses the current time, so it changes with each edit. The status compares the
   // edited name with the last saved one.
   Action refresh=delegate{
    string label=BackupEngine.CustomerFileLabel(backupPlan.ClientName);
    sample.Text=label+"_"+DateTime.Now.ToString("yyyy-MM-dd_HHmmss")+".zip";
    contents.Text="Inside: ZIP → "+BackupEngine.CustomerFolderName(backupPlan.ClientName)+" → PLM / PLSF / other folders";
    status.Text=backupPlan.ClientName==savedCustomerName?"Saved customer name. Used for new backups.":"Name changed. Select Save customer name to keep it.";
    status.Foreground=backupPlan.ClientName==savedCustomerName?Teal:BrushOf("#946112");
    UpdateCustomerHeader();
   };
   // The name is stored trimmed, so trailing spaces alone don't count as a change.
   client.TextChanged+=delegate{backupPlan.ClientName=client.Text.Trim();refresh();};
   refresh();
   page.Children.Add(Hint("Saving the name does not create or change a backup schedule. FenroVik remains the application name."));
   if(backupTaskSnapshot!=null&&backupTaskSnapshot.Exists)page.Children.Add(Hint("After upgrading, review and save your backup schedule once to use this version's short filenames."));
   return BackupScroll(page);
  }
 /// <summary>
 /// Destination edits update the plan and footer on each keystroke, while free space is re-checked
 /// only when focus leaves the box.
 /// </summary>
 UIElement BackupStorageView(){var page=Stack();var card=Stack();card.Children.Add(BackupHeading("A home for your backups."));card.Children.Add(Hint("Choose a separate drive or network folder when possible."));
   var row=Columns(Star,new GridLength(10),GridLength.Auto);row.Margin=new Thickness(0,16,0,17);var destination=new TextBox{Text=backupPlan.Destination};AutomationProperties.SetName(destination,"Local backup folder");destination.TextChanged+=delegate{backupPlan.Destination=destination.Text.Trim();UpdateBackupFooter();};At(row,destination,0);
   At(row,Button("Browse…",delegate{using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Choose your backup destination",SelectedPath=Directory.Exists(backupPlan.Destination)?backupPlan.Destination:""})if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)destination.Text=dialog.SelectedPath;},false),2);card.Children.Add(row);
   var space=Hint("");var bar=new ProgressBar{Height=6,Minimum=0,Maximum=100,Foreground=Indigo,Background=BrushOf("#E7EDF5"),BorderThickness=new Thickness(0),Margin=new Thickness(0,9,0,0)};
   // The bar shows used space as a percentage: a 100 GB drive with 25 GB free gives 75. Any
   // failure reading the drive leaves the bar hidden.
   Action update=delegate{var free=BackupEngine.AvailableBytes(backupPlan.Destination);space.Text=free.HasValue?BackupSize(free.Value)+" free on the destination drive":"Free-space information is unavailable for this location.";bar.Visibility=Visibility.Collapsed;
    try{var drive=new DriveInfo(Path.GetPathRoot(BackupEngine.FullPath(backupPlan.Destination)));if(drive.IsReady&&drive.TotalSize>0){bar.Value=100.0*(1-(double)drive.AvailableFreeSpace/drive.TotalSize);bar.Visibility=Visibility.Visible;}}catch{}};
   destination.LostKeyboardFocus+=delegate{update();};update();card.Children.Add(space);card.Children.Add(bar);page.Children.Add(BackupCard(card));
   var retention=Columns(Star,new GridLength(20),GridLength.Auto);var copies=Stack();copies.Children.Add(BackupHeading("Keep the right amount."));copies.Children.Add(Hint("Choose 1–99 completed local copies. Default: 7."));copies.Children.Add(Hint("The oldest copy is deleted only after a new backup is verified."));At(retention,copies,0);
   // Stores raw text; range and format are checked only in BackupProposal.
   var number=Stack();number.Children.Add(Label("LOCAL COPIES"));var keepRow=Columns(GridLength.Auto,new GridLength(8),new GridLength(62),new GridLength(8),GridLength.Auto);var keep=new TextBox{Text=backupKeepText,MaxLength=2,FontSize=23,TextAlignment=TextAlignment.Center,Padding=new Thickness(5,10,5,10)};AutomationProperties.SetName(keep,"Local copies to keep, 1 to 99");keep.TextChanged+=delegate{backupKeepText=keep.Text;};At(keepRow,keep,2);
   // Unparsable text counts as 7 before the step, and results are clamped to 1 through 99: "" with
   // − gives 6, and "99" with + stays 99.
   Action<int> change=delegate(int delta){int current;if(!int.TryParse(keep.Text,out current))current=7;keep.Text=Math.Max(1,Math.Min(99,current+delta)).ToString();};
   var decrease=Button("−",delegate{change(-1);},false);decrease.Padding=new Thickness(12,8,12,8);decrease.FontSize=18;At(keepRow,decrease,0);
   var increase=Button("+",delegate{change(1);},false);increase.Padding=new Thickness(12,8,12,8);increase.FontSize=18;At(keepRow,increase,4);
   number.Children.Add(keepRow);At(retention,number,2);page.Children.Add(BackupCard(retention));return BackupScroll(page);}
 UIElement BackupScheduleView()
  {
   var page=Stack();var grid=Columns(new GridLength(290),new GridLength(20),Star);
   var calendar=Stack();calendar.Children.Add(BackupHeading("Pick your first date."));
   var chosen=Hint(backupPlan.StartDate.ToString("dddd, MMMM d"));calendar.Children.Add(chosen);
   var picker=new System.Windows.Controls.Calendar{SelectedDate=backupPlan.StartDate,DisplayDate=backupPlan.StartDate,Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Center};
   // Stores only the date part, and ignores a cleared selection.
   picker.SelectedDatesChanged+=delegate{if(picker.SelectedDate.HasValue){backupPlan.StartDate=picker.SelectedDate.Value.Date;chosen.Text=backupPlan.StartDate.ToString("dddd, MMMM d");UpdateBackupFooter();}};calendar.Children.Add(picker);
   // Quick buttons set the picker, which raises SelectedDatesChanged to update the plan.
   var quick=new WrapPanel{Margin=new Thickness(0,10,0,0)};quick.Children.Add(BackupButton("Today",delegate{picker.SelectedDate=DateTime.Today;picker.DisplayDate=DateTime.Today;},false));quick.Children.Add(BackupButton("Tomorrow",delegate{picker.SelectedDate=DateTime.Today.AddDays(1);picker.DisplayDate=DateTime.Today.AddDays(1);},false));calendar.Children.Add(quick);At(grid,Card(calendar,new Thickness(18)),0);
   var right=Stack();right.Children.Add(BackupHeading("Set it. Let it run."));right.Children.Add(Hint("Suggested: 00:15, after closing and EOD."));right.Children.Add(Label("TIME · 24-HOUR CLOCK"));var time=new TextBox{Text=backupPlan.Time,FontSize=28,FontWeight=FontWeights.SemiBold,MaxLength=8};BindBackupTime(time);AutomationProperties.SetName(time,"Backup time");right.Children.Add(time);right.Children.Add(Hint("Type 0015 → 00:15"));
   // The combo items are the stored Frequency strings themselves.
   right.Children.Add(Label("REPEAT"));var frequency=new ComboBox{ItemsSource=new[]{"Daily","Weekly","Once"},SelectedItem=backupPlan.Frequency};right.Children.Add(frequency);
   var days=new WrapPanel{Margin=new Thickness(0,7,0,0),Visibility=backupPlan.Frequency=="Weekly"?Visibility.Visible:Visibility.Collapsed};
   // Unlike the end-of-day page, boxes run Sunday first, but the bit layout is the same: bit i is
   // DayOfWeek i.
   for(int i=0;i<7;i++){int bit=1<<i;var day=new CheckBox{Content=((DayOfWeek)i).ToString().Substring(0,2),IsChecked=(backupPlan.WeekDays&bit)!=0,Margin=new Thickness(0,4,9,4)};day.Checked+=delegate{backupPlan.WeekDays|=bit;UpdateBackupFooter();};day.Unchecked+=delegate{backupPlan.WeekDays&=~bit;UpdateBackupFooter();};days.Children.Add(day);}right.Children.Add(days);
   // A missing selection falls back to Daily.
   frequency.SelectionChanged+=delegate{backupPlan.Frequency=frequency.SelectedItem as string ?? "Daily";days.Visibility=backupPlan.Frequency=="Weekly"?Visibility.Visible:Visibility.Collapsed;UpdateBackupFooter();};
   // Left empty here and filled by UpdateBackupFooter with the next planned run or an error.
   backupNext=Hint("");backupNext.Foreground=Indigo;right.Children.Add(backupNext);
   At(grid,Card(right,new Thickness(18)),2);page.Children.Add(grid);
   var advanced=Stack();advanced.Children.Add(CheckOption("Wake this PC from sleep",backupPlan.Wake,delegate(bool value){backupPlan.Wake=value;}));advanced.Children.Add(CheckOption("Run a missed backup when the PC is available",backupPlan.CatchUp,delegate(bool value){backupPlan.CatchUp=value;}));advanced.Children.Add(Hint("Runs as "+backupPlan.Account+". Keep this account signed in. Missed-run recovery can start backups later than planned."));
   var expander=new Expander{Header="Power & Windows account",Content=advanced,Margin=new Thickness(0,16,0,0),Padding=new Thickness(12),Background=Brushes.White};page.Children.Add(expander);
   // Offered only when a saved task exists. task is captured at render, so the button applies the
   // opposite of the shown state, and resuming asks first.
   if(!preview&&backupTaskSnapshot!=null&&backupTaskSnapshot.Exists){var task=backupTaskSnapshot;var toggle=BackupButton(task.Enabled?"Pause saved schedule":"Resume saved schedule",delegate{EnsureBackupEditable();if(!task.Enabled&&MessageBox.Show(Window,"Resume the saved schedule? Missed-run recovery, if enabled, may start a backup soon.","Resume backup schedule",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;BackupTasks.SetEnabled(!task.Enabled);BackupRefresh();},false);toggle.Margin=new Thickness(0,10,0,0);page.Children.Add(toggle);}
   page.Children.Add(Hint("Runs quietly in the background. No CMD or PowerShell window. You can close this app."));return BackupScroll(page);
  }
 /// <summary>
 /// Offers skipping Google Drive, the Google setup card and a note on what review shows.
 /// </summary>
 UIElement BackupCloudView()
  {
   var page=Stack();
   var optional=Stack();optional.Children.Add(BackupHeading("Google Drive is optional."));optional.Children.Add(Hint("Your backup will be saved as a local ZIP. If you do not need a Google copy, skip this step and review your local backup settings."));
   var skip=BackupButton("Skip Google Drive →",SkipBackupGoogle,false);skip.HorizontalAlignment=HorizontalAlignment.Left;skip.Margin=new Thickness(0,14,0,0);AutomationProperties.SetName(skip,"Skip Google Drive");optional.Children.Add(skip);
   page.Children.Add(BackupCard(optional));
   page.Children.Add(BackupGoogleCard());
   page.Children.Add(SoftNote("What happens next?","You will see the customer, selected files, storage, copies and schedule together. Nothing is scheduled until you choose Save backup schedule.","#EDF1FC"));
   return BackupScroll(page);
  }
 UIElement BackupActivityView()
  {
   var page=Stack();var actions=new WrapPanel();
   // Retry asks first and then runs the pending uploads on a background thread, reporting through
   // the work panel.
   var run=BackupButton("Back up now",BackupRunNow,true);run.IsEnabled=!preview;actions.Children.Add(run);var retry=BackupButton("Retry pending uploads",delegate{EnsureBackupEditable();if(MessageBox.Show(Window,"Retry the saved backups still waiting for Google Drive?","Retry uploads",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes)BeginBackupWork("Retrying pending uploads…",delegate(Action<string> progress){return BackupTasks.RetryPending(progress);});},false);retry.IsEnabled=!preview;actions.Children.Add(retry);
   actions.Children.Add(BackupButton("Refresh",BackupRefresh,false));page.Children.Add(actions);
   page.Children.Add(BackupHistoryCard());return BackupScroll(page);
  }
 /// <summary>
 /// Refuses a missing folder with a prompt instead of letting Explorer open elsewhere.
 /// </summary>
 void OpenBackupFolder(string directory){if(!Directory.Exists(directory))throw new InvalidOperationException("This backup folder does not exist yet. Make a backup or choose an existing destination in Storage.");Process.Start(new ProcessStartInfo("explorer.exe","\""+directory+"\""){UseShellExecute=true});}
}
}
