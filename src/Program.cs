/*
 * Chooses how the program runs from its command-line arguments and scans them left to right. The
 * first recognised flag wins: a single headless watchdog pass, writing a diagnostic report to the
 * data directory, or opening the window in capture mode with the next argument as its output
 * folder. Without any of these, the normal window opens. Any exception is logged as fatal and
 * exits with code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace AuraPrint
{
    public static class Program
    {
        /// <summary>
        /// WPF windows require a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args != null && args.Length > 0)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].Equals("--watchdog-once", StringComparison.OrdinalIgnoreCase))
                        {
                            PrinterEngine.RunWatchdogOnce();
                            return 0;
                        }

                        if (args[i].Equals("--diagnose", StringComparison.OrdinalIgnoreCase))
                        {
                            string report = PrinterEngine.BuildFullDiagnosticText();
                            string outPath = Path.Combine(AppMeta.DataDir, "last_diagnose.txt");
                            // Overwrites the previous report on each run.
                            File.WriteAllText(outPath, report, Encoding.UTF8);
                            return 0;
                        }

                        // A trailing "--capture" with no folder after it is ignored, so the loop
                        // continues and the normal window opens.
                        if (args[i].Equals("--capture", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                        {
                            var appCapture = new Application();
                            appCapture.Run(new MainWindow(args[i + 1]));
                            return 0;
                        }
                    }
                }

                var app = new Application();
                app.Run(new MainWindow(null));
                return 0;
            }
            catch (Exception ex)
            {
                AppMeta.AppendLogFile("FATAL: " + ex);
                // A failure while showing the message box is ignored, so the exit code 1 is still
                // returned.
                try { MessageBox.Show("Ошибка запуска AURAPrint:\n" + ex.Message, AppMeta.AppTitle, MessageBoxButton.OK, MessageBoxImage.Error); }
                catch { }
                return 1;
            }
        }
    }
}
