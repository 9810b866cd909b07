/*
 * Auto-files replies as they arrive or are sent. For an Inbox or Sent item, FileEmailAsync finds
 * the first email in the reply chain flagged for auto-filing replies and reads its filing object.
 * It then files the item into the same vault object under an M-Files exclusive lock. If the lock
 * action does not run, the item and the chain emails after the flagged one go to FilingQueueHelper
 * for retry. For a reply being sent, FileNewSentItemAsync only tags it with the category and
 * stores the filing object on it. The static locker set stops two calls from filing the same
 * message and vault at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Search;
using Microsoft.Office.Interop.Outlook;

namespace IxreDex.Services
{
    [ExcludeFromCodeCoverage]
    public class LuggageService : ILuggageService
    {
        #region fields

        private readonly FilingService filingService;
        private readonly ICategoryService categoryService;

        /// <summary>
        /// Static, so it guards the shared locker set across all instances.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// Prevent from duplicates in queue: there was a situation when queue contained duplicates. This caused to long execution.
        /// </summary>
        private static readonly HashSet<SerializableQueueFilingObjectDto> locker = new HashSet<SerializableQueueFilingObjectDto>();

        #endregion

        #region constructor

        public LuggageService()
        {
            this.filingService = new FilingService();
            this.categoryService = new CategoryService();
        }

        #endregion

        #region methods

        /// <summary>
        /// The folder argument only picks the log name and decides whether the path for an
        /// unflagged chain looks for a matching sent copy.
        /// </summary>
        public async Task FileEmailAsync(MailItem item, OlDefaultFolders folder)
        {
            LogHelper.Logger.Info("{folderName} folder. Auto filing for item with " +
                                  "entryID = {entryId}",
                GetFolderName(folder), item.EntryID);

            string messageId = await item.GetAsync<string>(PropertySchemas.Id);

            // get item chain
            var previousEmails = await MailItemHelper.GetPreviousEmailsFromInboxAndSentFoldersAsync(item);
            // The first flagged email in list order becomes the base whose filing object is used.
            int index = -1;
            for (int i = 0; i < previousEmails.Count; i++)
            {
                if (await UserPropertiesHelper.GetAutoFilingRepliesAsync(previousEmails[i]))
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                LogHelper.Logger.Debug("No item in the chain marked for auto-filing replies found, " +
                                       "incoming Message ID = {messageId}.", messageId);

                // Only Inbox items take this path. Each copy of the same message in Sent Items
                // that carries a filing object has its categories synced with this incoming item.
                if (folder == OlDefaultFolders.olFolderInbox)
                {
                    LogHelper.Logger.Debug("Checking if there is a matching sent item to categorize...");

                    // Searches by the item's message ID, limited to Sent Items; the callback
                    // receives the matching mail items.
                    await AdvancedSearchHelper.SearchMessageInMultipleFoldersAsync(
                        await MailItemHelper.GetMessageIdAsync(item),
                        async (List<MailItem> mailItems) =>
                        {
                            foreach (MailItem sentItem in mailItems)
                            {
                                var filingObject = await UserPropertiesHelper.GetFilingObjectAsync(sentItem);
                                if (filingObject == null)
                                {
                                    LogHelper.Logger.Debug(
                                        "No filing object found on the sent version of the email.\n" +
                                        "\t\t\t\t\t\t\t\t\t\tIncoming Message ID = {messageId}, Sent Message ID = {sentItem}",
                                        messageId, await sentItem.GetAsync<string>(PropertySchemas.Id));
                                    // Only this sent item is skipped; later ones that carry a filing
                                    // object are still categorized.
                                    continue;
                                }

                                LogHelper.Logger.Debug("Categorized corresponding sent item.");
                                await categoryService.SyncMFilesCategoriesAsync(sentItem, item);
                            }
                        }, OlDefaultFolders.olFolderSentMail);
                }

                return;
            }

            LogHelper.Logger.Trace("{index} previous replies to auto-file.", index);

            var baseEmail = previousEmails[index];
            string baseEmailMessageId = await baseEmail.GetAsync<string>(PropertySchemas.Id);
            var propertyData = await UserPropertiesHelper.GetFilingObjectAsync(baseEmail);
            if (propertyData == null)
            {
                LogHelper.Logger.Debug("No filing object found on the email marked for auto-filing replies.\n" +
                                       "\t\t\t\t\t\tIncoming Message ID = {messageId}, Base Message ID = {baseEmailMessageId}",
                    messageId, baseEmailMessageId);
                return;
            }

            // Options start from the user's settings. Target, vault and default class then come
            // from the base email's filing object, so the reply lands where the base email was
            // filed.
            var filingOptions = SettingsHelper.GetFileEmailSetupModelFromSettings();
            filingOptions.FileToObject =
                ViewModelFilingObjectDto.CreateFromFilingObject(propertyData, SourceType.AutoFiling);
            filingOptions.VaultId = propertyData.VaultId;
            filingOptions.DefaultEmailClass = propertyData.DefaultEmailClassId;

            // The lock is keyed on vault and base message ID, so replies in one chain are not
            // filed concurrently. A false result means the action did not run.
            if (!await LockHelper.MFilesExclusiveLockExecuteAsync(propertyData.VaultId, baseEmailMessageId,
                async () =>
                {
                    LogHelper.Logger.Info("Handle message(s), Base Message ID = {messageId}, Previous Emails " +
                                          "\n\t\t\t\t\t\t\tCount = {previousEmailsCount}",
                        baseEmailMessageId, previousEmails.Count);

                    await FileEmailAsync(item, filingOptions, propertyData.VaultId);
                }))
            {
                LogHelper.Logger.Info("Couldn't perform action, put all items to the queue");
                // Queued under the incoming message ID, not the base's.
                FilingQueueHelper.Enqueue(new SerializableQueueFilingObjectDto(propertyData.VaultId, messageId));
                // Walks from the end down to index + 1. For example, Count 5 and index 1 enqueue
                // positions 4, 3 and 2. The flagged base email at index and any before it are not
                // queued.
                for (int i = previousEmails.Count - 1; i > index; i--)
                {
                    string previousMessageId = await previousEmails[i].GetAsync<string>(PropertySchemas.Id);

                    FilingQueueHelper.Enqueue(new SerializableQueueFilingObjectDto(propertyData.VaultId, previousMessageId));
                }
            }

            // This is also logged after the queue path and after a duplicate is only categorised.
            LogHelper.Logger.Info("Auto-filing replies completed. Incoming Message ID = {messageId}", messageId);
        }

        /// <summary>
        /// Maps folders to names for log lines only; any other folder gives "Unknown".
        /// </summary>
        private string GetFolderName(OlDefaultFolders folder)
        {
            switch (folder)
            {
                case OlDefaultFolders.olFolderSentMail:
                    return "Sent";
                case OlDefaultFolders.olFolderInbox:
                    return "Inbox";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Does not file the outgoing reply. It adds the vault category and stores the base email's
        /// filing object on the reply.
        /// </summary>
        public async Task FileNewSentItemAsync(MailItem replyBeingSent)
        {
            // get item chain
            var previousEmails = await MailItemHelper.GetPreviousEmailsFromInboxAndSentFoldersAsync(replyBeingSent);
            int index = -1;
            for (int i = 0; i < previousEmails.Count; i++)
            {
                if (await UserPropertiesHelper.GetAutoFilingRepliesAsync(previousEmails[i]))
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                LogHelper.Logger.Debug("No item in the chain marked for auto-filing replies found, new email being sent.");
                return;
            }

            LogHelper.Logger.Trace("{index} previous replies to auto-file.", index);

            var baseEmail = previousEmails[index];
            string baseEmailMessageId = await baseEmail.GetAsync<string>(PropertySchemas.Id);
            var propertyData = await UserPropertiesHelper.GetFilingObjectAsync(baseEmail);
            if (propertyData == null)
            {
                LogHelper.Logger.Debug("No filing object found on the email marked for auto-filing replies.\n" +
                                       "\t\t\t\t\t\tNew email, base Message ID = {baseEmailMessageId}",
                    baseEmailMessageId);
                return;
            }

            var filingOptions = SettingsHelper.GetFileEmailSetupModelFromSettings();
            filingOptions.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(propertyData, SourceType.AutoFiling);
            filingOptions.VaultId = propertyData.VaultId;
            filingOptions.DefaultEmailClass = propertyData.DefaultEmailClassId;

            // Runs only when a flagged base email with a filing object was found; otherwise the
            // reply is left untouched.
            await filingService.AddCategoryAsync(propertyData.VaultId, replyBeingSent);
            await UserPropertiesHelper.SetFilingObjectAsync(replyBeingSent, propertyData);
        }

        /// <summary>
        /// Files one message. While that runs, a second call for the same message and vault returns
        /// at once. Set membership uses the DTO's Equals and GetHashCode, so duplicates are caught
        /// only if those compare by value.
        /// </summary>
        private async Task FileEmailAsync(MailItem item, Models.FileEmailSetupModel fileEmailSetup,
            string vaultId)
        {
            string messageId = await item.GetAsync<string>(PropertySchemas.Id);
            var queueFilingObject = new SerializableQueueFilingObjectDto(vaultId, messageId);

            lock (lockObj)
            {
                // The check and the add happen under one lock, so two callers cannot both pass.
                if (locker.Contains(queueFilingObject))
                {
                    LogHelper.Logger.Trace("Message is already in progress, skipping, Message ID = {messageId}, Vault ID = {vaultId}",
                        messageId, vaultId);
                    return;
                }

                locker.Add(queueFilingObject);
            }

            try
            {
                var duplicateCheckResult = await filingService.CheckForDuplicatesAsync(vaultId, item);
                LogHelper.Logger.Info("Duplicate check, Message ID = {messageId}, Vault ID = {vaultId}, " +
                                      "\n\t\t\t\t\t\tHasDuplicate = {hasDuplicate}",
                    messageId, vaultId, duplicateCheckResult.HasDuplicate);

                // For a duplicate only the category is added; the email is not filed again.
                if (duplicateCheckResult.HasDuplicate)
                {
                    await filingService.AddCategoryAsync(vaultId, item);
                    return;
                }

                await filingService.FileEmailAsync(fileEmailSetup, item, true, false);

                LogHelper.Logger.Info("Email with entry ID = {entryId} has been successfully auto-filed", item.EntryID);
            }
            catch (Exception e)
            {
                LogHelper.Logger.Error(e, "Auto-filing a reply failed, Message ID = {messageId}, " +
                                          "\n\t\t\t\t\t\tVault ID = {vaultId}", messageId, vaultId);
                // A failed filing goes to the retry queue that FilingQueueService processes with
                // growing waits.
                FilingQueueHelper.Enqueue(queueFilingObject);

                LogHelper.Logger.Trace("Message was added to queue due to exception, Message ID = {messageId}, " +
                                       "\n\t\t\t\t\t\tVault ID = {vaultId}", messageId, vaultId);
            }
            finally
            {
                // Removed on every path, including the duplicate return and the exception, so the
                // message can be filed again later.
                lock (lockObj)
                {
                    locker.Remove(queueFilingObject);
                }
                LogHelper.Logger.Trace("Message was removed from locker object, Message ID = {messageId}, " +
                                       "\n\t\t\t\t\t\tVault ID = {vaultId}", messageId, vaultId);
            }
        }

        #endregion
    }
}
