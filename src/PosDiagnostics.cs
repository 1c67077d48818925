/*
 * Reports what Pennylane logged for a scheduled POS Close run, whether W_REG.EXE is open, and
 * whether a close may go ahead. CloseResult searches Activity.log for the newest POSCLOSE.EXE
 * entry near the task's last run time. RegisterRunning feeds both RegisterState and
 * CheckBeforeManualClose. SchedulePrerequisite checks a schedule plan against existing task
 * snapshots, and CheckBeforeManualClose checks a manual start, so POS Close always follows No
 * WReg. Failures come back as message strings, except in CheckBeforeManualClose, which throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FenroVik {
    public static class PosDiagnostics {
        public static string CloseResult(string directory, DateTime lastRun) {
            // A last run dated before the year 2000 is treated as no run at all, so the log is not
            // searched.
            if (lastRun.Year < 2000) return "Pennylane close result: no scheduled run to check yet.";
            try {
                string path = Path.Combine(directory, "Activity.log");
                if (!File.Exists(path)) return "Pennylane Activity.log was not found. A zero exit code alone does not confirm a successful close.";
                string result = null; DateTime loggedAt = DateTime.MinValue;
                // FileShare.ReadWrite lets the log be read while another process still has it open
                // for writing.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(file)) {
                    // For logs over 1 MiB, only the last MiB is scanned, and the first ReadLine
                    // throws away the partial line the seek landed in.
                    if (file.Length > 1024 * 1024) { file.Seek(-1024 * 1024, SeekOrigin.End); reader.ReadLine(); }
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        string[] parts = line.Split('\t');
                        // Only lines with at least five tab-separated fields whose second field is
                        // POSCLOSE.EXE count, and the last field is taken as the result.
                        if (parts.Length < 5 || !parts[1].Trim().Equals("POSCLOSE.EXE", StringComparison.OrdinalIgnoreCase)) continue;
                        DateTime when;
                        // Timestamps may have one or two spaces between date and time, and lines
                        // whose timestamp won't parse are skipped.
                        if (!DateTime.TryParseExact(parts[0].Trim(), new[] { "MM/dd/yyyy  HH:mm:ss", "MM/dd/yyyy HH:mm:ss" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out when)) continue;
                        // The entry must fall between 2 seconds before and 1 hour after the last
                        // run, and the latest one wins. For example, with a last run at 22:00:00,
                        // an entry at 22:05:10 beats one at 21:59:59, and one at 23:00:01 is
                        // ignored.
                        if (when >= lastRun.AddSeconds(-2) && when <= lastRun.AddHours(1) && when >= loggedAt) { loggedAt = when; result = parts[parts.Length - 1].Trim(); }
                    }
                }
                return result == null ? "Pennylane has not recorded a close result for this run. Check its reports before treating the close as complete."
                    : "Pennylane close result: " + result + " (" + loggedAt.ToString("HH:mm:ss") +")." + (result.Equals("Failed", StringComparison.OrdinalIgnoreCase) ? " Review Activity.log and PosClose.txt in the working folder." : "");
            } catch (Exception ex) { return "Pennylane log could not be checked: " + ex.Message; }
        }

        public static bool RegisterRunning() {
            // The process is looked up by name without the .exe extension, and every handle
            // returned is disposed even after the count is read.
            Process[] processes = Process.GetProcessesByName("W_REG");
            try { return processes.Length > 0; }
            finally { foreach (var process in processes) process.Dispose(); }
        }

        public static string RegisterState() {
            if (!RegisterRunning()) return "W_REG.EXE is currently closed. This is its present state, not proof of an earlier task result.";
            return "W_REG.EXE is currently open. No WReg asks it to close before POS Close.";
        }

        // POS Close must follow No WReg. Missed-run recovery could start the
        // two tasks together, so it is refused for POS Close and for an
        // existing No WReg task it depends on.
        public static string SchedulePrerequisite(SchedulePlan plan, Dictionary<string, TaskSnapshot> tasks) {
            // Returning null means there is no objection, which includes any plan that does not
            // select POSClose.
            if (!plan.Jobs.Any(j => j.Name == "POSClose" && j.Selected)) return null;
            if (plan.CatchUp) return "Turn off missed-run recovery for POS Close so Windows cannot start it together with a delayed No WReg task.";
            if (plan.Jobs.Any(j => j.Name == "No WReg" && j.Selected)) return null;
            TaskSnapshot noWReg;
            // A No WReg task that is missing or disabled cannot supply the earlier run, so one
            // must be selected or resumed.
            if (!tasks.TryGetValue("No WReg", out noWReg) || !noWReg.Exists || !noWReg.Enabled)
                return "No WReg must run before POS Close. Select No WReg too, or resume its existing earlier schedule.";
            // The existing No WReg definition is parsed from its stored XML only to read its
            // missed-run setting.
            var before = ScheduleLogic.ReadDefinition(noWReg.Xml);
            if (before.CatchUp)
                return "The existing No WReg task uses missed-run recovery. Select it with POS Close and save both with recovery off to preserve their scheduled order.";
            return null;
        }

        // The same rule applied to a manually started close: refuse it while
        // W_REG.EXE is open or No WReg has not finished successfully today.
        public static void CheckBeforeManualClose(TaskSnapshot noWReg) {
            if (RegisterRunning()) throw new InvalidOperationException("Run No WReg first and wait for W_REG.EXE to close, then run POS Close.");
            // The close is refused when No WReg is in state 2 or 4, ended with a nonzero result,
            // or last ran on any day but today.
            if (!noWReg.Exists || noWReg.State == 2 || noWReg.State == 4 || noWReg.LastResult != 0 || noWReg.LastRun.Date != DateTime.Today)
                throw new InvalidOperationException("Run No WReg first today and wait for it to finish before running POS Close.");
        }
    }
}
