/*
 * Converts a plan of several jobs into Windows Task Scheduler task XML, reads that XML back into a
 * plan, and checks plans before they are saved. ScheduleLogic holds the rules: parsing times,
 * finding first runs, rotating weekday masks, validating a plan against the registered tasks, and
 * building or reading task definitions. ScheduleService applies a plan through an ITaskStore. It
 * re-reads and re-validates the tasks and refuses if any changed since review. It then backs up
 * the old XML, registers each selected task disabled and enables them one by one, restoring or
 * removing touched tasks in reverse order on failure. Weekday masks use bit i for DayOfWeek i, so
 * Sunday is 1, Saturday is 64 and 127 is every day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
namespace FenroVik
{
    public static class ScheduleLogic
    {
        /// <summary>
        /// Task Scheduler task schema namespace; every element read or written here is qualified
        /// with it, so a lookup without it would find nothing.
        /// </summary>
        public static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        /// <summary>
        /// Shorthand for an element in Ns; content may be a value, an element, a sequence of
        /// elements or null for an empty element.
        /// </summary>
        static XElement E(string n, object content) { return new XElement(Ns + n, content); }

        /// <summary>
        /// Accepts 24-hour times with one- or two-digit hours and optional seconds, so "9:05" gives
        /// 09:05:00; text such as "24:00" throws with a message that callers show to the user.
        /// </summary>
        public static TimeSpan ParseTime(string value)
        {
            DateTime d;
            if (!DateTime.TryParseExact(value, new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                throw new InvalidOperationException("Use a valid 24-hour time, such as 09:05 or 23:32.");
            return d.TimeOfDay;
        }
        /// <summary>
        /// Returns when job j first runs under plan p after now. For Once this is the start date
        /// plus j's day offset and time, even if already past. Otherwise all selected jobs share
        /// one cycle day, and j is placed on that day plus its own offset.
        /// </summary>
        public static DateTime FirstRun(SchedulePlan p, Job j, DateTime now)
        {
            DateTime start = p.StartDate.Date;
            if (p.Frequency == "Once") return start.AddDays(j.DayOffset).Add(ParseTime(j.Time));
            if (p.Frequency == "Weekly" && (p.WeekDays < 1 || p.WeekDays > 127)) throw new InvalidOperationException("Choose at least one weekday.");
            // With nothing selected, j alone anchors the cycle.
            var selected = p.Jobs.Where(x => x.Selected).ToList(); if (selected.Count == 0) selected.Add(j);
            // Earliest selected job in seconds from the cycle day's midnight; a next-day job adds
            // 86400.
            double earliestOffset = selected.Min(x => x.DayOffset * 86400 + ParseTime(x.Time).TotalSeconds);
            DateTime d = start;
            while (d.AddSeconds(earliestOffset) <= now || (p.Frequency == "Weekly" && (p.WeekDays & (1 << (int)d.DayOfWeek)) == 0)) d = d.AddDays(1);
            return d.AddDays(j.DayOffset).Add(ParseTime(j.Time));
        }
        /// <summary>
        /// Rotates the 7-bit weekday mask forward by offset days, wrapping Saturday to Sunday;
        /// offset must be 0 to 6. Saturday (64) shifted by 1 gives (128 | 1) &amp; 127 = 1, Sunday,
        /// and a shift of 6 moves each day back one.
        /// </summary>
        public static int ShiftDays(int mask, int offset)
        {
            if (offset == 0) return mask;
            return ((mask << offset) | (mask >> (7 - offset))) & 127;
        }
        /// <summary>
        /// Warns only when the earliest selected first run falls after today; an empty string means
        /// nothing is selected or a run happens today.
        /// </summary>
        public static string StartNotice(SchedulePlan p, DateTime now)
        {
            var selected = p.Jobs.Where(j => j.Selected).ToList();
            if (selected.Count == 0) return "";
            DateTime first = selected.Min(j => FirstRun(p, j, now));
            if (first.Date <= now.Date) return "";
            string when = first.Date == now.Date.AddDays(1) ? "tomorrow" : "on " + first.ToString("ddd, dd MMM yyyy");
            return "First run is " + when + " at " + first.ToString("h:mm:ss tt") + ". These tasks will not start today. Choose Today and future times if you want to test today.";
        }
        /// <summary>
        /// Collects every user-facing problem with plan p instead of stopping at the first; an
        /// empty list means the plan may be applied. current maps job names to registered tasks,
        /// and checkFiles adds checks that the program and working folder exist.
        /// </summary>
        public static List<string> Validate(SchedulePlan p, IDictionary<string, TaskSnapshot> current, DateTime now, bool checkFiles)
        {
            var problems = new List<string>();
            var selected = p.Jobs.Where(j => j.Selected).ToList();
            if (selected.Count == 0) problems.Add("Select at least one task to schedule.");
            if (!new[] { "Daily", "Weekly", "Once" }.Contains(p.Frequency)) problems.Add("Choose daily, selected weekdays, or one time.");
            if (p.Frequency == "Weekly" && (p.WeekDays < 1 || p.WeekDays > 127)) problems.Add("Choose at least one weekday.");
            if (p.StartDate.Date < now.Date) problems.Add("Choose today or a future start date.");
            foreach (var j in selected)
            {
                // A bad time, a day offset other than 0 or 1, or a one-time run already past each
                // becomes a message prefixed with the job's label.
                try { ParseTime(j.Time); if (j.DayOffset < 0 || j.DayOffset > 1) throw new InvalidOperationException("Choose the same day or the next day."); if (p.Frequency == "Once" && FirstRun(p, j, now) <= now) problems.Add(j.Label + ": a one-time schedule must be in the future."); }
                catch (Exception ex) { problems.Add(j.Label + ": " + ex.Message); }
                if (checkFiles)
                {
                    // The program must be a rooted path ending in .exe in any case and must exist;
                    // a relative path fails even if it would resolve.
                    if (string.IsNullOrWhiteSpace(j.Executable) || !System.IO.Path.IsPathRooted(j.Executable) || !string.Equals(System.IO.Path.GetExtension(j.Executable), ".exe", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(j.Executable)) problems.Add(j.Label + ": program not found. Choose its .exe in Program paths. (" + j.Executable + ")");
                    if (string.IsNullOrWhiteSpace(j.WorkingDirectory) || !System.IO.Path.IsPathRooted(j.WorkingDirectory) || !Directory.Exists(j.WorkingDirectory)) problems.Add(j.Label + ": working folder not found. Check Program paths. (" + j.WorkingDirectory + ")");
                }
                // An existing task must pass ReplacementProblem, and one whose State is 4 or 2
                // blocks the change.
                TaskSnapshot existing; if (current.TryGetValue(j.Name, out existing) && existing.Exists) { string bad = ReplacementProblem(existing); if (bad != null) problems.Add(j.Label + ": " + bad); if (existing.State == 4 || existing.State == 2) problems.Add(j.Label + ": wait until the current run has finished before changing its schedule."); }
            }
            // Maps each job name to a time key, frequency and weekday mask. Selected jobs take
            // these from the plan; unselected jobs that exist and are enabled take them from their
            // registered XML, so a clash with an untouched task is still reported.
            var times = new Dictionary<string, Tuple<double, string, int>>();
            foreach (var j in p.Jobs)
            {
                // For Once the key is absolute Ticks; otherwise it is seconds from the cycle day's
                // midnight, so next-day 00:30 is 86400 + 1800 = 88200.
                try { if (j.Selected) { double tm = p.Frequency == "Once" ? p.StartDate.Date.AddDays(j.DayOffset).Add(ParseTime(j.Time)).Ticks : j.DayOffset * 86400 + ParseTime(j.Time).TotalSeconds; times[j.Name] = Tuple.Create(tm, p.Frequency, p.WeekDays); } else { TaskSnapshot s; if (current.TryGetValue(j.Name, out s) && s.Exists && s.Enabled) { var d = ReadDefinition(s.Xml); var jj = d.Jobs[0]; double tm = d.Frequency == "Once" ? d.StartDate.Date.AddDays(jj.DayOffset).Add(ParseTime(jj.Time)).Ticks : jj.DayOffset * 86400 + ParseTime(jj.Time).TotalSeconds; times[j.Name] = Tuple.Create(tm, d.Frequency, d.WeekDays); } } }
                catch (Exception ex) { problems.Add(j.Label + ": " + ex.Message); }
            }
            // Only these three jobs are sequenced, in this fixed order, skipping any without a
            // time key.
            string[] order = new[] { "No WReg", "POSClose", "EOD" }.Where(times.ContainsKey).ToArray();
            for (int i = 1; i < order.Length; i++)
            {
                var a = times[order[i - 1]]; var b = times[order[i]];
                // Neighbours must share frequency and, for Weekly, the mask; a mismatch is
                // reported first, so Ticks and seconds are never compared. Otherwise each must
                // start strictly later: 23:00 then same-day 00:30 (82800 vs 1800) fails, while
                // next-day 00:30 (88200) passes.
                if (a.Item2 != b.Item2 || (a.Item2 == "Weekly" && a.Item3 != b.Item3)) problems.Add("Related tasks use different repeat patterns. Select them together to use one closing schedule."); else if (a.Item1 >= b.Item1) problems.Add(order[i] + " must be later than " + order[i - 1] + ". For a midnight crossing, choose Next day.");
            }
            // For repeating schedules first and last must be under 86400 s apart: 23:00 (82800) to
            // next-day 23:30 (171000) is 88200 and is rejected.
            if (order.Length > 1 && times[order[0]].Item2 != "Once" && times[order[order.Length - 1]].Item1 - times[order[0]].Item1 >= 86400) problems.Add("Keep the closing sequence within one 24-hour cycle.");
            // Distinct drops repeated messages, such as a pattern mismatch reported for two pairs.
            return problems.Distinct().ToList();
        }
        /// <summary>
        /// Returns null when an existing task can be replaced, else a reason. It needs an
        /// interactive-token principal, a single Exec action and a definition ReadDefinition
        /// accepts; for names in Job.Defaults, the description must carry this scheduler's prefix
        /// or the command's file name must match the default executable. Any exception, including a
        /// missing element, becomes the unsupported-schedule message.
        /// </summary>
        public static string ReplacementProblem(TaskSnapshot s)
        {
            try
            {
                var x = XDocument.Parse(s.Xml).Root;
                if ((string)x.Element(Ns + "Principals").Element(Ns + "Principal").Element(Ns + "LogonType") != "InteractiveToken") return "This existing task uses a different sign-in method. Manage it in Windows Task Scheduler before replacing it here.";
                if (x.Element(Ns + "Actions").Elements().Count() != 1 || x.Element(Ns + "Actions").Element(Ns + "Exec") == null) return "The existing task has custom actions. Review it in Windows Task Scheduler first.";
                // Called only for its exceptions; the parsed plan is discarded.
                ReadDefinition(s.Xml);
                string command = (string)x.Element(Ns + "Actions").Element(Ns + "Exec").Element(Ns + "Command");
                string description = (string)x.Element(Ns + "RegistrationInfo").Element(Ns + "Description") ?? "";
                var expected = Job.Defaults().FirstOrDefault(j => j.Name == s.Name);
                if (expected != null && !description.StartsWith("FenroVik EOD Scheduler", StringComparison.Ordinal) && !string.Equals(System.IO.Path.GetFileName(command.Trim('"')), System.IO.Path.GetFileName(expected.Executable), StringComparison.OrdinalIgnoreCase)) return "A different program already uses this task name. Review the existing task in Windows Task Scheduler first.";
                return null;
            }
            catch (Exception ex) { return "The existing schedule is not a simple supported schedule: " + ex.Message; }
        }
        /// <summary>
        /// Rebuilds a single-job plan from task XML, accepting only the shapes BuildXml writes: one
        /// enabled trigger with a zone-less start, no repetition or end date, and a once, every-day
        /// or every-week pattern. Anything else throws.
        /// </summary>
        public static SchedulePlan ReadDefinition(string xml)
        {
            var d = XDocument.Parse(xml).Root;
            var triggers = d.Element(Ns + "Triggers").Elements().ToList();
            if (triggers.Count != 1) throw new InvalidOperationException("Multiple or missing triggers need review in Windows Task Scheduler.");
            var t = triggers[0];
            // With RoundtripKind a start carrying Z or an offset gets Utc or Local kind; only a
            // plain local time stays Unspecified.
            DateTime start = DateTime.Parse((string)t.Element(Ns + "StartBoundary"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (start.Kind != DateTimeKind.Unspecified) throw new InvalidOperationException("A fixed time-zone schedule needs review in Windows Task Scheduler.");
            if (t.Element(Ns + "Repetition") != null || t.Element(Ns + "EndBoundary") != null || (string)t.Element(Ns + "Enabled") == "false") throw new InvalidOperationException("Custom repetitions, end dates or disabled triggers need review in Windows Task Scheduler.");
            var p = new SchedulePlan { WeekDays = 127 };
            if (t.Name.LocalName == "TimeTrigger") p.Frequency = "Once";
            else if (t.Element(Ns + "ScheduleByDay") != null && (string)t.Element(Ns + "ScheduleByDay").Element(Ns + "DaysInterval") == "1") p.Frequency = "Daily";
            else if (t.Element(Ns + "ScheduleByWeek") != null && (string)t.Element(Ns + "ScheduleByWeek").Element(Ns + "WeeksInterval") == "1")
            {
                p.Frequency = "Weekly"; p.WeekDays = 0;
                // Each child element name, such as Monday, is parsed as a DayOfWeek and sets that
                // bit.
                foreach (var day in t.Element(Ns + "ScheduleByWeek").Element(Ns + "DaysOfWeek").Elements()) p.WeekDays |= 1 << (int)Enum.Parse(typeof(DayOfWeek), day.Name.LocalName);
            }
            else throw new InvalidOperationException("Unsupported trigger pattern.");
            // For a next-day job the weekly mask is rotated back one day (shift of 6) and the
            // start date moved back one day, undoing BuildXml's forward shift so the plan
            // describes the cycle day.
            var exec = d.Element(Ns + "Actions").Element(Ns + "Exec"); string description = (string)d.Element(Ns + "RegistrationInfo").Element(Ns + "Description") ?? ""; int offset = description.Contains("cycle-day=1") ? 1 : 0; if (p.Frequency == "Weekly" && offset == 1) p.WeekDays = ShiftDays(p.WeekDays, 6); p.StartDate = start.Date.AddDays(-offset);
            p.Jobs = new List<Job> { new Job { Executable = ((string)exec.Element(Ns + "Command") ?? "").Trim('"'), Arguments = (string)exec.Element(Ns + "Arguments") ?? "", WorkingDirectory = (string)exec.Element(Ns + "WorkingDirectory") ?? "", Time = start.ToString("HH:mm:ss", CultureInfo.InvariantCulture), DayOffset = offset, Selected = true } };
            var principal = d.Element(Ns + "Principals").Element(Ns + "Principal"); string sid = (string)principal.Element(Ns + "UserId");
            // If the SID cannot be translated to an account name, the raw UserId text is kept.
            try { p.Account = new System.Security.Principal.SecurityIdentifier(sid).Translate(typeof(System.Security.Principal.NTAccount)).Value; } catch { p.Account = sid; }
            p.Highest = (string)principal.Element(Ns + "RunLevel") == "HighestAvailable";
            var settings = d.Element(Ns + "Settings");
            p.Wake = (string)settings.Element(Ns + "WakeToRun") == "true";
            p.CatchUp = (string)settings.Element(Ns + "StartWhenAvailable") == "true";
            return p;
        }

        /// <summary>
        /// Writes the task XML for one job. The start boundary is FirstRun's result without a zone,
        /// and the description carries "cycle-day=" plus the day offset for ReadDefinition. enabled
        /// sets the task-level Enabled setting; Apply passes false and enables tasks afterwards.
        /// </summary>
        public static string BuildXml(SchedulePlan p, Job j, string sid, DateTime now, bool enabled)
        {
            DateTime first = FirstRun(p, j, now);
            XElement trigger;
            if (p.Frequency == "Once") trigger = E("TimeTrigger", new object[] { E("StartBoundary", first.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)), E("Enabled", true) });
            else
            {
                // The weekly mask is rotated by the job's day offset, so a next-day job chosen for
                // Friday fires on Saturday.
                XElement sch; if (p.Frequency == "Daily") sch = E("ScheduleByDay", E("DaysInterval", 1)); else { int days = ShiftDays(p.WeekDays, j.DayOffset); sch = E("ScheduleByWeek", new object[] { E("WeeksInterval", 1), E("DaysOfWeek", Enumerable.Range(0, 7).Where(i => (days & (1 << i)) != 0).Select(i => E(((DayOfWeek)i).ToString(), null))) }); }
                trigger = E("CalendarTrigger", new object[] { E("StartBoundary", first.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)), E("Enabled", true), sch });
            }
            var doc = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                E("RegistrationInfo", new object[] { E("Author", "FenroVik"), E("Description", (j.Name == BackupTasks.TaskName ? BackupTasks.TaskName : "FenroVik EOD Scheduler") + " | cycle-day=" + j.DayOffset + " | Independent timed task; keep the POS account signed in.") }),
                E("Triggers", trigger),
                E("Principals", new XElement(Ns + "Principal", new XAttribute("id", "POSUser"), E("UserId", sid), E("LogonType", "InteractiveToken"), E("RunLevel", p.Highest ? "HighestAvailable" : "LeastPrivilege"))),
                E("Settings", new object[] {
                    E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", false), E("StopIfGoingOnBatteries", false), E("AllowHardTerminate", false), E("StartWhenAvailable", p.CatchUp), E("RunOnlyIfNetworkAvailable", false),
                    E("IdleSettings", new object[] { E("StopOnIdleEnd", false), E("RestartOnIdle", false) }), E("AllowStartOnDemand", true), E("Enabled", enabled), E("Hidden", false), E("WakeToRun", p.Wake), E("ExecutionTimeLimit", "PT0S"), E("Priority", 7) }),
                new XElement(Ns + "Actions", new XAttribute("Context", "POSUser"),
                    E("Exec", new object[] { E("Command", j.Executable), E("Arguments", j.Arguments ?? ""), E("WorkingDirectory", j.WorkingDirectory) })));
            return new XDocument(new XDeclaration("1.0", "utf-16", null), doc).ToString();
        }
        public static string Describe(SchedulePlan p)
        {
            if (p.Frequency == "Daily") return "Every day";
            if (p.Frequency == "Once") return "One time";
            // Lists chosen days Sunday first as three-letter names, so mask 34 gives "Mon, Fri".
            return string.Join(", ", Enumerable.Range(0, 7).Where(i => (p.WeekDays & (1 << i)) != 0).Select(i => ((DayOfWeek)i).ToString().Substring(0, 3)));
        }
    }
    public sealed class ApplyResult { public string BackupDirectory; public List<string> Names; }
    public static class ScheduleService
    {
        /// <summary>
        /// Reads every job in the plan, selected or not; duplicate job names would make
        /// ToDictionary throw.
        /// </summary>
        public static Dictionary<string, TaskSnapshot> ReadAll(ITaskStore store, SchedulePlan p) { return p.Jobs.ToDictionary(j => j.Name, j => store.Read(j.Name)); }
        /// <summary>
        /// Saves the selected jobs of p as tasks running under sid. reviewed must hold the
        /// snapshots the user saw. Throws with every problem, or with a rollback report if saving
        /// fails.
        /// </summary>
        public static ApplyResult Apply(ITaskStore store, SchedulePlan p, Dictionary<string, TaskSnapshot> reviewed, string sid, string dataRoot, DateTime now, bool checkFiles)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Validation is repeated on fresh reads because the store may have changed since
            // review.
            var current = ReadAll(store, p); var problems = ScheduleLogic.Validate(p, current, now, checkFiles);
            // Unselected jobs are compared too, since their times take part in the order checks.
            foreach (var j in p.Jobs) if (!reviewed.ContainsKey(j.Name) || reviewed[j.Name].Xml != current[j.Name].Xml) problems.Add(j.Label + ": the task changed since review. Refresh and review again.");
            // An empty selection is reported by Validate and throws here, so the Min below always
            // has elements.
            if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
            var selected = p.Jobs.Where(x => x.Selected).ToList();
            DateTime start = selected.Min(j => ScheduleLogic.FirstRun(p, j, now));
            // now is fixed, so the stopwatch's elapsed time advances it; saving aborts rather than
            // letting the first run slip a day.
            Action verifyFuture = () => { if (start <= now.Add(sw.Elapsed)) throw new InvalidOperationException("The first scheduled time passed while saving. Choose a later time and review again; the schedule was not moved to tomorrow."); };
            // Tasks are built disabled so none can fire before the whole set is registered.
            var xmlByName = selected.ToDictionary(j => j.Name, j => ScheduleLogic.BuildXml(p, j, sid, now, false));
            foreach (var j in selected) store.Validate(j.Name, xmlByName[j.Name]);
            verifyFuture();
            // The eight GUID hex digits keep two saves in the same second in separate folders.
            string backupDir = Path.Combine(dataRoot, "Backups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(backupDir);
            // Only tasks that already existed are backed up, in UTF-16.
            foreach (var j in selected) if (current[j.Name].Exists) File.WriteAllText(Path.Combine(backupDir, j.Name + ".xml"), current[j.Name].Xml, Encoding.Unicode);
            File.WriteAllText(Path.Combine(backupDir, "Changes.txt"), string.Join(Environment.NewLine, selected.Select(j => (current[j.Name].Exists ? "UPDATE " : "CREATE ") + j.Name)), Encoding.UTF8);
            var changed = new List<string>();
            try
            {
                // The name is recorded before Register so a task that fails partway is still
                // rolled back.
                foreach (var j in selected) { changed.Add(j.Name); store.Register(j.Name, xmlByName[j.Name]); }
                verifyFuture();
                foreach (var j in selected) { verifyFuture(); store.SetEnabled(j.Name, true); }
            }
            catch (Exception ex)
            {
                var failed = new List<string>();
                // Rolls back newest first: earlier tasks get their old XML registered again, new
                // ones are deleted if present. Rollback errors are collected, not thrown, so every
                // task is tried.
                foreach (var name in changed.AsEnumerable().Reverse()) try { if (current[name].Exists) store.Register(name, current[name].Xml); else if (store.Read(name).Exists) store.Delete(name); } catch (Exception rex) { failed.Add(name + ": " + rex.Message); }
                string restore = failed.Count == 0 ? "Previous tasks were restored; newly created tasks were removed." : "RESTORE INCOMPLETE: " + string.Join("; ", failed);
                throw new InvalidOperationException("Could not save the schedule. " + ex.Message + Environment.NewLine + restore + Environment.NewLine + "Backup: " + backupDir, ex);
            }
            return new ApplyResult { BackupDirectory = backupDir, Names = selected.Select(j => j.Name).ToList() };
        }
    }
}
