/*
 * Tests that PurchaseNotificationService subscribes to cart changes through the shared-settings
 * repository only while the abandoned-purchase config has the feature on. FakeRepository records
 * each subscription it hands out, and FakeConfigProvider.Switch sets IsEnabled and raises Changed.
 * Together they let a test drive config changes and then inspect the recorded subscriptions. xUnit
 * builds a new instance of the class for each test, so both fakes start empty every time.
 */
using System;
using System.Collections.Generic;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using OfficeSuiteAutoUpdate.CustomNotifications.PurchaseNotification;
using Xunit;

namespace OfficeSuiteAutoUpdate.Tests
{
    public class PurchaseNotificationServiceTests
    {
        private readonly FakeRepository repository = new FakeRepository();
        private readonly FakeConfigProvider config = new FakeConfigProvider();

        /// <summary>
        /// Each row pairs the config flag with the number of subscriptions Start must create: on
        /// gives one, off gives none.
        /// </summary>
        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void StartSubscribesToCartChangesOnlyWhileTheFeatureIsOn(bool isEnabled, int subscriptions)
        {
            config.IsEnabled = isEnabled;

            CreateService().Start();

            Assert.Equal(subscriptions, repository.Subscriptions.Count);
        }

        [Fact]
        public void ConfigChangesSubscribeOnceUnsubscribeAndStopAfterDispose()
        {
            var service = CreateService();
            service.Start();

            // Two "on" switches in a row must still leave a single subscription, so a repeated
            // enabled change never subscribes twice.
            config.Switch(true);
            config.Switch(true);
            Assert.Single(repository.Subscriptions);

            // Turning the feature off must dispose the one subscription made earlier; the fake
            // records this in IsDisposed.
            config.Switch(false);
            Assert.True(repository.Subscriptions[0].IsDisposed);

            // After Dispose the service must ignore Changed, so switching on again adds nothing
            // and the count stays at one.
            service.Dispose();
            config.Switch(true);
            Assert.Single(repository.Subscriptions);
        }

        private PurchaseNotificationService CreateService() =>
            new PurchaseNotificationService(repository, config, new MSGA4AnalyticsImpl(), new[] { "Documents" },
                AppConfiguration.PurchaseNotificationDelayInSeconds);

        private class Subscription : IDisposable
        {
            public bool IsDisposed { get; private set; }

            public void Dispose() => IsDisposed = true;
        }

        /// <summary>
        /// Read gives null and ReadWriteAtomic does nothing, so the only behaviour observed is
        /// SubscribeForNotifications.
        /// </summary>
        private class FakeRepository : ISharedSettingsRepository
        {
            public List<Subscription> Subscriptions { get; } = new List<Subscription>();

            public T Read<T>() where T : class => null;

            public void ReadWriteAtomic<T>(Action<T> readWrite) where T : class { }

            public IDisposable SubscribeForNotifications<T>(Action<IEnumerable<string>> onChanged) where T : class
            {
                var subscription = new Subscription();
                Subscriptions.Add(subscription);
                return subscription;
            }
        }

        private class FakeConfigProvider : IAbandonedPurchaseConfigProvider
        {
            public bool IsEnabled { get; set; }

            public event EventHandler Changed;

            /// <summary>
            /// Built from IsEnabled on each call, so a handler of Changed sees the value Switch has
            /// just set.
            /// </summary>
            public AbandonedPurchaseConfig GetAbandonedPurchaseConfig() => new AbandonedPurchaseConfig(IsEnabled);

            public void Switch(bool isEnabled)
            {
                // IsEnabled is set before the event is raised, so a handler reading the config
                // gets the new value.
                IsEnabled = isEnabled;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
