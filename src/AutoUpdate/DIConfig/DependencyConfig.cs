/*
 * Registers the services of the auto-update program in an application-wide dependency scope. Setup
 * fills the scope's service collection in three fluent chains: identity, partner, purchase and
 * MSConnect services first; then application mode, analytics, dispatcher and tag-manager
 * configuration; then the shared library registrations for the OfficeSuite product type. Many
 * configuration interfaces map to one tag-manager provider class, so that class is the main source
 * of remote configuration for this process.
 */
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.AppMode.Purchases;
using MSAppNS.AutoUpdate;
using MSAppNS.Controls.Dialogs.MultiplePlans;
using MSAppNS.Controls.Dialogs.PersonalPromo;
using MSAppNS.Controls.Dialogs.Trial.TrialConfigProvider;
using MSAppNS.Logging;
using MSAppNS.MSConnect;
using MSAppNS.MSConnect.AppInfo;
using MSAppNS.MSConnect.Features;
using MSAppNS.OfficeSuiteUrl;
using MSAppNS.Partners;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.ABTests;
using MSAppNS.TagManager.Providers.AppLinks;
using MSAppNS.TagManager.Providers.GoogleAnalytics;
using MSAppNS.TagManager.Providers.InApps;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.TagManager.Providers.Translation;
using MSAppNS.TagManager.Providers.ViewMode;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;
using MSAppNS.Utils.ProductName;
using MSAppNS.Utils.UWP;
using MSAppNS.WebServices;
using OfficeSuite;
using OfficeSuite.DependencyInjection;
using OfficeSuite.DependencyInjection.UnityAdapter;
using OfficeSuite.MSConnect.Contracts;
using System;
using IProductNameProvider = MSAppNS.Utils.ProductName.IProductNameProvider;
using IPurchaseVerifier = MSAppNS.AppMode.Purchases.IPurchaseVerifier;

namespace AutoUpdate.DIConfig
{
    internal static class DependencyConfig
    {
        /// <summary>
        /// Every registration here exists only after Setup returns, so anything resolved from the
        /// scope earlier cannot depend on these services.
        /// </summary>
        public static void Setup()
        {
            var serviceScope = ServiceScope.CreateApplicationScope();
            // All registrations go into this collection, which belongs to the scope created on the
            // previous line.
            var services = serviceScope.Services;

            // Transient registrations create a new instance on each resolve, so CheckoutService
            // and AutoUpdateSettings do not share state between the two interfaces each of them
            // serves.
            services.AddTransient<ITagManagerSynchronizationInfo, TagManagerSynchronizationInfo>()
                    .AddTransient<IUwpIdentifier, UwpIdentifier>()

                    //AFMS
                    .AddTransient<IPartnerProvider, PartnerRegistryProvider>()
                    .AddTransient<IOfficeSuiteUrlBuilder, WpfOfficeSuiteUrlBuilder>()
                    .AddTransient<IPurchaseVerifier, PurchaseVerifier>()
                    .AddTransient<IApplicationModeSettings, ApplicationModeSettings>()
                    .AddTransient<IAppInfo, WpfOfficeSuiteAppInfo>()
                    .AddTransient<IProductNameProvider, OfficeSuiteProductNameProvider>()
                    .AddTransient<IPricingInfoService, CheckoutService>()

                    //MSConnect
                    .AddSingleton<IMSConnectService>(sp => MSConnect.Instance)
                    .AddTransient<IProductFeatures, OfficeSuiteFeatures>()
                    .AddSingleton<IConnect>(sp => MSConnect.Instance.Api);

            TimeConversion.ConvertMinutesToMilliseconds(AppConfiguration.SyncTagManagerInMinutes);

            // The WpfTagManagerConfigProvider singleton is built by a factory that looks up a Func
            // of ITagManagerProxy from the provider when it is resolved, so some registration of
            // that delegate must exist by then. The factory also passes a new PromoFilter and the
            // view-mode debug flag from AppConfiguration. The IMSConnectService and IConnect
            // entries in the chain above do not build anything new: their lambdas return the
            // existing static MSConnect instance and its Api. IServiceLauncher gets a freshly
            // resolved ILogger and a fixed executable name on every resolve.
            services.RegisterWpfApplicationMode()
                    .AddSingleton<IGA4Analytics, MSGA4AnalyticsImpl>()
                    .AddSingleton<IDispatcher, MainThreadDispatcher>()
                    .RegisterTagManagerProxyFactory()
                    .AddSingleton(sp => new WpfTagManagerConfigProvider(new PromoFilter(), AppConfiguration.EnableViewModeInDebug, sp
                        .GetService<Func<OfficeSuite.TagManager.MsTagManager.Types.ITagManagerProxy>>()))
                    .AddTransient<IPersonalPromoAdmission, WpfTagManagerConfigProvider>()
                    .AddTransient<IABTestGroup, WpfTagManagerConfigProvider>()
                    .AddTransient<ITrialConfigurationProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IViewModeConfigurationProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IPersonalPromoConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IMultiplePlansConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IGoogleAnalyticsConfig, WpfTagManagerConfigProvider>()
                    .AddTransient<ILogger, Logger>()
                    .AddTransient<IWpfMultiInAppsProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IOneStepConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IInAppsModeProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<ITranslationConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IAbandonedPurchaseConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IAppLinksConfigProvider, WpfTagManagerConfigProvider>()
                    .AddTransient<IServiceLauncher>(sp => new WpfServiceLauncher(sp.GetService<ILogger>(), "CalviLia.exe"))
                    .AddTransient<ICheckoutService, CheckoutService>()
                    .AddTransient<IFirstStartUpDateProvider, FirstStartUpDateProvider>()
                    .AddTransient<IUpdateChannelStore, AutoUpdateSettings>()
                    .AddTransient<ICommonEventParameters, AutoUpdateSettings>();

            // Adds the shared library registrations for ProductType.OfficeSuite after all of the
            // program's own registrations are in place.
            services.RegisterCommonLibraryDependencies(ProductType.OfficeSuite);
        }
    }
}
