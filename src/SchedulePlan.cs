using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace FenroVik
{
    /// <summary>
    /// One closing schedule: the options shared by every task and the tasks themselves. A new plan
    /// holds the three built-in tasks, runs daily as the current Windows account and starts today.
    /// </summary>
    public sealed class SchedulePlan
    {
        public string Account { get; set; }
        public string Frequency { get; set; }
        /// <summary>
        /// Bit n is DayOfWeek n, so 62 is Monday to Friday and 127 every day.
        /// </summary>
        public int WeekDays { get; set; }
        public bool Wake { get; set; }
        public bool CatchUp { get; set; }
        public bool Highest { get; set; }
        public DateTime StartDate { get; set; }
        public List<Job> Jobs { get; set; }

        public SchedulePlan()
        {
            Jobs = Job.Defaults(); Frequency = "Daily"; WeekDays = 62; StartDate = DateTime.Today;
            using (var identity = WindowsIdentity.GetCurrent()) Account = identity.Name;
        }
        /// <summary>
        /// The jobs are copied too, so editing or validating the copy leaves this plan as it was.
        /// </summary>
        public SchedulePlan Copy()
        {
            var copy = (SchedulePlan)MemberwiseClone();
            copy.Jobs = Jobs == null ? null : Jobs.Select(j => j.Copy()).ToList();
            return copy;
        }
    }
    public sealed class Job
    {
        /// <summary>
        /// The Windows task name; also the key for icons, saved preferences and the run order.
        /// </summary>
        public string Name { get; set; }
        public string Label { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Time { get; set; }
        /// <summary>
        /// 0 runs on the cycle day, 1 on the day after it.
        /// </summary>
        public int DayOffset { get; set; }
        public bool Selected { get; set; }

        /// <summary>
        /// The built-in tasks in their fixed run order, at the suggested times.
        /// </summary>
        public static List<Job> Defaults()
        {
            return new List<Job>
            {
                new Job { Name = "No WReg", Label = "No WReg", Executable = @"C:\PLSF\Term1\NOWREG.EXE", Arguments = "", WorkingDirectory = @"C:\PLSF\Term1", Time = "23:28", Selected = true },
                new Job { Name = "POSClose", Label = "POS Close", Executable = @"C:\PLSF\Term1\POSCLOSE.EXE", Arguments = "", WorkingDirectory = @"C:\PLSF\Term1", Time = "23:32", Selected = true },
                new Job { Name = "EOD", Label = "EOD", Executable = @"C:\PLM\EOD.EXE", Arguments = "", WorkingDirectory = @"C:\PLM", Time = "23:50", Selected = true }
            };
        }
        internal Job Copy() { return (Job)MemberwiseClone(); }
    }
    /// <summary>
    /// What Task Scheduler reported for one task. A task that was not found has only Name set.
    /// </summary>
    public sealed class TaskSnapshot
    {
        public string Name { get; set; }
        public string Xml { get; set; }
        /// <summary>
        /// Task Scheduler's state: 1 disabled, 2 queued, 3 ready, 4 running.
        /// </summary>
        public int State { get; set; }
        public DateTime NextRun { get; set; }
        public DateTime LastRun { get; set; }
        public int LastResult { get; set; }

        public bool Exists { get { return Xml != null; } }
        public bool Enabled { get { return Exists && State != 1; } }
        public string Status
        {
            get
            {
                if (!Exists) return "Not created";
                switch (State) { case 1: return "Paused"; case 2: return "Queued"; case 3: return "Ready"; case 4: return "Running"; default: return "Unknown"; }
            }
        }
        /// <summary>
        /// 0x41303 is Task Scheduler's "has not yet run" and 0x41301 its "is running".
        /// </summary>
        public string ResultText
        {
            get
            {
                if (LastRun.Year <= 2000 || LastResult == 0x41303) return "No result yet";
                if (LastResult == 0x41301) return "Still running";
                return LastResult == 0 ? "Exit code 0 (success)" : "Result 0x" + LastResult.ToString("X8");
            }
        }
    }
}
