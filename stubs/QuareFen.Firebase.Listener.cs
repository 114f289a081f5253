// Replaces the maker's QuareFen.Firebase.Listener: turns the push client's messages into subscription-change events.
using System;
using System.Text.Json;
using Firebase.Cloud.Messaging.Components.GcmDriver;
using Firebase.Cloud.Messaging.Engine;
using log4net;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Listener.EventArguments;

namespace QuareFen.Firebase.Listener.EventArguments
{
    public class MsConnectSubscriptionEventArgs : EventArgs
    {
        public string Change { get; set; }
        public string AccountId { get; set; }
        public bool IsAccountAnonymous { get; set; }
    }
}

namespace QuareFen.Firebase.Listener
{
    public interface IMsConnectNotificationListener
    {
        event EventHandler<MsConnectSubscriptionEventArgs> SubscriptionChanged;
        void Start();
    }

    public class FirebaseListener : IMsConnectNotificationListener
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly GCMClient gcmClient;
        private readonly SequencedTaskRunner runner;
        private readonly ILogger logger;

        public FirebaseListener(GCMClient gcmClient, SequencedTaskRunner runner, ILogger logger)
        {
            this.gcmClient = gcmClient;
            this.runner = runner;
            this.logger = logger;
            gcmClient.MessageReceived += OnMessageReceived;
        }

        public event EventHandler<MsConnectSubscriptionEventArgs> SubscriptionChanged;

        public void Start() => gcmClient.Start();

        private void OnMessageReceived(object sender, string message)
        {
            try
            {
                SubscriptionChanged?.Invoke(this, JsonSerializer.Deserialize<MsConnectSubscriptionEventArgs>(message, JsonOptions));
            }
            catch (JsonException exception)
            {
                logger.LogError("The push message is not a subscription change.", exception);
            }
        }
    }

    public class FirebaseLogger : ILogger
    {
        private readonly ILog log;

        public FirebaseLogger(ILog log) => this.log = log;

        public void LogInfo(string message) => log.Info(message);

        public void LogError(string message, Exception exception) => log.Error(message, exception);
    }
}
