/*
 * Watches one folder with a FileSystemWatcher and reacts to each file created or renamed there
 * whose extension is in a fixed set of document types by queuing a popup on the UI dispatcher.
 * Each popup shows the file name. Its DataContext command opens the file through the shell and
 * then closes the popup, and its CloseCommand only closes it; both go through HideNotification. No
 * events arrive until Start runs, and Stop disposes the watcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;

namespace AutoUpdate.CustomNotifications
{
    /// <summary>
    /// Watches a folder and offers to open each new document of a type the suite reads.
    /// </summary>
    public class ReceivedFilesNotificationService : CustomNotificationService
    {
        /// <summary>
        /// Compared ignoring case, so "Report.PDF" matches; a name without an extension gives an
        /// empty string, which is not in the set.
        /// </summary>
        private static readonly HashSet<string> SuiteExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".docm", ".dot", ".dotx", ".rtf", ".odt",
            ".xls", ".xlsx", ".xlsm", ".xlt", ".xltx", ".csv", ".ods",
            ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".pot", ".potx", ".odp",
            ".pdf"
        };

        private readonly string folder;
        private FileSystemWatcher watcher;

        public ReceivedFilesNotificationService(string folder, double marginBottom = 16, double marginRight = 20)
            : base(marginBottom, marginRight)
        {
            this.folder = folder;
        }

        public Task Start()
        {
            watcher = new FileSystemWatcher(folder);
            watcher.Created += (sender, e) => OnFileArrived(e.FullPath);
            // Browsers download under a temporary name and rename the file when it is complete.
            watcher.Renamed += (sender, e) => OnFileArrived(e.FullPath);
            // Events start only here and arrive on thread-pool threads, which is why OnFileArrived
            // hops to the dispatcher before building a window.
            watcher.EnableRaisingEvents = true;
            return Task.CompletedTask;
        }

        public void Stop()
        {
            // The null check lets Stop run before Start, or twice.
            watcher?.Dispose();
            watcher = null;
        }

        private void OnFileArrived(string path)
        {
            if (!SuiteExtensions.Contains(Path.GetExtension(path)))
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var notification = new CustomNotification
                {
                    Style = (Style)Application.Current.FindResource("ReceivedFileNotificationStyle"),
                    Title = Path.GetFileName(path)
                };
                notification.CloseCommand = new DelegateCommand(() => HideNotification(notification));
                // The style binds the Open button to the popup's DataContext.
                notification.DataContext = new DelegateCommand(() =>
                {
                    // UseShellExecute lets Windows pick the program registered for the extension;
                    // without it .NET tries to run the document itself as an executable.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    HideNotification(notification);
                });
                ShowNotification(notification);
            }));
        }
    }
}
