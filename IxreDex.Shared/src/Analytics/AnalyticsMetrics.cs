/*
 * Defines the metric names used as keys in an event's metrics array. Each is sent exactly as
 * spelled here with a double value, and repeating a name within one event is rejected.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public static class AnalyticsMetrics
    {
        public static readonly string AttachmentsAvailable = "AttachmentsAvailable";
        public static readonly string AttachmentsFiled = "AttachmentsFiled";
        public static readonly string RecentOrder = "RecentOrder";
        public static readonly string ShowInMFilesCountOfVaults = "ShowInMFilesCountOfVaults";
        public static readonly string ShowInMFilesFoundInVaultNumber = "ShowInMFilesFoundInVaultNumber";
        public static readonly string ThresholdMilliseconds = "ThresholdMilliseconds";
        public static readonly string ElapsedMilliseconds = "ElapsedMilliseconds";
    }
}
