/*
 * Checks that DependencyConfig.Setup registers the services the app resolves through the global
 * ServiceLocator. It also checks that a toast activation reaches the static Activated event with
 * its argument string unchanged.
 */
using AutoUpdate;
using AutoUpdate.DIConfig;
using AutoUpdate.Notifications.Activator;
using CommonServiceLocator;
using MSAppNS.AutoUpdate;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using OfficeSuiteAutoUpdate.Notifications;
using Xunit;

namespace OfficeSuiteAutoUpdate.Tests
{
    public class StartupTests
    {
        [Fact]
        public void SetupServesWhatAppLooksUp()
        {
            DependencyConfig.Setup();

            var locator = ServiceLocator.Current;
            Assert.NotNull(locator.GetInstance<ISharedSettingsRepository>());
            Assert.NotNull(locator.GetInstance<IGA4Analytics>());
            // Both lookups must give the same object, so a single provider instance serves both
            // types.
            Assert.Same(locator.GetInstance<WpfTagManagerConfigProvider>(), locator.GetInstance<IAbandonedPurchaseConfigProvider>());
            Assert.IsType<AutoUpdateSettings>(locator.GetInstance<IUpdateChannelStore>());
        }

        [Fact]
        public void ToastActivationReachesTheHandlerWithItsArguments()
        {
            string received = null;
            void Handler(object sender, NotificationActivatedArgs e) => received = e.Arguments;
            OfficeSuiteAutoUpdateNotificationActivator.Activated += Handler;

            new OfficeSuiteAutoUpdateNotificationActivator().OnActivated("action=check", null, "Quarefen.OfficeSuite.UpdateService");

            // Activated is static, so the handler is removed so that it does not outlive this
            // test.
            OfficeSuiteAutoUpdateNotificationActivator.Activated -= Handler;
            Assert.Equal("action=check", received);
        }
    }
}
