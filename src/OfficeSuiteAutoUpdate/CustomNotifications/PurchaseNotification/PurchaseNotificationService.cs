/*
 * Shows a one-off purchase reminder once the shared abandoned-purchase settings stop changing for
 * a set delay, and handles what the user picks. Start attaches to the config provider and, while
 * the feature is enabled, to settings change notifications. Each change restarts a single-shot
 * timer unless a reminder is already showing. When the timer fires, the reminder is built on the
 * UI dispatcher and shown only in free mode. Clicking upgrade records analytics, stores a tracking
 * id in shared settings, and either launches a new app or brings a running one forward; closing
 * and upgrading both end in HideNotification, which clears the active reminder so the cycle can
 * begin again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using System.Windows;
using AutoUpdate.CustomNotifications;
using QuareFen.Configuration.LocalStorageSettings;
using MSAppNS.InstanceRunner;
using MSAppNS.MSConnect;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using Prism.Commands;

namespace OfficeSuiteAutoUpdate.CustomNotifications.PurchaseNotification
{
    internal class PurchaseNotificationService : CustomNotificationService, IDisposable
    {
        private readonly ISharedSettingsRepository settingsRepository;
        private readonly IAbandonedPurchaseConfigProvider abandonedPurchaseConfigProvider;
        private readonly IGA4Analytics ga4Analytics;
        private readonly IEnumerable<string> productNames;

        private DelegateCommand upgradeCommand;
        private DelegateCommand closeCommand;
        /// <summary>
        /// Null whenever no reminder is shown; OnCartSettingsChanged checks this to decide whether
        /// to restart the countdown.
        /// </summary>
        private PurchaseNotification activeNotification;
        private Timer notificationTimer;
        private GA4UserFlowData userFlowData;
        /// <summary>
        /// Set when the reminder is shown and used by Upgrade to report how long it was up before
        /// the click.
        /// </summary>
        private DateTime timeOfCreationUtc;

        /// <summary>
        /// Null before Start and while the feature is disabled; the config change handler relies on
        /// that to avoid subscribing twice.
        /// </summary>
        private IDisposable settingsSubscription;

        public PurchaseNotificationService(ISharedSettingsRepository settingsRepository, IAbandonedPurchaseConfigProvider abandonedPurchaseConfigProvider, IGA4Analytics ga4Analytics, IEnumerable<string> productNames, int purchaseNotificationDelay, double marginBottom = 16, double marginRight = 20)
            : base(marginBottom, marginRight)
        {
            this.settingsRepository = settingsRepository;
            this.abandonedPurchaseConfigProvider = abandonedPurchaseConfigProvider;
            this.ga4Analytics = ga4Analytics;
            this.productNames = productNames;

            upgradeCommand = new DelegateCommand(Upgrade);
            closeCommand = new DelegateCommand(CloseNotification);

            // The delay is given in seconds and converted to milliseconds, so 30 becomes 30000. It
            // must be positive, because the timer rejects an interval of zero or less. With
            // AutoReset false, each Start raises Elapsed once.
            notificationTimer = new Timer(TimeSpan.FromSeconds(purchaseNotificationDelay).TotalMilliseconds) { AutoReset = false };
            userFlowData = new GA4UserFlowData("Notification complete order", TriggeredBySource.ABANDONED_PURCHASE_HINT);
            notificationTimer.Elapsed += NotificationTimer_Elapsed;
        }

        public void Start()
        {
            if (abandonedPurchaseConfigProvider.GetAbandonedPurchaseConfig().IsEnabled)
            {
                // Subscribes only if the feature is enabled now; later enable or disable changes
                // arrive through the Changed event attached below.
                settingsSubscription = settingsRepository.SubscribeForNotifications<IAbandonedPurchaseSettings>(OnCartSettingsChanged);
            }
            
            abandonedPurchaseConfigProvider.Changed += AbandonedPurchaseConfigProvider_Changed;
        }


        public void Dispose()
        {
            abandonedPurchaseConfigProvider.Changed -= AbandonedPurchaseConfigProvider_Changed;
            settingsSubscription?.Dispose();
            notificationTimer.Stop();
            notificationTimer.Dispose();
        }

        protected override void HideNotification(CustomNotification notification)
        {
            notificationTimer.Stop();
            base.HideNotification(notification);
            // Clearing this lets the next settings change start a new countdown.
            activeNotification = null;
        }

        private void Upgrade()
        {
            try
            {
                var cartSettings = settingsRepository.Read<IAbandonedPurchaseSettings>();
                ga4Analytics.TrackPremiumHintClicked(userFlowData, cartSettings.HasTrial, timeOfCreationUtc.SinceUtcNow());

                var runningOfficeSuiteApps = GetRunningOfficeSuiteApps();

                // With no matching process running, the app is started fresh instead of activated.
                if (runningOfficeSuiteApps.Count() == 0)
                {
                    LaunchNewApp(cartSettings);
                }
                else
                {
                    var appsWithNonMinimizedWindow = GetAppsWithNonMinimizedWindow(runningOfficeSuiteApps);

                    Process appToActivate = null;

                    // Prefers a visible window whose process name matches the one saved with the
                    // cart, and otherwise falls back to the first running app even if it is
                    // minimized. Example: A is running minimized, B is visible and the cart names
                    // C, so nothing matches and A, found first, is activated.
                    if (appsWithNonMinimizedWindow.Count > 0)
                    {
                        appToActivate = appsWithNonMinimizedWindow.FirstOrDefault(app => app.ProcessName == cartSettings.ProcessName);
                    }

                    if (appToActivate == null)
                    {
                        appToActivate = runningOfficeSuiteApps.First();
                    }

                    // Stores the tracking id and the chosen process id in one atomic update before
                    // the window is raised.
                    settingsRepository.ReadWriteAtomic<IPurchaseNotificationSettings>(purchaseNotificationSettings =>
                    {
                        purchaseNotificationSettings.GA4TrackingId = userFlowData.TrackingId.ToString();
                        purchaseNotificationSettings.ActivatedProcessId = appToActivate.Id;
                    });

                    appToActivate.BringWindowToFront();
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even after an exception, which the empty catch swallows, so a click always
                // closes the reminder.
                HideNotification(activeNotification);
            }
        }

        private List<Process> GetAppsWithNonMinimizedWindow(IEnumerable<Process> runningOfficeSuiteApps)
        {
            List<Process> appsWithNonMinimizedWindow = new List<Process>();

            foreach (var app in runningOfficeSuiteApps)
            {
                // Keeps a process when IsIconic returns false for its main window handle.
                if (!app.MainWindowHandle.IsIconic())
                {
                    appsWithNonMinimizedWindow.Add(app);
                }
            }

            return appsWithNonMinimizedWindow;
        }

        private void LaunchNewApp(IAbandonedPurchaseSettings cartSettings)
        {
            // Only the tracking id is stored, since there is no process id to record before the
            // launch.
            settingsRepository.ReadWriteAtomic<IPurchaseNotificationSettings>(purchaseNotificationSettings =>
            {
                purchaseNotificationSettings.GA4TrackingId = userFlowData.TrackingId.ToString();
            });

            // The cart's process name plus ".exe" selects the module to open.
            Runner.OpenModuleWithAbandonedPurchase(cartSettings.ProcessName + ".exe");
        }

        private void CloseNotification()
        {
            HideNotification(activeNotification);
        }

        private void AbandonedPurchaseConfigProvider_Changed(object sender, EventArgs e)
        {
            if (abandonedPurchaseConfigProvider.GetAbandonedPurchaseConfig().IsEnabled)
            {
                if (settingsSubscription == null)
                {
                    // This guard keeps a single subscription when the enabled notification
                    // repeats.
                    settingsSubscription = settingsRepository.SubscribeForNotifications<IAbandonedPurchaseSettings>(OnCartSettingsChanged);
                }
            }
            else
            {
                // Disposing and then nulling the subscription lets a later enable subscribe again.
                settingsSubscription?.Dispose();
                settingsSubscription = null;
            }
        }

        private void OnCartSettingsChanged(IEnumerable<string> propertiesChanged)
        {
            if (activeNotification == null)
            {
                // Stop then Start restarts the countdown, so the reminder appears only after the
                // changes pause. Example: with a 30 s delay and changes at 0 s and 20 s, the timer
                // fires at 50 s. Changes made while a reminder is shown are ignored.
                notificationTimer.Stop();
                notificationTimer.Start();
            }
        }

        private void NotificationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, so the UI work is posted to the WPF
            // dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // In any other mode nothing is shown, and the timer stays idle until the next
                // settings change.
                if (MSConnect.Instance.ApplicationMode.IsFree)
                {
                    timeOfCreationUtc = DateTime.UtcNow;
                    activeNotification = new PurchaseNotification();
                    activeNotification.CloseCommand = closeCommand;
                    activeNotification.UpgradeCommand = upgradeCommand;
                    ShowNotification(activeNotification);
                    var cartSettings = settingsRepository.Read<IAbandonedPurchaseSettings>();
                    ga4Analytics.TrackPremiumHintShown(userFlowData, cartSettings.HasTrial);
                }
            }));
        }

        private IEnumerable<Process> GetRunningOfficeSuiteApps()
        {
            var runningApps = Process.GetProcesses();
            List<Process> officeSuiteApps = new List<Process>();

            foreach (var process in runningApps)
            {
                // Process names carry no extension and are compared exactly and case-sensitively
                // with the configured names.
                if (productNames.Contains(process.ProcessName))
                {
                    officeSuiteApps.Add(process);
                }
            }

            return officeSuiteApps;
        }
    }
}
