/*
 * Defines the property names used as keys in an event's properties array, where every value is a
 * string.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public static class AnalyticsProperties
    {
        public static readonly string FileAttachmentsOnly = "FileAttachmentsOnly";
        public static readonly string AutomaticallyFileReplies = "AutomaticallyFileReplies";
        public static readonly string FileAllPreviousMessages = "FileAllPreviousMessages";
        public static readonly string FileAttachmentsAsVersion = "FileAttachmentsAsVersion";
        public static readonly string ShowMetadataCardForAttachments = "ShowMetadataCardForAttachments";
        public static readonly string FilingObjectType = "FilingObjectType";
        public static readonly string EmailObjectId = "EmailObjectId";
        public static readonly string ShowInMFilesShown = "ShowInMFilesShown";
        public static readonly string ShowInMFilesSearchedInCategories = "ShowInMFilesSearchedInCategories";
        public static readonly string ShowInMFilesFoundInCategories = "ShowInMFilesFoundInCategories";
        public static readonly string ShowInMFilesHadException = "ShowInMFilesHadException";
        public static readonly string FilingSource = "FilingSource";
        /// <summary>
        /// AnalyticsService adds User to every builder it creates, holding the hash code of the
        /// Windows account's security identifier instead of an account name.
        /// </summary>
        public static readonly string User = "User";
        /// <summary>
        /// Vault holds a vault GUID. CreateEvent adds it when given a non-blank vault ID, and the
        /// license-check code adds it to its events itself.
        /// </summary>
        public static readonly string Vault = "Vault";
        /// <summary>
        /// The license-check code writes bool.TrueString or bool.FalseString here.
        /// LicenseCheckError carries the exception message.
        /// </summary>
        public static readonly string LicenseCheckResult = "LicenseCheckResult";
        public static readonly string LicenseCheckFreePeriod = "LicenseCheckFreePeriod";
        public static readonly string LicenseCheckError = "LicenseCheckError";
        public static readonly string MethodName = "MethodName";
    }
}
