namespace IxreDex.Helpers
{
    /// <summary>
    /// Action identifiers attached to notifications and matched when they are acted on.
    /// </summary>
    public static class NotificationActions
    {
        public const string OpenInMFiles = "openInMFiles";
        public const string HandleCorruptConfig = "handleCorruptConfig";
        public const string HandleUpgradeRequired = "handleUpgradeRequired";
    }
}
