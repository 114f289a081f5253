// Replaces the maker's shared app library (MSAppNS); account and billing (MSConnect), remote configuration, update server and analytics are stand-ins.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using MSAppNS.AppMode;
using MSAppNS.Controls.Dialogs.MultiplePlans;
using MSAppNS.Controls.Dialogs.PersonalPromo;
using MSAppNS.Controls.Dialogs.Trial.TrialConfigProvider;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers.ABTests;
using MSAppNS.TagManager.Providers.AppLinks;
using MSAppNS.TagManager.Providers.GoogleAnalytics;
using MSAppNS.TagManager.Providers.InApps;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.TagManager.Providers.Translation;
using MSAppNS.TagManager.Providers.ViewMode;
using OfficeSuite.DependencyInjection.UnityAdapter;
using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.Settings;
using OfficeSuite.TagManager.MsTagManager.Types;
using QuareFen.Configuration;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Logging;

namespace MSAppNS
{
    public enum ProductType
    {
        OfficeSuite
    }

    public static class ServiceCollectionExtensions
    {
        public static ServiceCollection RegisterWpfApplicationMode(this ServiceCollection services) =>
            services.AddSingleton(sp => MSConnect.MSConnect.Instance.ApplicationMode);

        public static ServiceCollection RegisterTagManagerProxyFactory(this ServiceCollection services) =>
            services.AddSingleton<Func<ITagManagerProxy>>(sp => () => new TagManagerProxy(PathConstants.TagManagerFile));

        public static ServiceCollection RegisterCommonLibraryDependencies(this ServiceCollection services, ProductType productType) =>
            services.AddSingleton<ISharedSettingsRepository>(sp =>
                new SharedSettingsRepository(Path.Combine(PathConstants.SharedSettingsFolder, productType.ToString())));
    }
}

namespace MSAppNS.AppMode
{
    public interface IApplicationModeSettings { }

    public class ApplicationModeSettings : IApplicationModeSettings { }

    // Billing stand-in: this machine has no purchase, so the edition is always free.
    public class ApplicationMode
    {
        public bool IsFree => true;
    }
}

namespace MSAppNS.AppMode.Purchases
{
    public interface IPurchaseVerifier { }

    public class PurchaseVerifier : IPurchaseVerifier { }
}

namespace MSAppNS.AutoUpdate
{
    public interface IUpdateChannelStore { }

    public interface IServiceLauncher { }

    public record WpfServiceLauncher(ILogger Logger, string ExeName) : IServiceLauncher;

    // Update server stand-in: the newest version per platform comes from a local JSON feed file.
    public static class UpdateServer
    {
        public static Version GetLatestVersion(string platform) =>
            new JsonValuesFile(PathConstants.UpdateFeedFile).Load().TryGetValue(platform, out var entry) &&
            entry.ValueKind == JsonValueKind.String && Version.TryParse(entry.GetString(), out var version)
                ? version
                : null;
    }
}

namespace MSAppNS.Controls.Dialogs.MultiplePlans
{
    public interface IMultiplePlansConfigProvider { }
}

namespace MSAppNS.Controls.Dialogs.PersonalPromo
{
    public interface IPersonalPromoAdmission { }

    public interface IPersonalPromoConfigProvider { }
}

namespace MSAppNS.Controls.Dialogs.Trial.TrialConfigProvider
{
    public interface ITrialConfigurationProvider { }
}

namespace MSAppNS.Firebase
{
    public record WebPushInfoSender(IConnect Api);
}

namespace MSAppNS.InstanceRunner
{
    public static class Runner
    {
        public static void OpenModuleWithAbandonedPurchase(string exeName) =>
            Process.Start(Path.Combine(AppContext.BaseDirectory, exeName));
    }
}

namespace MSAppNS.Logging
{
    public class Logger : ILogger
    {
        private const string Tag = "AutoUpdate";

        public void LogInfo(string message) => Log.WriteRelease(Tag, message);

        public void LogError(string message, Exception exception) => Log.WriteRelease(Tag, $"{message} {exception}");
    }
}

