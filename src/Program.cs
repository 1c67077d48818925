using Microsoft.Win32;
using System;
using System.Windows;

namespace FenroVik {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            try {
                var app = new Application();
                // Marking the exception handled keeps the window open after a UI error has been
                // logged and shown.
                app.DispatcherUnhandledException += (s,e) => { LocalData.Log(e.Exception.ToString()); MessageBox.Show(e.Exception.Message,"FenroVik", MessageBoxButton.OK, MessageBoxImage.Hand); e.Handled = true; };
                // Administrator rights are checked at startup because installing the worker needs
                // them.
                if (!SessionAccount.IsAdmin()) { MessageBox.Show("Please open FenroVik Operations as administrator."); return 1; }
                var window = new SchedulerWindow(false);
                app.Run(window.Window);
                return 0;
            } catch (Exception ex) { LocalData.Log(ex.ToString()); MessageBox.Show(ex.Message, "FenroVik could not open", MessageBoxButton.OK, MessageBoxImage.Hand); return 1; }
        }
    }
}
