/*
 * Holds one shared analytics client, set up with the IxreDex assembly's file version and a decoded
 * instrumentation key. It hands out event builders pre-filled with a hashed user identifier and an
 * optional vault ID. GetInstance creates the instance on first use and again whenever the stored
 * Version is empty. SendEventAndWait bypasses the shared client and uses a short-lived client set
 * to flush when leaving, which is disposed before the call returns.
 */
using MFiles.Analytics;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Principal;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public class AnalyticsService
    {
        private const string ApplicationName = "Outlook Add-In";
        public static readonly string AnalyticsCategory = "OUTLOOK_ADDIN";

        private readonly IAnalytics analytics;
        private static AnalyticsService AnalyticsSingleton = null;
        private readonly string binaryExecutionMode;
        private bool analyticsDevMode;

        public string Version { get; private set; }

        public static AnalyticsService GetInstance(Action<string> logTrace, Action<Exception, string> logError, bool inMemory = false)
        {
            // An instance whose Version is empty is replaced on the next call, so a failed version
            // lookup is retried each time.
            if (AnalyticsSingleton == null || string.IsNullOrEmpty(AnalyticsSingleton.Version))
            {
                AnalyticsSingleton = new AnalyticsService(logTrace, logError, inMemory);
            }
            return AnalyticsSingleton;
        }

        private AnalyticsService(Action<string> logTrace, Action<Exception, string> logError, bool inMemory)
        {
            // The version comes from the loaded "IxreDex" assembly's file version. An empty value
            // leaves this instance unusable.
            this.Version = FileVersionInfo.GetVersionInfo(Assembly.Load("IxreDex").Location).FileVersion;
            logTrace?.Invoke("Initialization of the analytics module started.");

            if (string.IsNullOrEmpty(this.Version))
            {
                // GetInstance assigns the new object after this constructor returns, so this
                // instance is still stored and handed out. Its analytics client stays null, and
                // builders created while it is held send nothing.
                AnalyticsSingleton = null;
                return;
            }

            this.binaryExecutionMode = "PROD";
            try
            {
                this.analyticsDevMode = false;
                this.analytics = new global::MFiles.Analytics.Analytics();
                this.analytics.Initialize(inMemory ? TelemetryChannelMode.InMemory : TelemetryChannelMode.Local, DebugLogMode.NetworkErrors, analyticsDevMode, this.DecodeKey(), ApplicationName, this.Version);
                // Flushing on leave is off for the shared client, while SendEventAndWait turns it
                // on for its own client.
                this.analytics.SetFlushWhenLeaving(false);
                logTrace?.Invoke("Initialization of the analytics module completed.");
            }
            catch (Exception e)
            {
                logError?.Invoke(e, "Failed to initialize analytics module.");
            }
        }

        private string DecodeKey()
        {
            // In the shown code, binaryExecutionMode is only ever set to PROD and analyticsDevMode
            // only to false. For a fully constructed instance this branch therefore decodes the
            // production key, using the class name AnalyticsService as the pad.
            if (this.binaryExecutionMode == "PROD" && !this.analyticsDevMode)
            {
                return IxreDex.Shared.LicenseHelper.Decode(IxreDex.Shared.LicenseHelper.ProdAnalyticsInstrumentationKey, this.GetType().Name);
            }
            return IxreDex.Shared.LicenseHelper.Decode(IxreDex.Shared.LicenseHelper.DevAnalyticsInstrumentationKey, this.GetType().Name);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "CS1573:ParameterHasNoMatchingParam", Justification = "Analytics is anyway excluded from code coverage in Sonar. Sonar doesn't allow suppression of warning codes, only explanatory text.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "CS1572:XmlCommentMissingParameter", Justification = "Analytics is anyway excluded from code coverage in Sonar. Sonar doesn't allow suppression of warning codes, only explanatory text.")]
        public void SendEventAndWait(string eventName, string category = null, bool inMemory = false)
        {
            try
            {
                // A new client is created and disposed on each call. Every exception, including a
                // failed key decode, is swallowed.
                using (var analytics = new MFiles.Analytics.Analytics())
                {
                    analytics.Initialize(inMemory ? TelemetryChannelMode.InMemory : TelemetryChannelMode.Local, DebugLogMode.NetworkErrors, analyticsDevMode, this.DecodeKey(), ApplicationName, this.Version);
                    analytics.SetFlushWhenLeaving(true);
                    // The payload is an empty event, so the JSON has empty arrays and only the
                    // name and category carry information.
                    analytics.TrackCustomEventMetricsWithProperties(eventName, category ?? AnalyticsCategory, new AnalyticsEvent().ToJson());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null if building fails, for example when the Windows identity lookup throws. A
        /// blank or whitespace vaultId adds no Vault property.
        /// </summary>
        public AnalyticsEventBuilder CreateEvent(string eventName, string vaultId = null, string category = null)
        {
            try
            {
                var eventBuilder = this.CreateEventWithUserWindowsIdentity(eventName, category);
                if (!string.IsNullOrWhiteSpace(vaultId))
                    return eventBuilder.WithProperty(AnalyticsProperties.Vault, vaultId);
                return eventBuilder;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the client from whatever instance GetInstance currently holds, not from this
        /// instance's field.
        /// </summary>
        private AnalyticsEventBuilder CreateEventWithUserWindowsIdentity(string eventName, string category = null) =>
            AnalyticsEventBuilder.CreateBuilder(AnalyticsService.AnalyticsSingleton.analytics, eventName, category ?? AnalyticsCategory)
                .WithProperty(AnalyticsProperties.User, WindowsIdentity.GetCurrent().User.GetHashCode().ToString());
    }
}
