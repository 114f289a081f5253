/*
 * Keeps one running copy of the tray app through a named mutex and turns each later start into a
 * text message over a named pipe. OnStartup either forwards that start's arguments and shuts down,
 * or it loads the shared resource dictionary, subscribes to toast activation, creates the tray
 * icon, starts the pipe loop and runs a first check. Each check compares the version UpdateServer
 * gives for the platform with the entry assembly's version. It then shows a balloon whose text is
 * looked up by a key the subclass supplies. OnExit stops the pipe loop and releases the mutex only
 * in the copy that owns it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AutoUpdate.Notifications.Activator;
using MSAppNS.AutoUpdate;
using QuareFen.Logging;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace AutoUpdate
{
    /// <summary>
    /// The updater's tray application. One instance runs per user; it checks for updates at start, and again when a
    /// second start sends its request down the pipe or a toast is activated, and shows the result in a balloon.
    /// </summary>
    public abstract class AutoUpdateApplication : Application
    {
        private const int BalloonTimeoutInMilliseconds = 5000;
        /// <summary>
        /// How long a later start waits for the running copy's pipe; on timeout the error is logged
        /// and the start still shuts down.
        /// </summary>
        private const int PipeConnectTimeoutInMilliseconds = 3000;

        private readonly string appName;
        private readonly string instanceName;
        private readonly string platform;
        private readonly CancellationTokenSource pipeCancellation = new CancellationTokenSource();
        private Mutex instanceMutex;
        private bool isAlreadyRunning;
        private NotifyIcon notifyIcon;

        protected AutoUpdateApplication(string appName, string instanceName, string platform)
        {
            this.appName = appName;
            this.instanceName = instanceName;
            this.platform = platform;
        }

        protected abstract IEnumerable<string> ProductApps { get; }

        protected abstract string BalloonNotificationIconPath { get; }

        /// <summary>
        /// This key and the next two are looked up with FindResource; each must name a string
        /// resource, or the lookup or the cast throws.
        /// </summary>
        protected abstract string UpToDateStringKey { get; }

        protected abstract string NewUpdateAvailableStringKey { get; }

        protected abstract string NewUpdateAvailableTooltipStringKey { get; }

        /// <summary>
        /// Every start must use the same name: the owner listens on it, and a later start connects
        /// to it on the local machine.
        /// </summary>
        protected abstract string PipeServerName { get; }

        protected abstract string AnalyticsModuleId { get; }

        protected abstract string TAG { get; }

        protected abstract bool CheckSynchronizer { get; }

        protected abstract bool CanSkipUpdates { get; }

        protected abstract void RegisterForWin10Notifications();

        protected abstract void SubscribeForToastNotifications(EventHandler<NotificationActivatedArgs> handler);

        protected bool IsAlreadyRunning() => isAlreadyRunning;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            instanceMutex = new Mutex(true, instanceName, out var createdNew);
            if (!createdNew)
            {
                isAlreadyRunning = true;
                // The arguments are joined with single spaces, so /check and now become "/check
                // now"; the receiver only logs the text.
                SendRequestToRunningInstance(string.Join(" ", e.Args));
                // Shutdown still raises OnExit, and the return keeps the rest of startup from
                // running in this copy.
                Shutdown();
                return;
            }

            // This must come before the first CheckForUpdates, whose FindResource calls throw for
            // a key that is not found.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/AutoUpdateCommon;component/AutoUpdateResources.xaml")
            });
            RegisterForWin10Notifications();
            // Toasts are activated on a COM thread; the check runs on the UI thread.
            SubscribeForToastNotifications((sender, args) =>
            {
                Log.WriteRelease(TAG, $"Toast activated with '{args.Arguments}'.");
                Dispatcher.BeginInvoke(new Action(CheckForUpdates));
            });
            notifyIcon = new NotifyIcon
            {
                Icon = new Icon(GetResourceStream(new Uri(BalloonNotificationIconPath, UriKind.Relative)).Stream),
                Text = appName,
                Visible = true
            };
            // Not awaited, so startup can finish; the loop ends only when OnExit cancels the
            // token.
            _ = ServePipeAsync(pipeCancellation.Token);
            CheckForUpdates();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            notifyIcon?.Dispose();
            pipeCancellation.Cancel();
            // A start that did not create the mutex doesn't own it, and ReleaseMutex would throw
            // ApplicationException there.
            if (!isAlreadyRunning)
            {
                instanceMutex?.ReleaseMutex();
            }

            instanceMutex?.Dispose();
            base.OnExit(e);
        }

        private void CheckForUpdates()
        {
            var newestVersion = UpdateServer.GetLatestVersion(platform);
            var installedVersion = Assembly.GetEntryAssembly().GetName().Version;
            Log.WriteRelease(TAG, $"Update check for {platform}: installed {installedVersion}, newest {newestVersion}.");
            var textKey = UpToDateStringKey;
            if (newestVersion != null && newestVersion > installedVersion)
            {
                textKey = NewUpdateAvailableStringKey;
                notifyIcon.Text = (string)FindResource(NewUpdateAvailableTooltipStringKey);
            }

            notifyIcon.ShowBalloonTip(BalloonTimeoutInMilliseconds, appName, (string)FindResource(textKey), ToolTipIcon.Info);
        }

        private async Task ServePipeAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                // Only one server end exists at a time, so a second sender waits in Connect until
                // this pass ends and the using declaration disposes the server.
                using var server = new NamedPipeServerStream(PipeServerName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await server.WaitForConnectionAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                using var reader = new StreamReader(server);
                // ReadToEndAsync completes when the client disposes its end, so the whole request
                // is logged.
                Log.WriteRelease(TAG, $"Request from another start: '{await reader.ReadToEndAsync()}'.");
                // Started from OnStartup, this continues on the UI thread.
                CheckForUpdates();
            }
        }

        private void SendRequestToRunningInstance(string request)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeServerName, PipeDirection.Out);
                client.Connect(PipeConnectTimeoutInMilliseconds);
                using var writer = new StreamWriter(client);
                writer.Write(request);
            }
            catch (Exception exception) when (exception is TimeoutException || exception is IOException)
            {
                Log.WriteRelease(TAG, $"The running instance did not take the request: {exception.Message}");
            }
        }
    }
}
