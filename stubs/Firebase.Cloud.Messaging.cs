// Stands in for the Firebase Cloud Messaging client and its push server, which cannot be reached here.
using System;
using Firebase.Cloud.Messaging.Base;
using Firebase.Cloud.Messaging.Components.GcmDriver.Crypto;
using Firebase.Cloud.Messaging.Engine;
using Firebase.Cloud.Messaging.Register;
using MSAppNS.Firebase;
using OfficeSuite.MSConnect.Contracts;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Firebase.Storage;

namespace Firebase.Cloud.Messaging.Base
{
    public interface ISenderId
    {
        string SenderId { get; }
    }

    public class FirebaseSenderId : ISenderId
    {
        public string SenderId { get; } = string.Empty;
    }

    public class GcmClientConfiguration : FirebaseSenderId { }

    public class WebPushClientConfiguration : FirebaseSenderId { }
}

namespace Firebase.Cloud.Messaging.Register
{
    public interface IRegister { }

    public record RegisterToFcmConfig(string ApiKey, string AppId, string ProjectId);

    public record FcmRegister(RegisterToFcmConfig Config, IMSConnectService MSConnect) : IRegister;

    public record FcmSubscribe(string SenderId, IMSConnectService MSConnect) : IRegister;

    public record WebPushApiRegister(string SenderId);

    public record WebPushSubscription(WebPushApiRegister ApiRegister, WebPushInfoSender InfoSender) : IRegister;
}

namespace Firebase.Cloud.Messaging.Components.GcmDriver.Crypto
{
    public interface IKeyProvider { }

    public class FcmKeyProvider : IKeyProvider { }

    public class WebPushKeyProvider : IKeyProvider { }
}

namespace Firebase.Cloud.Messaging.Engine
{
    public class SequencedTaskRunner { }
}

namespace Firebase.Cloud.Messaging.Components.GcmDriver
{
    public class GcmBackoffPolicy { }

    public record GCMClient(ISenderId SenderId, IRegister Register, SequencedTaskRunner Runner, GcmBackoffPolicy BackoffPolicy,
        GCMStore Store, ILogger Logger, IKeyProvider KeyProvider)
    {
        public event EventHandler<string> MessageReceived;

        public void Start() => Logger.LogInfo($"GCM client for sender '{SenderId.SenderId}' not started: the push server cannot be reached.");

        public void Deliver(string message) => MessageReceived?.Invoke(this, message);
    }
}