namespace MSAppNS.MSConnect
{
    // Account stand-in: no account server here, so nobody is signed in and a refresh changes nothing.
    public class MSConnect : IMSConnectService, IConnect
    {
        public static MSConnect Instance { get; } = new MSConnect();

        public ApplicationMode ApplicationMode { get; } = new ApplicationMode();

        public User User { get; } = new User();

        public IConnect Api => this;

        public Task RefreshPurchase()
        {
            Log.WriteRelease("MSConnect", "No account server: the purchase stays as it is.");
            return Task.CompletedTask;
        }
    }

    public class User
    {
        public string Account => null;
    }
}

namespace MSAppNS.MSConnect.AppInfo
{
    public interface IAppInfo { }

    public class WpfOfficeSuiteAppInfo : IAppInfo { }
}

namespace MSAppNS.MSConnect.Features
{
    public interface IProductFeatures { }

    public class OfficeSuiteFeatures : IProductFeatures { }
}

namespace MSAppNS.OfficeSuiteUrl
{
    public interface IOfficeSuiteUrlBuilder { }

    public class WpfOfficeSuiteUrlBuilder : IOfficeSuiteUrlBuilder { }
}

namespace MSAppNS.Partners
{
    public interface IPartnerProvider { }

    public class PartnerRegistryProvider : IPartnerProvider { }
}

namespace MSAppNS.TagManager
{
    public interface ITagManagerSynchronizationInfo { }

    public class TagManagerSynchronizationInfo : ITagManagerSynchronizationInfo { }

    public class PromoFilter { }

    public enum NotificationMode
    {
        Push,
        WebPush,
        Pull
    }
}

namespace MSAppNS.TagManager.Providers
{
    // Remote configuration stand-in: reads the tag manager's values through the proxy.
    public class WpfTagManagerConfigProvider : IPersonalPromoAdmission, IABTestGroup, ITrialConfigurationProvider,
        IViewModeConfigurationProvider, IPersonalPromoConfigProvider, IMultiplePlansConfigProvider, IGoogleAnalyticsConfig,
        IWpfMultiInAppsProvider, IOneStepConfigProvider, IInAppsModeProvider, ITranslationConfigProvider,
        IAbandonedPurchaseConfigProvider, IAppLinksConfigProvider
    {
        private readonly PromoFilter promoFilter;
        private readonly bool enableViewModeInDebug;
        private readonly ITagManagerProxy tagManagerProxy;

        public WpfTagManagerConfigProvider(PromoFilter promoFilter, bool enableViewModeInDebug, Func<ITagManagerProxy> tagManagerProxyFactory)
        {
            this.promoFilter = promoFilter;
            this.enableViewModeInDebug = enableViewModeInDebug;
            tagManagerProxy = tagManagerProxyFactory();
            tagManagerProxy.Changed += (sender, e) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Changed;

        public AbandonedPurchaseConfig GetAbandonedPurchaseConfig() =>
            new AbandonedPurchaseConfig(tagManagerProxy.TryGetValue("AbandonedPurchaseEnabled", out var value) && value.ValueKind == JsonValueKind.True);

        public NotificationMode GetNotificationMode() =>
            tagManagerProxy.TryGetValue(nameof(NotificationMode), out var value) && value.ValueKind == JsonValueKind.String &&
            Enum.TryParse(value.GetString(), out NotificationMode mode)
                ? mode
                : NotificationMode.Push;
    }
}

namespace MSAppNS.TagManager.Providers.ABTests
{
    public interface IABTestGroup { }
}

namespace MSAppNS.TagManager.Providers.AppLinks
{
    public interface IAppLinksConfigProvider { }
}

namespace MSAppNS.TagManager.Providers.GoogleAnalytics
{
    public interface IGoogleAnalyticsConfig { }
}

namespace MSAppNS.TagManager.Providers.InApps
{
    public interface IWpfMultiInAppsProvider { }

    public interface IOneStepConfigProvider { }

