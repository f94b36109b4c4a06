using System;
using System.IO;
using System.Windows;

namespace Style
{
    /*
     * Error handling: every caught failure is logged, then shown.
     */
    public static class errors
    {
        private static readonly string logFile = Path.Combine(Path.GetTempPath(), "style_errors.log");

        // Appends the exception, with date and time, to the log file and returns the message to show.
        public static string Log(Exception er)
        {
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + er + Environment.NewLine);
            return er.Message;
        }

        public static void Display(string message, string caption, MessageBoxImage icon)
        {
            MessageBox.Show(message, caption ?? "ERROR", MessageBoxButton.OK, icon);
        }
    }
}
