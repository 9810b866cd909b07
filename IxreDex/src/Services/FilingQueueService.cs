/*
 * Retries auto-filing of replies that could not be filed at once, taking one queued entry at a
 * time from FilingQueueHelper. ProcessAsync claims an entry into queueItem under lockObj. It then
 * finds the mail by message ID in Inbox and Sent Items and walks its reply chain to the first
 * email flagged for auto-filing replies. Finally it files the mail into that email's filing object
 * inside an M-Files exclusive lock. GetNextFromQueue waits longer between each attempt and drops
 * entries past the attempt limit, and BackupIfNecessary puts a claimed but unfinished entry back
 * on the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxreDex.Dto;
using IxreDex.Helpers;
using Microsoft.Office.Interop.Outlook;

namespace IxreDex.Services
{
    [ExcludeFromCodeCoverage]
    public class FilingQueueService : IQueueService
    {
        #region fields

        /// <summary>
        /// Static, so every instance shares it; it guards queueItem in ProcessAsync and
        /// BackupIfNecessary.
        /// </summary>
        private static readonly object lockObj = new object();

        /// <summary>
        /// GetNextFromQueue discards entries whose AttemptCount is greater than this, so an entry
        /// whose count is exactly 5 is still processed once more.
        /// </summary>
        private const byte MaxAttemptCount = 5;
        /// <summary>
        /// The wait before the next try is this many minutes times AttemptCount, so it grows with
        /// each attempt.
        /// </summary>
        private const byte AttemptIntervalMinutes = 2;

        private readonly FilingService filingService;

        /// <summary>
        /// The entry currently in flight. Non-null means a ProcessAsync run owns it, so other calls
        /// return at once. It is read and written only under lockObj.
        /// </summary>
        private SerializableQueueFilingObjectDto queueItem;

        #endregion

        #region constructor

        public FilingQueueService()
        {
            this.filingService = new FilingService();
        }

        #endregion

        #region methods

        public async Task ProcessAsync()
        {
            lock (lockObj)
            {
                // Only one entry is processed at a time; a call made while another holds an entry
                // does nothing.
                if (queueItem == null)
                {
                    queueItem = GetNextFromQueue();
                    // Null means the queue was empty or its head entry was not yet due and was put
                    // back.
                    if (queueItem is null)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            try
            {
                // looking up for item in default folders
                var inboxFolder = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                var sentFolder = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderSentMail);

                // Builds a DASL query on the message ID property. Single quotes in the ID are
                // doubled so the value stays inside the quoted literal, e.g. a'b becomes a''b.
                string searchString = $"@SQL=\"{PropertySchemas.Id}\" = '{queueItem.MessageId?.Replace("'", "''")}'";

                MailItem mailItem = null;
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                {
                    var searchTasks = new List<Task<List<MailItem>>>();
                    searchTasks.Add(MailItemHelper.SearchEmailsAsync(searchString, inboxFolder, cancellationTokenSource.Token));
                    searchTasks.Add(MailItemHelper.SearchEmailsAsync(searchString, sentFolder, cancellationTokenSource.Token));

                    var searchTasksCount = searchTasks.Count;
                    // Both folder searches run at once; the first one that finds the mail cancels
                    // the other, which is then no longer awaited. An empty result waits for the
                    // other search.
                    for (int i = 0; i < searchTasksCount; i++)
                    {
                        var task = await Task.WhenAny(searchTasks);
                        searchTasks.Remove(task);
                        // Awaiting the finished task rethrows any exception it faulted with, which
                        // then reaches the outer catch.
                        var foundMailItems = await task;
                        if (foundMailItems?.Count > 0)
                        {
                            mailItem = foundMailItems.First();
                            cancellationTokenSource.Cancel();
                            break;
                        }
                    }
                }

                // On a miss the entry is not re-queued; the finally block clears it, so it leaves
                // the queue for good.
                if (mailItem is null)
                {
                    LogHelper.Logger.Error("Email was not found. Probably it was deleted. Message ID = {messageId}",
                        queueItem.MessageId);
                    return;
                }

                // get item chain
                var previousEmails = await MailItemHelper.GetPreviousEmailsFromInboxAndSentFoldersAsync(mailItem);
                // Holds the position of the first flagged email in list order, which becomes the
                // base whose filing object is used.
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
                    LogHelper.Logger.Debug("No item in the chain marked for auto-filing replies found, incoming \n" +
                                           "\t\t\t\t\t\t\tMessage ID = {messageId}", queueItem.MessageId);
                    return;
                }

                var baseEmail = previousEmails[index];
                var propertyData = await UserPropertiesHelper.GetFilingObjectAsync(baseEmail);
                if (propertyData == null)
                {
                    LogHelper.Logger.Debug("No filing object found on the email marked for auto-filing replies. \n" +
                                           "\t\t\t\t\t\t\tIncoming Message ID = {messageId}, Base Message ID = {baseMessageId}", queueItem.MessageId, await baseEmail.GetAsync<string>(PropertySchemas.Id));
                    return;
                }

                string baseEmailMessageId = await baseEmail.GetAsync<string>(PropertySchemas.Id);
                // Keyed on vault and base message ID, so filings for the same chain are
                // serialised. When the helper returns false, the entry goes back on the queue with
                // its raised attempt count and is retried after a longer wait.
                if (!await LockHelper.MFilesExclusiveLockExecuteAsync(propertyData.VaultId, baseEmailMessageId,
                    async () =>
                    {
                        // A mail already present in the vault only gets the category and is not
                        // filed again.
                        if ((await filingService.CheckForDuplicatesAsync(propertyData.VaultId, mailItem)).HasDuplicate)
                        {
                            await filingService.AddCategoryAsync(propertyData.VaultId, mailItem);
                            return;
                        }

                        var filingOptions = SettingsHelper.GetFileEmailSetupModelFromSettings();
                        filingOptions.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(propertyData, SourceType.AutoFiling);
                        filingOptions.VaultId = propertyData.VaultId;
                        filingOptions.DefaultEmailClass = propertyData.DefaultEmailClassId;

                        await filingService.FileEmailAsync(filingOptions, mailItem, true, false);

                        LogHelper.Logger.Info("Email with Message ID = {messageId} has been successfully \n" +
                                              "\t\t\t\t\t\t\t\t\tauto-filed.", await mailItem.GetAsync<string>(PropertySchemas.Id));
                    }))
                {
                    FilingQueueHelper.Enqueue(queueItem);
                }
            }
            catch (Exception e)
            {
                // Any exception ends this attempt, and the entry is not put back on the queue.
                LogHelper.Logger.Error(e, "Unable to process item from queue.");
            }
            finally
            {
                // Releases the claim on every path, including the early returns, so the next call
                // can take a new entry.
                lock (lockObj)
                {
                    queueItem = null;
                }
            }
        }

        /// <summary>
        /// Re-enqueues the in-flight entry so one taken off the queue but not finished is not lost.
        /// The lock keeps this from interleaving with the claim and release in ProcessAsync.
        /// </summary>
        public void BackupIfNecessary()
        {
            lock (lockObj)
            {
                if (queueItem != null)
                {
                    FilingQueueHelper.Enqueue(queueItem);
                }
            }
        }

        /// <summary>
        /// Dequeues the head entry and decides its fate. Over the attempt limit, it is logged and
        /// skipped by recursing to the next entry. Not yet due, it is re-enqueued and null is
        /// returned. Otherwise its counter is raised and it is returned.
        /// </summary>
        private static SerializableQueueFilingObjectDto GetNextFromQueue()
        {
            var item = FilingQueueHelper.Dequeue();
            if (item == null)
            {
                return null;
            }

            if (item.AttemptCount > MaxAttemptCount)
            {
                LogHelper.Logger.Warn("Dismiss the element from queue. Max Attempt Count was reached, \n" +
                                      "\t\t\t\t\t\tAttemptCount = {attemptCount}", item.AttemptCount);
                return GetNextFromQueue();
            }

            // Example: AttemptCount 3 with a last attempt at 10:00 UTC gives a 6-minute interval
            // and a next attempt at 10:06. With a count of 0 the interval is zero, so the entry is
            // due at once.
            TimeSpan attemptInterval = TimeSpan.FromMinutes(AttemptIntervalMinutes * item.AttemptCount);
            DateTime nextAttemptTimeUtc = item.LastAttemptTimeUtc.Add(attemptInterval);
            
            LogHelper.Logger.Info("Next Attempt Time (UTC) = {nextAttemptTime}", nextAttemptTimeUtc);
            
            // A not-yet-due entry is put back and this call processes nothing, rather than looking
            // further down the queue.
            if (nextAttemptTimeUtc > DateTime.UtcNow)
            {
                FilingQueueHelper.Enqueue(item);
                LogHelper.Logger.Trace("Return element back to queue, Message ID = {messageId}, Vault ID = {vaultId}",
                    item.MessageId, item.VaultId);
                return null;
            }

            // The counter is raised before processing, so attempts that fail or get re-queued
            // count toward MaxAttemptCount.
            item.IncreaseAttemptCount();
            LogHelper.Logger.Trace("Increase Attempt Count, Message ID = {messageId}, Vault ID = {vaultId}, \n" +
                                   "\t\t\t\t\t\tAttemptCount = {attemptCount}",
                item.MessageId, item.VaultId, item.AttemptCount);

            return item;
        }

        #endregion
    }
}