    public interface IInAppsModeProvider { }
}

namespace MSAppNS.TagManager.Providers.PurchaseNotification
{
    public record AbandonedPurchaseConfig(bool IsEnabled);

    public interface IAbandonedPurchaseConfigProvider
    {
        event EventHandler Changed;
        AbandonedPurchaseConfig GetAbandonedPurchaseConfig();
    }
}

namespace MSAppNS.TagManager.Providers.Translation
{
    public interface ITranslationConfigProvider { }
}

namespace MSAppNS.TagManager.Providers.ViewMode
{
    public interface IViewModeConfigurationProvider { }
}

namespace MSAppNS.Utils
{
    public static class AppConfiguration
    {
        public const int SyncTagManagerInMinutes = 60;
        public const bool EnableViewModeInDebug = false;
        public const int PurchaseNotificationDelayInSeconds = 30;

        // The suite's Firebase project is not reachable from here, so it has no keys.
        public static class FirebaseWebAppConfig
        {
            public const string ApiKey = "";
            public const string AppID = "";
            public const string ProjectID = "";
        }
    }

    public static class TimeConversion
    {
        public static double ConvertMinutesToMilliseconds(double minutes) => TimeSpan.FromMinutes(minutes).TotalMilliseconds;
    }

    public interface IFirstStartUpDateProvider { }

    public class FirstStartUpDateProvider : IFirstStartUpDateProvider { }

    public static class WindowExtensions
    {
        private const int SwRestore = 9;

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool NativeIsIconic(IntPtr windowHandle);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr windowHandle, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr windowHandle);

        public static bool IsIconic(this IntPtr windowHandle) => NativeIsIconic(windowHandle);

        public static void BringWindowToFront(this Process process)
        {
            if (process.MainWindowHandle.IsIconic())
            {
                ShowWindow(process.MainWindowHandle, SwRestore);
            }

            SetForegroundWindow(process.MainWindowHandle);
        }

        public static TimeSpan SinceUtcNow(this DateTime utcTime) => DateTime.UtcNow - utcTime;
    }
}

namespace MSAppNS.Utils.Analytics
{
    public interface ICommonEventParameters { }

    public static class Analytics
    {
        public static class ModuleIds
        {
            public const string OfficeSuite = "OfficeSuite";
        }
    }

    public enum TriggeredBySource
    {
        ABANDONED_PURCHASE_HINT
    }

    public record GA4UserFlowData(string Name, TriggeredBySource Source)
    {
        public Guid TrackingId { get; } = Guid.NewGuid();
    }

    public interface IGA4Analytics
    {
        void TrackPremiumHintShown(GA4UserFlowData flow, bool hasTrial);
        void TrackPremiumHintClicked(GA4UserFlowData flow, bool hasTrial, TimeSpan shownFor);
    }

    // Analytics stand-in: the events go to the log.
    public class MSGA4AnalyticsImpl : IGA4Analytics
    {
        public void TrackPremiumHintShown(GA4UserFlowData flow, bool hasTrial) =>
            Log.WriteRelease("GA4", $"premium_hint_shown {flow} tracking_id={flow.TrackingId} has_trial={hasTrial}");

        public void TrackPremiumHintClicked(GA4UserFlowData flow, bool hasTrial, TimeSpan shownFor) =>
            Log.WriteRelease("GA4", $"premium_hint_clicked {flow} tracking_id={flow.TrackingId} has_trial={hasTrial} shown_for={shownFor}");
    }
}

namespace MSAppNS.Utils.ProductName
{
    public interface IProductNameProvider { }

    public class OfficeSuiteProductNameProvider : IProductNameProvider { }
}

namespace MSAppNS.Utils.UWP
{
    public interface IUwpIdentifier { }

    public class UwpIdentifier : IUwpIdentifier { }
}

namespace MSAppNS.WebServices
{
    public interface IPricingInfoService { }

    public interface ICheckoutService { }

    public class CheckoutService : IPricingInfoService, ICheckoutService { }
}
