/*
 * Runs the OfficeSuite update process: startup configures dependency injection, lets the base
 * class start, and then stops if another instance is already running. Otherwise it optionally
 * starts a watcher for new files in the Downloads folder and starts the abandoned-purchase
 * notification service. It then migrates the GCM SQLite database, holds a handle on its file, and
 * starts a push-notification listener whose kind depends on the configured notification mode.
 * Subscription-change messages pass through a debouncer and then trigger a single purchase refresh
 * at a time. On exit the file handle, the debouncer and the purchase service are disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using AutoUpdate;
using AutoUpdate.CustomNotifications;
using AutoUpdate.DIConfig;
using AutoUpdate.Notifications;
using AutoUpdate.Notifications.Activator;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32.SafeHandles;
using QuareFen.Configuration;
using MSAppNS.Utils.Analytics;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Listener;
using QuareFen.Firebase.Listener.EventArguments;
using QuareFen.Firebase.Storage;
using QuareFen.Firebase.Storage.Migrations;
using QuareFen.Storage.SQLite;
using QuareFen.Storage.SQLite.Implementation;
using QuareFen.Telemetry;
using MSAppNS.Firebase;
using MSAppNS.MSConnect;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.Utils;
using NativeWrappers;
using OfficeSuite.Settings;
using OfficeSuiteAutoUpdate.CustomNotifications.PurchaseNotification;
using OfficeSuiteAutoUpdate.Notifications;
using Sentry.Log4Net;
using CommonServiceLocator;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Components.GcmDriver.Crypto;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Register;
using MSAppNS;
using QuareFen.Logging;
using QuareFen.Storage.SQLite.Migrations;


namespace OfficeSuiteAutoUpdate
{
    public partial class App : AutoUpdateApplication
    {
        /// <summary>
        /// These five names make up ProductApps, which is handed to the base class and to the
        /// purchase notification service.
        /// </summary>
        private const string DocumentsProcessName = "Documents";
        private const string SheetsProcessName = "Sheets";
        private const string SlidesProcessName = "Slides";
        private const string PdfProcessName = "PDF";
        private const string MailProcessName = "Mail";

        /// <summary> 
        /// Unique ID defining the OfficeSuite app.
        /// </summary> 
        private const string InstanceName = "5E743582-25FD-47D3-B5ED-BD4C8EA92653";

        /// <summary>
        /// Pattern layout for the Firebase log file: timestamp, thread, level left-padded to five
        /// characters, then message and newline.
        /// </summary>
        private const string LogFormat = "%d{dd MMM yyyy  HH:mm:ss} %t %-5p %u - %m%n";
        /// <summary>
        /// With size-based rolling, the current file plus up to 10 backups of 5 MB each caps the
        /// Firebase log at about 55 MB.
        /// </summary>
        private const int LogBackupCount = 10;
        private const int MaxLogFileSizeInMBytes = 5;

        /// <summary>
        /// Win32 CreateFile values: read access, fail if the file does not exist, and the flag
        /// needed to open a directory handle.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;

        /// <summary>
        /// Stays empty unless the Downloads known-folder lookup succeeds; while empty, the settings
        /// handler never starts the watcher.
        /// </summary>
        private string downloadsFolder = string.Empty;

        private readonly ITelemetry telemetry;
        private readonly MSAppNS.Logging.Logger logger;
        /// <summary>
        /// Built in the constructor with a main-thread dispatcher; it collapses bursts of
        /// subscription messages into one ExecuteAction call.
        /// </summary>
        private MessagesDebouncer subscriptionMessagesDebouncer;
        /// <summary>
        /// Set while a purchase refresh is awaiting, so a second debounced action arriving
        /// meanwhile returns at once.
        /// </summary>
        private bool isRefreshingPurchase;
        private IMsConnectNotificationListener msConnectNotificationListener;
        /// <summary>
        /// Held open for the whole process lifetime and released only in OnExit.
        /// </summary>
        private SafeHandle gcmDbFileHandle;
        private IJsonSettings<IOfficeSuiteSettings> jsonSettings;
        private ReceivedFilesNotificationService receivedFilesNotificationService;
        private PurchaseNotificationService purchaseNotificationService;
        private ISharedSettingsRepository officeSuiteSettingsRepository;

        protected override IEnumerable<string> ProductApps { get; } =
            new[] {DocumentsProcessName, SheetsProcessName, SlidesProcessName, PdfProcessName, MailProcessName };

        protected override string BalloonNotificationIconPath { get; } = "/OfficeSuite.ico";

        protected override string UpToDateStringKey { get; } = AutoUpdateStringsKeys.AppUpToDate;

        protected override string NewUpdateAvailableStringKey { get; } = AutoUpdateStringsKeys.NewUpdateAvailable;

        protected override string NewUpdateAvailableTooltipStringKey { get; } =
            AutoUpdateStringsKeys.NewUpdateAvailableTooltip;

        /// <summary>
        /// Passes the product title, the instance ID and a platform tag to the base update
        /// application.
        /// </summary>
        public App() : base(                                                    
            "QuareFen Update",
            InstanceName,
            "OS-Windows-Wpf")
        {
            Log.WriteRelease(TAG, "Instantiating OfficeSuite App.");
            logger = new MSAppNS.Logging.Logger();
            telemetry = MsTelemetry.Instance;
            subscriptionMessagesDebouncer = new MessagesDebouncer(new MainThreadDispatcher());
        }

        protected override string PipeServerName => "063A4106-F0C9-4743-B012-5C646C6C6210";

        protected override string AnalyticsModuleId => Analytics.ModuleIds.OfficeSuite;

        protected override string TAG => "OfficeSuiteApp";

        /// <summary>
        /// Neither this nor CanSkipUpdates has an initializer or a setter, and the constructor does
        /// not set them, so both read false.
        /// </summary>
        protected override bool CheckSynchronizer { get; }

        protected override bool CanSkipUpdates { get; }

        /// <summary>
        /// DependencyConfig.Setup runs first so the ServiceLocator lookups below can resolve. The
        /// method is async void, so awaiting the file watcher lets the rest of startup continue
        /// after that await completes.
        /// </summary>
        protected sealed override async void OnStartup(StartupEventArgs e)
        {
            DependencyConfig.Setup();
            base.OnStartup(e);

            // A second instance stops here, before it starts any service, listener or file handle.
            if (IsAlreadyRunning())
                return;

            // Both conditions must hold: TryGetPath fills downloadsFolder, and the user setting
            // must allow download notifications.
            if (KnownFolders.TryGetPath(KnownFolder.Downloads, out downloadsFolder) &&
                GeneralOfficeSettings.ReceiveNotificationForDownloadedFiles)
            {
                receivedFilesNotificationService = new ReceivedFilesNotificationService(downloadsFolder);
                await receivedFilesNotificationService.Start();
                Log.WriteRelease(TAG, $"Received Files Notification Service Started for folder {downloadsFolder}");
            }
            
            // start abandoned purchase notification service 
            officeSuiteSettingsRepository = ServiceLocator.Current.GetInstance<ISharedSettingsRepository>();
            // The settings repository, analytics and config provider all come from the container
            // set up by DependencyConfig.Setup.
            var gA4Analytics = ServiceLocator.Current.GetInstance<IGA4Analytics>();
            var abandonedPurchaseConfigProvider =
                ServiceLocator.Current.GetInstance<IAbandonedPurchaseConfigProvider>();
            purchaseNotificationService = new PurchaseNotificationService(
                officeSuiteSettingsRepository, abandonedPurchaseConfigProvider,
                gA4Analytics, ProductApps, AppConfiguration.PurchaseNotificationDelayInSeconds);
            purchaseNotificationService.Start();
            Log.WriteRelease(TAG, $"Abondoned Purchase Notification Service Started");

            // update receivedFilesNotificationService based on receiving setting
            jsonSettings = OfficeSuiteConfiguration.Common;
            // Subscribing lets the user switch the downloads watcher on or off while the app runs,
            // without a restart.
            jsonSettings.ReadOnly.GeneralOfficeSettings.PropertyChanged += GeneralOfficeSettings_PropertyChanged;
            try
            {
                // Migrations must run before the handle is opened and before GCMStore is built, so
                // the listener sees the current schema.
                SetupDBMigrations(logger);
                // Share mode allows other processes to read and write, but not delete, so the
                // database file cannot be deleted or renamed while the handle is open.
                LockGCMDbFile();

                NotificationMode notificationMode = ServiceLocator.Current.GetInstance<WpfTagManagerConfigProvider>().GetNotificationMode();
                msConnectNotificationListener = CreateFirebaseListener(notificationMode);
                msConnectNotificationListener.SubscriptionChanged += MsConnectNotificationListenerSubscriptionChanged;
                // Both handlers are wired before Start, so no subscription message can arrive
                // without a handler attached.
                subscriptionMessagesDebouncer.ExecuteAction += SubscriptionMessagesDebouncerExecuteAction;
                msConnectNotificationListener.Start();
            }
            catch (Exception exception)
            {
                // Any exception from migration, locking, listener creation or Start ends up here
                // under the migration message, and the listener is then not running.
                logger.LogError("GCM database migration failed:", exception);
                telemetry.SendException("GCM database migration failed.", exception);
            }
        }

        /// <summary>
        /// Runs only on Windows 10 or later; if registration throws, the error is logged and sent
        /// to telemetry and the app keeps running.
        /// </summary>
        protected override void RegisterForWin10Notifications()
        {
            if (Windows10Detector.IsWindows10OrHigher())
            {
                try
                {
                    // Configure the toast notification
                    // You must call this method each time you launch your app with the same ID
                    DesktopNotificationManagerCompat.RegisterAumidAndComServer<OfficeSuiteAutoUpdateNotificationActivator>("Quarefen.OfficeSuite.UpdateService");

                    // Register the activator for the toast notifications
                    DesktopNotificationManagerCompat.RegisterActivator<OfficeSuiteAutoUpdateNotificationActivator>();
                }
                catch (Exception e)
                {
                    Log.WriteRelease(TAG, $"Failed to register for toast notifications with exception '{e}'");
                    telemetry.SendException("Failed to register for toast notifications.", e);
                }
            }
        }

        protected override void SubscribeForToastNotifications(
            EventHandler<NotificationActivatedArgs> handler)
        {
            // The event is static, so every activator instance created for a toast click reaches
            // this one handler.
            OfficeSuiteAutoUpdateNotificationActivator.Activated += handler;
        }

        /// <summary>
        /// Reacts only to the downloads-notification property. Enabling creates a watcher only when
        /// none exists, so repeated events never start a second one. Disabling it, or an empty
        /// downloadsFolder, stops and clears the watcher.
        /// </summary>
        private async void GeneralOfficeSettings_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GeneralOfficeSettings.ReceiveNotificationForDownloadedFiles))
            {
                if (GeneralOfficeSettings.ReceiveNotificationForDownloadedFiles
                    && !string.IsNullOrEmpty(downloadsFolder))
                {
                    if (receivedFilesNotificationService == null)
                    {
                        receivedFilesNotificationService = new ReceivedFilesNotificationService(downloadsFolder);
                        await receivedFilesNotificationService.Start();
                        Log.WriteRelease(TAG, $"Received Files Notification Service Started for folder {downloadsFolder}");
                    }
                }
                else
                {
                    // Null-conditional because the watcher may never have been started; the
                    // "stopped" message is logged either way.
                    receivedFilesNotificationService?.Stop();
                    receivedFilesNotificationService = null;
                    Log.WriteRelease(TAG, $"Received Files Notification Service Stopped for folder {downloadsFolder}");
                }
            }
        }

        /// <summary>
        /// Base shutdown runs first; null checks cover the early return for a second instance or a
        /// failed lock, where these fields were never set.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            gcmDbFileHandle?.Dispose();
            subscriptionMessagesDebouncer?.Dispose();
            purchaseNotificationService?.Dispose();
        }

        /// <summary>
        /// Builds the notification stack: a GCM store on the SQLite file, plus a sender ID, a
        /// register and a key provider chosen by mode. The same sequenced task runner is given to
        /// both the GCM client and the listener.
        /// </summary>
        private IMsConnectNotificationListener CreateFirebaseListener(NotificationMode notificationMode)
        {
            Log.WriteRelease(TAG, $"Notification mode {notificationMode}");

            var gcmDbConnectionString = GetGcmDbConnectionString();
            var firebaseLogger = new FirebaseLogger(CreateFirebaseLog4netLogger());
            var store = new GCMStore(new GcmDbContextFactory(gcmDbConnectionString), firebaseLogger);

            var sequencedTaskRunner = new SequencedTaskRunner();

            ISenderId gcmSenderId;
            IRegister firebaseRegister;
            IKeyProvider keyProvider;

            // Any unrecognised mode falls through to default and is treated like Push.
            switch (notificationMode)
            {
                case NotificationMode.Push:
                default:
                    gcmSenderId = new FirebaseSenderId();
                    firebaseRegister = new FcmRegister(
                        new RegisterToFcmConfig(
                            AppConfiguration.FirebaseWebAppConfig.ApiKey,
                            AppConfiguration.FirebaseWebAppConfig.AppID,
                            AppConfiguration.FirebaseWebAppConfig.ProjectID),
                        MSConnect.Instance);

                    keyProvider = new FcmKeyProvider();
                    break;
                case NotificationMode.Pull:
                    gcmSenderId = new GcmClientConfiguration();
                    // Pull mode subscribes with the sender ID read from GcmClientConfiguration,
                    // whereas Push registers with the Firebase web app's API key, app ID and
                    // project ID.
                    firebaseRegister = new FcmSubscribe(gcmSenderId.SenderId, MSConnect.Instance);

                    keyProvider = new FcmKeyProvider();
                    break;
                case NotificationMode.WebPush:
                    gcmSenderId = new WebPushClientConfiguration();
                    var msConnectInfoSender = new WebPushInfoSender(MSConnect.Instance.Api);
                    firebaseRegister = new WebPushSubscription(
                        new WebPushApiRegister(gcmSenderId.SenderId),
                        msConnectInfoSender);

                    keyProvider = new WebPushKeyProvider();
                    break;
            }

            var gcmClient = new GCMClient(
                gcmSenderId,
                firebaseRegister,
                sequencedTaskRunner,
                new GcmBackoffPolicy(),
                store,
                firebaseLogger,
                keyProvider);
            return new FirebaseListener(gcmClient, sequencedTaskRunner, logger);
        }

        /// <summary>
        /// The migrations and the GCM store both use this method, so they open the same database
        /// file with the same options.
        /// </summary>
        private string GetGcmDbConnectionString()
        {
            var connectionStringBuilder = new ConnectionStringBuilder();
            return connectionStringBuilder.GetConnectionString(PathConstants.GcmDbFile, ConnectionOptions.Default);
        }

        /// <summary>
        /// Makes a dedicated logger named after FirebaseLogger that writes to its own rolling file
        /// and also sends Error-level and higher events to Sentry.
        /// </summary>
        private ILog CreateFirebaseLog4netLogger()
        {
            var hierarchy = (Hierarchy) LogManager.GetRepository();

            var logger = CreateLog4netLogger(hierarchy, nameof(FirebaseLogger));

            var appender = CreateAppender(PathConstants.FirebaseListenerLogFileName);
            logger.AddAppender(appender);

            var sentryAppender = CreateSentryAppender(Level.Error);
            logger.AddAppender(sentryAppender);

            return new LogImpl(logger);
        }

        /// <summary>
        /// The logger level is All, so the logger itself filters nothing; only the Sentry
        /// appender's threshold filters.
        /// </summary>
        private log4net.Repository.Hierarchy.Logger CreateLog4netLogger(Hierarchy hierarchy, string loggerName)
        {
            var logger = hierarchy.LoggerFactory.CreateLogger(hierarchy, loggerName);
            logger.Hierarchy = hierarchy;
            // Marks the repository as configured, because these loggers are set up in code and not
            // from a config file.
            logger.Repository.Configured = true;
            logger.Level = Level.All;
            return logger;
        }

        private RollingFileAppender CreateAppender(string fileName)
        {
            var appender =
                new RollingFileAppender
                {
                    RollingStyle = RollingFileAppender.RollingMode.Size
                };
            appender.File = fileName;
            appender.AppendToFile = true;
            // MinimalLock opens and closes the file around each write, so other processes can
            // access the log between writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.MaximumFileSize = $"{MaxLogFileSizeInMBytes}MB";
            appender.MaxSizeRollBackups = LogBackupCount;
            appender.Layout = new PatternLayout(LogFormat);
            // The appender settings above take effect only after ActivateOptions is called.
            appender.ActivateOptions();
            return appender;
        }

        private SentryAppender CreateSentryAppender(Level threshold)
        {
            var sentryAppender = new SentryAppender();
            sentryAppender.Threshold = threshold;
            return sentryAppender;
        }

        /// <summary>
        /// Only anonymous notifications, or ones whose account ID equals the signed-in user's
        /// account, reach the debouncer; the rest are logged and dropped.
        /// </summary>
        private void MsConnectNotificationListenerSubscriptionChanged(object sender, MsConnectSubscriptionEventArgs e)
        {
            logger.LogInfo($"Notification for subscription change received: '{e.Change}'. Account id: '{e.AccountId}'.");
            var user = MSConnect.Instance.User;
            if (e.IsAccountAnonymous ||
                user.Account == e.AccountId)
            {
                subscriptionMessagesDebouncer.MessageReceived();
            }
            else
            {
                logger.LogInfo("The notification is not relevant for the current account.");
            }
        }

        /// <summary>
        /// Async void handler; the flag and the finally block make sure only one RefreshPurchase
        /// runs at a time and that the flag is always cleared.
        /// </summary>
        private async void SubscriptionMessagesDebouncerExecuteAction(object sender, EventArgs e)
        {
            logger.LogInfo("Subscription change notification handled.");
            if (isRefreshingPurchase)
            {
                return;
            }

            isRefreshingPurchase = true;
            try
            {
                // A WebException is dropped without logging; any other exception is logged as an
                // error.
                await MSConnect.Instance.RefreshPurchase();
            }
            catch (System.Net.WebException)
            {
                // ignored
            }
            catch (Exception exception)
            {
                logger.LogError("Refresh user purchase from notification failed.", exception);
            }
            finally
            {
                isRefreshingPurchase = false;
            }
        }

        /// <summary>
        /// Loads the GCM migration scripts and applies them through a migration service to the
        /// database named by the GCM connection string.
        /// </summary>
        private void SetupDBMigrations(QuareFen.Core.Contracts.Interfaces.ILogger logger)
        {
            var connectionProvider = new SQLiteDbMigrationConnectionProvider();
            var migrationService = new MigrationService(connectionProvider, logger);
            var loaderService = new GcmMigrationsScriptLoader();
            var dbDefinitionsProvider = new GcmDatabaseDefinitionsProvider(loaderService, GetGcmDbConnectionString());
            var executor = new MigrationsExecutor(migrationService, dbDefinitionsProvider);
            executor.Migrate();
        }

        private void LockGCMDbFile()
        {
            // Read access is enough here, because the handle's purpose is to keep the file open,
            // not to read it.
            gcmDbFileHandle = OpenHandle(PathConstants.GcmDbFile, GenericRead, FileShare.ReadWrite, isDirectory: false);
        }

        /// <summary>
        /// OPEN_EXISTING makes CreateFile fail for a missing path; the last Win32 error is then
        /// turned into an exception, for example file-not-found, which reaches the OnStartup catch.
        /// </summary>
        private SafeFileHandle OpenHandle(string path, uint accessFlags, FileShare fileShare, bool isDirectory)
        {
            // Directory handles need backup semantics; for the database file, isDirectory is
            // false, so no flags are passed.
            uint flags = isDirectory ? FileFlagBackupSemantics : 0;
            var handle = Kernel32.CreateFile(path, accessFlags, fileShare, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }

            return handle;
        }
    }
}
