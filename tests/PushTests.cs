/*
 * Three tests of the push plumbing, each building its objects directly: migrations on a fresh
 * SQLite file, the listener turning pushed messages into subscription-change events, and the
 * debouncer merging a burst of messages into one call.
 */
using System;
using System.IO;
using System.Threading;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Components.GcmDriver.Crypto;
using Firebase.Cloud.Messaging.Engine;
using Microsoft.Data.Sqlite;
using MSAppNS.Logging;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Listener;
using QuareFen.Firebase.Listener.EventArguments;
using QuareFen.Firebase.Storage.Migrations;
using QuareFen.Storage.SQLite;
using QuareFen.Storage.SQLite.Implementation;
using QuareFen.Storage.SQLite.Migrations;
using Xunit;

namespace OfficeSuiteAutoUpdate.Tests
{
    public class PushTests
    {
        [Fact]
        public void MigrateCreatesTheGcmDatabaseAndAppliesEachScriptOnce()
        {
            // A new GUID folder on each run means the database does not exist yet, so the first
            // Migrate must create both the folder and the file.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "gcm.db");
            var connectionString = new ConnectionStringBuilder().GetConnectionString(file, ConnectionOptions.Default);
            // The second run must skip the versions already recorded in SchemaVersions; running
            // the CREATE TABLE script again would throw.
            for (var run = 0; run < 2; run++)
            {
                new MigrationsExecutor(new MigrationService(new SQLiteDbMigrationConnectionProvider(), new Logger()),
                    new GcmDatabaseDefinitionsProvider(new GcmMigrationsScriptLoader(), connectionString)).Migrate();
            }

            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            // One SchemaVersions row plus zero Registrations rows gives 1. SQLite returns the
            // integer as a long, hence 1L.
            command.CommandText = "SELECT (SELECT COUNT(*) FROM SchemaVersions) + (SELECT COUNT(*) FROM Registrations)";
            Assert.Equal(1L, command.ExecuteScalar());
        }

        [Fact]
        public void ListenerTurnsPushMessagesIntoSubscriptionChangesAndSkipsUnreadableOnes()
        {
            var logger = new Logger();
            var gcmClient = new GCMClient(new FirebaseSenderId(), null, new SequencedTaskRunner(), new GcmBackoffPolicy(), null,
                logger, new FcmKeyProvider());
            var listener = new FirebaseListener(gcmClient, new SequencedTaskRunner(), logger);
            MsConnectSubscriptionEventArgs received = null;
            listener.SubscriptionChanged += (sender, e) => received = e;

            // A message that is not JSON must be logged and swallowed, leaving received null.
            gcmClient.Deliver("not a subscription change");
            Assert.Null(received);
            // The camel-case names still match the properties because the listener deserializes
            // case-insensitively.
            gcmClient.Deliver("{\"change\":\"Renewed\",\"accountId\":\"account-1\",\"isAccountAnonymous\":false}");

            Assert.Equal(("Renewed", "account-1", false), (received.Change, received.AccountId, received.IsAccountAnonymous));
        }

        [Fact]
        public void DebouncerRaisesOnceAfterABurstOfMessages()
        {
            var executions = 0;
            // ImmediateDispatcher runs the posted action at once on the timer thread, so no WPF
            // dispatcher is needed.
            using var debouncer = new MessagesDebouncer(new ImmediateDispatcher());
            // Interlocked is used because the handler runs on a timer thread while the test thread
            // reads the count.
            debouncer.ExecuteAction += (sender, e) => Interlocked.Increment(ref executions);

            // Each call restarts the 3-second quiet period, so three quick calls raise nothing
            // yet.
            debouncer.MessageReceived();
            debouncer.MessageReceived();
            debouncer.MessageReceived();
            Assert.Equal(0, executions);
            // Four seconds is longer than the quiet period after the last call, so exactly one
            // execution is expected.
            Thread.Sleep(TimeSpan.FromSeconds(4));

            Assert.Equal(1, executions);
        }

        private class ImmediateDispatcher : IDispatcher
        {
            public void Post(Action action) => action();
        }
    }
}
