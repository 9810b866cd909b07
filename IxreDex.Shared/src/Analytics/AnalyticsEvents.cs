/*
 * Defines the event-name strings passed to the analytics service. Several of the strings sent
 * differ from their field names: OptionsUpdated is sent as OPTIONS_CHANGED and ExecutionTime as
 * LONG_EXECUTION_TIME_WARNING.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public static class AnalyticsEvents
    {
        public static readonly string RightClickFileEmail = "FILE_EMAIL_RIGHT_CLICK";
        public static readonly string RightClickShowInMfiles = "SHOW_IN_MFILES_RIGHT_CLICK";
        public static readonly string OptionsRibbon = "RIBBON_OPTIONS";
        public static readonly string FileRibbon = "RIBBON_FILE";
        public static readonly string ShowRibbon = "RIBBON_SHOW";
        public static readonly string FileEmail = "FILE_EMAIL";
        public static readonly string FileAsVersionNew = "FILE_AS_VERSION_NEW";
        public static readonly string FileAsVersion = "FILE_AS_VERSION";
        public static readonly string DuplicateFound = "DUPLICATE_FOUND";
        public static readonly string OptionsUpdated = "OPTIONS_CHANGED";
        public static readonly string Save = "SAVE";
        public static readonly string SendAndSave = "SEND_AND_SAVE";
        public static readonly string SaveAttachment = "SAVE_ATTACHMENT";
        /// <summary>
        /// HelperMethods sends the license-check events. It sends INIT once per IsLicensed call and
        /// START for each vault it tries to log into. Each connection it checks then ends with
        /// either END or ERROR.
        /// </summary>
        public static readonly string LicenseCheckInit = "LICENSE_CHECK_INIT";
        public static readonly string LicenseCheckStart = "LICENSE_CHECK_START";
        public static readonly string LicenseCheckEnd = "LICENSE_CHECK_END";
        public static readonly string LicenseCheckError = "LICENSE_CHECK_ERROR";
        public static readonly string ExecutionTime = "LONG_EXECUTION_TIME_WARNING";
    }
}
