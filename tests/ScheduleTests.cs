/*
 * Tests how the three closing jobs, No WReg, POS Close and EOD, become Windows Task Scheduler
 * tasks. The cases cover the save order and its rollback, run-order and day-crossing checks,
 * first-run times and reading a task back. They also cover refusing another program's task,
 * reading the close result from the activity log, POS Close prerequisites and saved preferences.
 * MemoryTaskStore replaces the scheduler and logs each call, so tests can assert the exact
 * sequence ScheduleService uses. Plan starts every plan on a fixed Wednesday, where a trailing
 * plus on a time means the next day. Existing renders a job's task XML to seed the store with an
 * already present task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroVik.Tests
{
    /// <summary>
    /// Task Scheduler's place in the tests: tasks kept in memory, every call written to Calls.
    /// </summary>
    sealed class MemoryTaskStore : ITaskStore
    {
        /// <summary>
        /// Read gives an absent name a snapshot with only the name set, never null.
        /// </summary>
        public readonly Dictionary<string, TaskSnapshot> Tasks = new Dictionary<string, TaskSnapshot>();
        public readonly List<string> Calls = new List<string>();
        public string FailRegister;
        public bool StoreBeforeFailing;
        public TaskSnapshot Read(string name) { TaskSnapshot t; return Tasks.TryGetValue(name, out t) ? t : new TaskSnapshot { Name = name }; }
        public void Validate(string name, string xml) { Calls.Add("Validate " + name); }
        public void Register(string name, string xml)
        {
            // A registration is logged with disabled when its XML has Enabled false, so tests can
            // see tasks registered switched off.
            Calls.Add("Register " + name + (xml.Contains("<Enabled>false</Enabled>") ? " disabled" : ""));
            bool fail = name == FailRegister;
            // FailRegister makes the next registration of that name throw, then clears itself so a
            // rollback can register the same name again. StoreBeforeFailing stores the task first,
            // as a half-finished registration would.
            if (!fail || StoreBeforeFailing) Tasks[name] = new TaskSnapshot { Name = name, Xml = xml, State = 1 };
            if (fail) { FailRegister = null; throw new InvalidOperationException("Access is denied."); }
        }
        public void Delete(string name) { Calls.Add("Delete " + name); Tasks.Remove(name); }
        /// <summary>
        /// Here state 3 is enabled and 1 is disabled, which is what the tests read back through
        /// Enabled.
        /// </summary>
        public void SetEnabled(string name, bool enabled) { Calls.Add("SetEnabled " + name); Tasks[name].State = enabled ? 3 : 1; }
        public void Run(string name) { Calls.Add("Run " + name); }
        public void Dispose() { }
    }

    public class ScheduleTests
    {
        const string Sid = "S-1-5-21-1000";
        /// <summary>
        /// 23:40 on a Wednesday is already past the first two jobs' default times; most tests use
        /// it as the current time.
        /// </summary>
        static readonly DateTime Wednesday = new DateTime(2026, 12, 16, 23, 40, 0);

        static SchedulePlan Plan(string frequency, params string[] times)
        {
            var p = new SchedulePlan { Frequency = frequency, StartDate = Wednesday.Date };
            // A time such as 00:10+ becomes Time 00:10 with DayOffset 1. Jobs beyond the given
            // times keep their defaults.
            for (int i = 0; i < times.Length; i++) { p.Jobs[i].Time = times[i].TrimEnd('+'); p.Jobs[i].DayOffset = times[i].EndsWith("+") ? 1 : 0; }
            return p;
        }

        static string Existing(string name, string executable)
        {
            var p = Plan("Daily"); var j = p.Jobs.Single(x => x.Name == name); j.Executable = executable;
            // Seeds the store with the task XML this program would itself write for the job.
            return ScheduleLogic.BuildXml(p, j, Sid, Wednesday, true);
        }

        [Fact]
        public void SaveRegistersTasksDisabledThenEnablesThemAndBacksUpTheOldDefinition()
        {
            using (var folder = new TestFolder())
            using (var store = new MemoryTaskStore())
            {
                string old = Existing("EOD", @"C:\PLM\EOD.EXE");
                store.Tasks["EOD"] = new TaskSnapshot { Name = "EOD", Xml = old, State = 3 };
                var plan = new SchedulePlan();
                // ReadAll snapshots the tasks as reviewed; Apply later compares the live tasks
                // with this snapshot.
                var reviewed = ScheduleService.ReadAll(store, plan);

                var result = ScheduleService.Apply(store, plan, reviewed, Sid, folder.Path, DateTime.Now, false);

                // All three tasks are validated, then all are registered disabled, and only then
                // enabled. A task is therefore switched on only after every registration has gone
                // through.
                Assert.Equal(new[] { "Validate No WReg", "Validate POSClose", "Validate EOD", "Register No WReg disabled", "Register POSClose disabled", "Register EOD disabled", "SetEnabled No WReg", "SetEnabled POSClose", "SetEnabled EOD" }, store.Calls);
                Assert.All(store.Tasks.Values, t => Assert.True(t.Enabled));
                // Only a replaced task has its previous XML backed up. Changes.txt lists one
                // CREATE or UPDATE line per job, in run order.
                Assert.Equal(old, File.ReadAllText(Path.Combine(result.BackupDirectory, "EOD.xml")));
                Assert.False(File.Exists(Path.Combine(result.BackupDirectory, "POSClose.xml")));
                Assert.Equal("CREATE No WReg|CREATE POSClose|UPDATE EOD", File.ReadAllText(Path.Combine(result.BackupDirectory, "Changes.txt")).Replace(Environment.NewLine, "|"));
            }
        }

        [Fact]
        public void SaveRefusesATaskChangedSinceReview()
        {
            using (var folder = new TestFolder())
            using (var store = new MemoryTaskStore())
            {
                var plan = new SchedulePlan();
                var reviewed = ScheduleService.ReadAll(store, plan);
                // The EOD task appears after the review, so Apply must stop before registering
                // anything.
                store.Tasks["EOD"] = new TaskSnapshot { Name = "EOD", Xml = Existing("EOD", @"C:\PLM\EOD.EXE"), State = 3 };

                var error = Assert.Throws<InvalidOperationException>(() => ScheduleService.Apply(store, plan, reviewed, Sid, folder.Path, DateTime.Now, false));

                Assert.Contains("EOD: the task changed since review.", error.Message);
                Assert.DoesNotContain(store.Calls, c => c.StartsWith("Register"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFailedRegistrationRestoresThePreviousTaskAndDeletesCreatedOnes(bool halfRegistered)
        {
            using (var folder = new TestFolder())
            using (var store = new MemoryTaskStore())
            {
                string old = Existing("POSClose", @"C:\PLSF\Term1\POSCLOSE.EXE");
                store.Tasks["POSClose"] = new TaskSnapshot { Name = "POSClose", Xml = old, State = 3 };
                var plan = new SchedulePlan();
                var reviewed = ScheduleService.ReadAll(store, plan);
                // POSClose already exists, and EOD, registered last, fails. Rollback must delete
                // the created No WReg, restore the old POSClose XML, and delete EOD only when the
                // failed call left it stored. Nothing is ever enabled.
                store.FailRegister = "EOD"; store.StoreBeforeFailing = halfRegistered;

                var error = Assert.Throws<InvalidOperationException>(() => ScheduleService.Apply(store, plan, reviewed, Sid, folder.Path, DateTime.Now, false));

                Assert.Contains("Previous tasks were restored", error.Message);
                Assert.Equal(new[] { "POSClose" }, store.Tasks.Keys);
                Assert.Equal(old, store.Tasks["POSClose"].Xml);
                Assert.Equal(halfRegistered, store.Calls.Contains("Delete EOD"));
                Assert.DoesNotContain(store.Calls, c => c.StartsWith("SetEnabled"));
            }
        }

        [Fact]
        public void ValidateKeepsTheRunOrderTheNextDayCrossingAndOneCycle()
        {
            var none = new Dictionary<string, TaskSnapshot>();
            // Times must rise in run order, and crossing midnight needs Next day. The whole
            // sequence must fit in 24 hours, so 23:00 to next-day 23:30, 24.5 hours, is refused,
            // as is a DayOffset of 2.
            Assert.Empty(ScheduleLogic.Validate(Plan("Daily", "23:28", "23:32", "00:10+"), none, Wednesday, false));
            Assert.Equal(new[] { "POSClose must be later than No WReg. For a midnight crossing, choose Next day." }, ScheduleLogic.Validate(Plan("Daily", "23:28", "23:28", "23:50"), none, Wednesday, false));
            Assert.Equal(new[] { "EOD must be later than POSClose. For a midnight crossing, choose Next day." }, ScheduleLogic.Validate(Plan("Daily", "23:28", "23:32", "00:10"), none, Wednesday, false));
            Assert.Equal(new[] { "Keep the closing sequence within one 24-hour cycle." }, ScheduleLogic.Validate(Plan("Daily", "23:00", "23:10", "23:30+"), none, Wednesday, false));
            var twoDays = Plan("Daily"); twoDays.Jobs[2].DayOffset = 2;
            Assert.Contains("EOD: Choose the same day or the next day.", ScheduleLogic.Validate(twoDays, none, Wednesday, false));
        }

        [Fact]
        public void FirstRunFollowsTheCycleDayForDailyWeeklyAndOneTimePlans()
        {
            // 23:28 has passed on Wednesday, so the whole cycle moves to Thursday, EOD included.
            var daily = Plan("Daily");
            Assert.Equal(new DateTime(2026, 12, 17, 23, 50, 0), ScheduleLogic.FirstRun(daily, daily.Jobs[2], Wednesday));
            // A weekly Monday plan starts its cycle on the next Monday. EOD, marked next day, runs
            // just after midnight on the following Tuesday.
            var weekly = Plan("Weekly", "23:28", "23:32", "00:10+"); weekly.WeekDays = 1 << (int)DayOfWeek.Monday;
            Assert.Equal(new DateTime(2026, 12, 21, 23, 28, 0), ScheduleLogic.FirstRun(weekly, weekly.Jobs[0], Wednesday));
            Assert.Equal(new DateTime(2026, 12, 22, 0, 10, 0), ScheduleLogic.FirstRun(weekly, weekly.Jobs[2], Wednesday));
            var once = Plan("Once", "23:28", "23:32", "00:10+");
            // A one-time plan keeps the Wednesday date even when a job time has passed. Validate
            // then refuses the two past jobs, while next-day EOD, still in the future, passes.
            Assert.Equal(new DateTime(2026, 12, 16, 23, 28, 0), ScheduleLogic.FirstRun(once, once.Jobs[0], Wednesday));
            Assert.Equal(new[] { "No WReg: a one-time schedule must be in the future.", "POS Close: a one-time schedule must be in the future." }, ScheduleLogic.Validate(once, new Dictionary<string, TaskSnapshot>(), Wednesday, false));
        }

        [Fact]
        public void ANextDayWeeklyTaskIsReadBackOnItsCycleDay()
        {
            var plan = Plan("Weekly", "23:28", "23:32", "00:10+"); plan.WeekDays = 1 << (int)DayOfWeek.Saturday; plan.Wake = true;
            // In a Saturday plan, the next-day EOD is scheduled on Sunday in the XML.
            // ReadDefinition must map it back to Saturday with DayOffset 1 and a start date on the
            // first Saturday after the Wednesday.
            string xml = ScheduleLogic.BuildXml(plan, plan.Jobs[2], Sid, Wednesday, false);

            Assert.Contains("<Sunday />", xml);
            var back = ScheduleLogic.ReadDefinition(xml);
            Assert.Equal("Weekly", back.Frequency);
            Assert.Equal(1 << (int)DayOfWeek.Saturday, back.WeekDays);
            Assert.Equal(new DateTime(2026, 12, 19), back.StartDate);
            // Executable and working folder are the job defaults. Wake survives the round trip and
            // CatchUp stays off.
            Assert.Equal(new[] { "00:10:00|1|C:\\PLM\\EOD.EXE|C:\\PLM" }, back.Jobs.Select(j => j.Time + "|" + j.DayOffset + "|" + j.Executable + "|" + j.WorkingDirectory));
            Assert.True(back.Wake);
            Assert.False(back.CatchUp);
        }

        [Fact]
        public void ReplacementIsRefusedForATaskOfAnotherProgram()
        {
            // A task is refused only when both its description and its executable differ from this
            // program's; either one matching allows the replacement. A foreign task using Password
            // sign-in gets a different message.
            string other = Existing("EOD", @"C:\Tools\cleanup.exe").Replace("FenroVik EOD Scheduler", "Vendor cleanup");
            Assert.Null(ScheduleLogic.ReplacementProblem(new TaskSnapshot { Name = "EOD", Xml = Existing("EOD", @"C:\PLM\EOD.EXE").Replace("FenroVik EOD Scheduler", "Vendor cleanup") }));
            Assert.Equal("A different program already uses this task name. Review the existing task in Windows Task Scheduler first.", ScheduleLogic.ReplacementProblem(new TaskSnapshot { Name = "EOD", Xml = other }));
            Assert.Null(ScheduleLogic.ReplacementProblem(new TaskSnapshot { Name = "EOD", Xml = Existing("EOD", @"C:\Tools\cleanup.exe") }));
            Assert.StartsWith("This existing task uses a different sign-in method.", ScheduleLogic.ReplacementProblem(new TaskSnapshot { Name = "EOD", Xml = other.Replace("InteractiveToken", "Password") }));
        }

        [Fact]
        public void CloseResultReadsThePosCloseLineInsideTheRunWindow()
        {
            using (var folder = new TestFolder())
            {
                // Each line holds tab-separated time, program, terminal, action and result. The
                // third line separates date and time with one space instead of two.
                folder.Write("Activity.log", "12/16/2026  22:20:00\tPOSCLOSE.EXE\tTerm1\tClose\tSuccess\n12/16/2026  21:59:59\tPOSCLOSE.EXE\tTerm1\tClose\tFailed\n12/16/2026 21:59:00\tPOSCLOSE.EXE\tTerm1\tClose\tFailed\n12/16/2026  22:25:00\tEOD.EXE\tTerm1\tClose\tFailed\n");

                // From 22:00 the 22:20 success is found, and a start two seconds after it still
                // counts that line. EOD.EXE lines are ignored, so a start at 22:25 finds no
                // result. A Failed line adds the hint to review the logs.
                Assert.Equal("Pennylane close result: Success (22:20:00).", PosDiagnostics.CloseResult(folder.Path, new DateTime(2026, 12, 16, 22, 0, 0)));
                Assert.Equal("Pennylane close result: Success (22:20:00).", PosDiagnostics.CloseResult(folder.Path, new DateTime(2026, 12, 16, 22, 20, 2)));
                Assert.Equal("Pennylane close result: Failed (21:59:59). Review Activity.log and PosClose.txt in the working folder.", PosDiagnostics.CloseResult(folder.Path, new DateTime(2026, 12, 16, 21, 0, 0)));
                Assert.StartsWith("Pennylane has not recorded a close result for this run.", PosDiagnostics.CloseResult(folder.Path, new DateTime(2026, 12, 16, 22, 25, 0)));
            }
        }

        [Fact]
        public void PosCloseNeedsNoWRegBeforeIt()
        {
            var tasks = new Dictionary<string, TaskSnapshot>();
            var both = Plan("Daily");
            // With both jobs selected, only missed-run recovery is refused. POS Close alone needs
            // an existing No WReg task that is enabled and has no recovery; a disabled one, State
            // 1, counts as absent.
            Assert.Null(PosDiagnostics.SchedulePrerequisite(both, tasks));
            both.CatchUp = true;
            Assert.StartsWith("Turn off missed-run recovery for POS Close", PosDiagnostics.SchedulePrerequisite(both, tasks));
            var alone = Plan("Daily"); alone.Jobs[0].Selected = false;
            Assert.StartsWith("No WReg must run before POS Close.", PosDiagnostics.SchedulePrerequisite(alone, tasks));
            var recovering = Plan("Daily"); recovering.CatchUp = true;
            tasks["No WReg"] = new TaskSnapshot { Name = "No WReg", Xml = ScheduleLogic.BuildXml(recovering, recovering.Jobs[0], Sid, Wednesday, true), State = 3 };
            Assert.StartsWith("The existing No WReg task uses missed-run recovery.", PosDiagnostics.SchedulePrerequisite(alone, tasks));
            tasks["No WReg"].State = 1;
            Assert.StartsWith("No WReg must run before POS Close.", PosDiagnostics.SchedulePrerequisite(alone, tasks));
            tasks["No WReg"] = new TaskSnapshot { Name = "No WReg", Xml = Existing("No WReg", @"C:\PLSF\Term1\NOWREG.EXE"), State = 3 };
            Assert.Null(PosDiagnostics.SchedulePrerequisite(alone, tasks));

            // A manual close is allowed only after No WReg ran today, in state 3, with result 0. A
            // missing task, yesterday's run, another state or a non-zero result all throw the same
            // message.
            PosDiagnostics.CheckBeforeManualClose(new TaskSnapshot { Xml = "<Task />", State = 3, LastRun = DateTime.Today.AddMinutes(1), LastResult = 0 });
            foreach (var noWReg in new[] { new TaskSnapshot(), new TaskSnapshot { Xml = "<Task />", State = 3, LastRun = DateTime.Today.AddMinutes(-1) }, new TaskSnapshot { Xml = "<Task />", State = 4, LastRun = DateTime.Today.AddMinutes(1) }, new TaskSnapshot { Xml = "<Task />", State = 3, LastRun = DateTime.Today.AddMinutes(1), LastResult = 1 } })
                Assert.Equal("Run No WReg first today and wait for it to finish before running POS Close.", Assert.Throws<InvalidOperationException>(() => PosDiagnostics.CheckBeforeManualClose(noWReg)).Message);
        }

        [Fact]
        public void PreferencesKeepEachJobAndFallBackToDefaultsWhenUnreadable()
        {
            // LocalData.Root and Warning are process-wide, so the originals are restored in
            // finally.
            string root = LocalData.Root;
            using (var folder = new TestFolder())
            {
                try
                {
                    LocalData.Root = folder.Path; LocalData.Warning = "";
                    // The values differ from the defaults, including a next-day EOD at 00:15 and a
                    // deselected first job, so any field left unsaved would show up.
                    var plan = Plan("Weekly", "22:00", "22:30", "00:15+"); plan.WeekDays = 65; plan.Wake = true; plan.Highest = true; plan.Account = @"SHOP\pos";
                    plan.Jobs[1].Executable = @"D:\Pos\CLOSE.EXE"; plan.Jobs[1].WorkingDirectory = @"D:\Pos"; plan.Jobs[1].Arguments = "/quiet"; plan.Jobs[0].Selected = false;
                    LocalData.Save(plan);
                    // The second save writes over the file the first one created; loading must
                    // still return the same plan.
                    LocalData.Save(plan);

                    var back = LocalData.Load();
                    Assert.Equal(new object[] { @"SHOP\pos", "Weekly", 65, true, false, true }, new object[] { back.Account, back.Frequency, back.WeekDays, back.Wake, back.CatchUp, back.Highest });
                    Func<Job, string> row = j => string.Join("|", j.Name, j.Executable, j.WorkingDirectory, j.Arguments, j.Time, j.DayOffset, j.Selected);
                    Assert.Equal(plan.Jobs.Select(row), back.Jobs.Select(row));
                    Assert.Equal("", LocalData.Warning);

                    // Malformed XML with a non-numeric weekdays value must not throw. Load falls
                    // back to the defaults, whose weekday mask is 62, and sets the warning.
                    folder.Write("Preferences.xml", "<Preferences weekdays=\"many\">");
                    var defaults = LocalData.Load();
                    Assert.Equal(Job.Defaults().Select(row), defaults.Jobs.Select(row));
                    Assert.Equal(62, defaults.WeekDays);
                    Assert.StartsWith("Saved preferences could not be read. Defaults were loaded.", LocalData.Warning);
                }
                finally { LocalData.Root = root; LocalData.Warning = ""; }
            }
        }
    }
}
