/*
 * Reads the user's saved filing preferences from the application settings into a new
 * FileEmailSetupModel. It can also restore every setting to its default.
 */
using System.Diagnostics.CodeAnalysis;
using IxreDex.Models;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class SettingsHelper
    {
        /// <summary>
        /// Builds a new model on each call from the current values of Properties.Settings.Default.
        /// FileToObject is always left null here.
        /// </summary>
        public static FileEmailSetupModel GetFileEmailSetupModelFromSettings()
        {
            var settings = Properties.Settings.Default;

            return new FileEmailSetupModel
            {
                AutoFileAllReplies = settings.FileRepliesCheckbox, 
                DefaultEmailClass = settings.DefaultEmailClassId, 
                FileAttachmentsAsAVersion = settings.FileAttachmentCheckbox,
                FileAttachmentsOnly = settings.AttachmentsOnlyCheckbox, 
                FilePreviousMessages = settings.FilePreviousMessagesCheckbox,
                FileToObject = null, 
                VaultId = settings.DefaultVaultId,
                ShowMetadataCardForAttachments = settings.ShowMetadataCardCheckbox,
                ShowMetadataCardForEmail = settings.ShowEmailMetadataCardCheckbox
            };
        }

        /// <summary>
        /// Resets the settings to their default values.
        /// </summary>
        public static void Reset()
        {
            // The reset covers the same settings object that holds FilingQueueJson, so the stored
            // filing queue is reset too.
            Properties.Settings.Default.Reset();
        }
    }
}
