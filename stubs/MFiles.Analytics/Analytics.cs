// Plain stand-in of the M-Files telemetry client (MFiles.Analytics), which is not served here.
// It sends nothing anywhere: each tracked event is written to standard output.
using System;

namespace MFiles.Analytics
{
    public enum TelemetryChannelMode { Local, InMemory }

    public enum DebugLogMode { None, NetworkErrors }

    public interface IAnalytics : IDisposable
    {
        void Initialize(TelemetryChannelMode channelMode, DebugLogMode debugLogMode, bool devMode, string instrumentationKey, string applicationName, string applicationVersion);

        void SetFlushWhenLeaving(bool flush);

        void TrackCustomEventMetricsWithProperties(string eventName, string category, string json);
    }

    public class Analytics : IAnalytics
    {
        private string application;

        public void Initialize(TelemetryChannelMode channelMode, DebugLogMode debugLogMode, bool devMode, string instrumentationKey, string applicationName, string applicationVersion)
        {
            this.application = $"{applicationName} {applicationVersion}";
        }

        public void SetFlushWhenLeaving(bool flush)
        {
        }

        public void TrackCustomEventMetricsWithProperties(string eventName, string category, string json)
        {
            Console.WriteLine($"analytics: {category} {eventName} {json} ({this.application})");
        }

        public void Dispose()
        {
        }
    }
}
