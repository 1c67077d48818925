/*
 * Starts one windowless scheduled backup when given exactly --backup-run and a folder; otherwise
 * opens the scheduler window for an administrator.
 */
using System;
using System.Windows;

namespace FenroVik {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            // The scheduled backup task runs the worker with --backup-run "<state folder>"; it
            // needs no window and no administrator rights.
            if (args.Length == 2 && args[0] == "--backup-run") return BackupTasks.RunHeadless(args[1]);
            try {
                var app = new Application();
                // Logs and shows unhandled UI exceptions, then marks them handled so the window
                // stays open.
                app.DispatcherUnhandledException += (s,e) => { LocalData.Log(e.Exception.ToString()); MessageBox.Show(e.Exception.Message,"FenroVik", MessageBoxButton.OK, MessageBoxImage.Hand); e.Handled = true; };
                // Only the window path requires administrator rights.
                if (!SessionAccount.IsAdmin()) { MessageBox.Show("Please open FenroVik Operations as administrator."); return 1; }
                var window = new SchedulerWindow(false);
                app.Run(window.Window);
                return 0;
            } catch (Exception ex) { LocalData.Log(ex.ToString()); MessageBox.Show(ex.Message, "FenroVik could not open", MessageBoxButton.OK, MessageBoxImage.Hand); return 1; }
        }
    }
}
