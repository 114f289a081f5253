/*
 * Two repositories over one temporary folder act as separate processes. A write through one must
 * reach the other's subscriber with only the changed setting's name, and a read through the
 * subscriber's repository must then show the new value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using OfficeSuite.Settings;
using QuareFen.Configuration.LocalStorageSettings;
using Xunit;

namespace OfficeSuiteAutoUpdate.Tests
{
    public class SharedSettingsRepositoryTests
    {
        [Fact]
        public void AWriteByAnotherRepositoryReachesSubscribersWithTheChangedNames()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var updater = new SharedSettingsRepository(folder);
            var suiteApp = new SharedSettingsRepository(folder);
            var changes = new List<string>();
            using var received = new ManualResetEventSlim();
            // The callback runs on another thread; the event lets the test wait for it.
            using var subscription = updater.SubscribeForNotifications<IPurchaseNotificationSettings>(names =>
            {
                changes.AddRange(names);
                received.Set();
            });

            suiteApp.ReadWriteAtomic<IPurchaseNotificationSettings>(settings => settings.ActivatedProcessId = 42);

            // The test waits up to 10 seconds for the notification instead of sleeping for a fixed
            // time.
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { nameof(IPurchaseNotificationSettings.ActivatedProcessId) }, changes);
            var read = updater.Read<IPurchaseNotificationSettings>();
            // GA4TrackingId was never written, so it reads null.
            Assert.Equal((42, null), (read.ActivatedProcessId, read.GA4TrackingId));
        }
    }
}
