/*
 * Each call runs one delta sync: it reads the vault settings, asks the search service for every
 * vault's objects changed since the last successful run, then finds the matching mails in the
 * Inbox and Sent folders by message ID and adds or removes filing categories through
 * CategoryService. The vault searches run concurrently, and the folder updates run one after
 * another once all have finished. A static flag keeps a second call from starting while one is
 * running. Both helpers set the shared syncFailed field on error, and that field decides whether
 * the saved PreviousDeltaSearch time moves forward at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Resources;
using NLog;

namespace IxreDex.Services
{
    [ExcludeFromCodeCoverage]
    public class DeltaSyncService : IDeltaSyncService
    {
        private static readonly Logger logger = LogHelper.GetLogger(LoggerEnum.DeltaSync);
        /// <summary>
        /// Static, so the guard holds across all instances; it is read and set under
        /// syncInProgressLock.
        /// </summary>
        private static bool syncInProgress = false;
        private static readonly object syncInProgressLock = new object();
        private readonly Properties.Settings settings;
        private readonly ISearchService searchService;
        private readonly ICategoryService categoryService;
        /// <summary>
        /// Limits error toasts from this instance to one per five minutes.
        /// </summary>
        private DateTime lastSyncErrorNotification = DateTime.MinValue;
        /// <summary>
        /// Reset at the start of each run and set by either helper when a vault search or a folder
        /// update throws.
        /// </summary>
        private bool syncFailed;

        public DeltaSyncService()
        {
            settings = Properties.Settings.Default;
            searchService = new SearchService();
            categoryService = new CategoryService();
        }

        public async Task DeltaSearchVaults()
        {
            // Duplicate vault IDs are grouped case-insensitively and the last one wins: entries
            // for "abc" and then "ABC" leave only the "ABC" settings.
            var vaultSettings = VaultSettingsHelper.Deserialize(settings.VaultSettingsJson)?
                .GroupBy(p => p.VaultId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(a => a.Key, a => a.Last(), StringComparer.OrdinalIgnoreCase);
            if (vaultSettings == null)
            {
                return;
            }

            if (!vaultSettings.Values.Any(config => config.SyncNew || config.SyncExisting || config.SyncDeletes))
            {
                return;
            }

            // Checking and setting the flag under one lock means only one of two overlapping calls
            // gets past this point.
            lock (syncInProgressLock)
            {
                if (syncInProgress)
                {
                    logger.Trace("Delta Sync in progress - skip this iteration");
                    return;
                }

                syncInProgress = true;
                logger.Trace("syncInProgress is set to true");
            }

            // Taken before any search, so changes made while the run is going fall inside the next
            // window.
            var invokeTimeUtc = DateTime.UtcNow;
            var total = 0;
            syncFailed = false;

            try
            {
                logger.Trace("Delta Sync started.");
                var inboxFolder = MailItemHelper.GetOutlookInboxFolder();
                var sentFolder = MailItemHelper.GetOutlookSentFolder();

                logger.Trace("Loop through each vault in settings. Count={count}", vaultSettings.Count);
                // Each DeltaSearchVaultAsync call starts its search at once, so the searches
                // overlap while the loop collects the tasks.
                var tasks = new Dictionary<SerializableVaultSettings, Task<List<EmailDataDto>>>(
                    vaultSettings.Count);
                foreach (var item in vaultSettings)
                {
                    TimeSpan vaultTimeZoneOffset = item.Value.TimeZoneOffset;
                    // Every vault gets its own start time, shifted by that vault's time zone
                    // offset.
                    var startDate = GetLastSearchDateUtc(vaultTimeZoneOffset);
                    tasks.Add(item.Value, DeltaSearchVaultAsync(item.Key, item.Value, startDate));
                }

                logger.Trace("Wait all tasks are completed.");
                await Task.WhenAll(tasks.Select(a => a.Value));
                logger.Trace("Tasks are finished.");

                logger.Trace("Loop through each task result.");
                foreach (var task in tasks)
                {
                    // The task has already completed, so this await returns the stored result; a
                    // failed vault search has already been turned into an empty list and marked the
                    // run as failed.
                    List<EmailDataDto> itemsData = await task.Value;
                    // One vault's results are applied to the Inbox and to Sent separately, and
                    // both counts go into the total.
                    total += await SyncCategoriesAsync(inboxFolder, task.Key, itemsData);
                    total += await SyncCategoriesAsync(sentFolder, task.Key, itemsData);
                }

                if (settings.NotifySyncStat && total > 0)
                {
                    logger.Trace("Display toast notification.");
                    ToastNotificationHelper.NotifyOfSynchronizationStatistics(
                        string.Format(IxreDex.Resources.IxreDex.EmailsSynced, total));
                }

                // The window only moves forward when the whole run gets through without a failure,
                // also in one vault's search or folder update; a failure means the same period is
                // searched again next time.
                if (!syncFailed)
                {
                    settings.PreviousDeltaSearch = invokeTimeUtc;
                    settings.Save();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Delta Sync failed.");
                // Example: a failure at 10:00 shows a toast, one at 10:03 does not, and one at
                // 10:06 does again.
                if (settings.NotifyErrorSync && DateTime.Now > lastSyncErrorNotification.AddMinutes(5))
                {
                    lastSyncErrorNotification = DateTime.Now;
                    ToastNotificationHelper.NotifyOfErrorSyncing();
                }
            }
            finally
            {
                logger.Log(total > 0 ? LogLevel.Info : LogLevel.Trace,
                    "Delta Sync complete, total of {total} items updated in {elapsed} ms.",
                    total,
                    (DateTime.UtcNow - invokeTimeUtc).TotalMilliseconds);
                // Cleared in finally so that a thrown exception does not leave the flag set and
                // block every later run.
                syncInProgress = false;
                logger.Trace("syncInProgress is set to false");
            }
        }

        /// <summary>
        /// Returns the vault's changed objects, or an empty list when no sync option is on or the
        /// search throws.
        /// </summary>
        private async Task<List<EmailDataDto>> DeltaSearchVaultAsync(string vaultId,
            SerializableVaultSettings vaultSettings,
            DateTime lastSearchDateUtc)
        {
            // Errors are logged and swallowed, so one unreachable vault does not stop the other
            // vaults from syncing; the run is marked as failed.
            if (vaultSettings.SyncNew || vaultSettings.SyncExisting || vaultSettings.SyncDeletes)
            {
                try
                {
                    var syncData =
                        await searchService.SearchLastChangedObjectsAsync(vaultId,
                            vaultSettings.SyncDeletes,
                            lastSearchDateUtc);
                    logger.Debug("{itemCount} items found in delta search for vault {vaultId}",
                        syncData.Count,
                        vaultId);
                    return syncData;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to run delta sync vault call for vault {vaultId}", vaultId);
                    syncFailed = true;
                }
            }

            return new List<EmailDataDto>();
        }

        /// <summary>
        /// Returns the number of messages in the folder whose categories actually changed; errors
        /// are logged, mark the run as failed and return the count reached so far.
        /// </summary>
        private async Task<int> SyncCategoriesAsync(Microsoft.Office.Interop.Outlook.MAPIFolder folder,
            SerializableVaultSettings vaultSetting, List<EmailDataDto> syncData)
        {
            int totalCategorized = 0;
            try
            {
                // Nothing to match; this return also keeps GetSearchQuery from being called with
                // no entries, since it reads the first one.
                if (syncData.Count == 0)
                {
                    return totalCategorized;
                }

                // The first entry's vault name serves as the label for every item updated in this
                // call.
                var vaultName = syncData.First().VaultName;
                var filteredItems = await MailItemHelper.SearchEmailsAsync(GetSearchQuery(syncData), folder, System.Threading.CancellationToken.None);

                // The folder query matches IDs by substring, so the exact set lookups below drop
                // mails whose ID only contains a wanted one.
                var nonDeleted = syncData.Where(a => !a.IsDeleted).Select(a => a.MessageId).ToHashSet();
                var deleted = syncData.Where(a => a.IsDeleted).Select(a => a.MessageId).ToHashSet();

                // SyncNew covers unread mails and SyncExisting covers read ones; each item is
                // counted once per successful tag.
                if (vaultSetting.SyncNew)
                {
                    var itemsToUpdate = new List<Microsoft.Office.Interop.Outlook.MailItem>();
                    foreach (var item in filteredItems)
                    {
                        if (item.UnRead && nonDeleted.Contains(
                                await MailItemHelper.GetAsync<string>(item, PropertySchemas.Id)))
                        {
                            itemsToUpdate.Add(item);
                        }
                    }

                    foreach (var item in itemsToUpdate)
                    {
                        if (await categoryService.SetMFilesCategoryAsync(item, vaultName))
                        {
                            totalCategorized++;
                        }
                    }
                }

                if (vaultSetting.SyncExisting)
                {
                    var itemsToUpdate = new List<Microsoft.Office.Interop.Outlook.MailItem>();
                    foreach (var item in filteredItems)
                    {
                        if (!item.UnRead && nonDeleted.Contains(
                                await MailItemHelper.GetAsync<string>(item, PropertySchemas.Id)))
                        {
                            itemsToUpdate.Add(item);
                        }
                    }

                    foreach (var item in itemsToUpdate)
                    {
                        if (await categoryService.SetMFilesCategoryAsync(item, vaultName))
                        {
                            totalCategorized++;
                        }
                    }
                }

                // Deletions apply whether the mail is read or not, and only removals that changed
                // the item are counted.
                if (vaultSetting.SyncDeletes)
                {
                    var itemsToUpdate = new List<Microsoft.Office.Interop.Outlook.MailItem>();
                    foreach (var item in filteredItems)
                    {
                        if (deleted.Contains(await MailItemHelper.GetAsync<string>(item, PropertySchemas.Id)))
                        {
                            itemsToUpdate.Add(item);
                        }
                    }

                    foreach (var item in itemsToUpdate)
                    {
                        if (await categoryService.RemoveMFilesCategoryAsync(item, vaultName))
                        {
                            totalCategorized++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to run delta sync for vault {vaultId}", vaultSetting.VaultId);
                syncFailed = true;
            }

            return totalCategorized;
        }

        /// <summary>
        /// Gives the start of the search window, based on the last successful run's saved time.
        /// </summary>
        private DateTime GetLastSearchDateUtc(TimeSpan offset)
        {
            // With no saved time, the window starts now.
            if (settings["PreviousDeltaSearch"] == null)
            {
                return DateTime.UtcNow;
            }

            DateTime previousSearch = settings.PreviousDeltaSearch;
            // The vault's offset is added to the saved UTC time.
            previousSearch = previousSearch.Add(offset);

            // Caps the look-back: a saved time 400 days old gives a start 365 days before now,
            // without the tolerance below.
            if (DateTime.UtcNow.Subtract(previousSearch).TotalDays > 365)
            {
                return DateTime.UtcNow.AddDays(-365);
            }

            // Backs off by the tolerance: a saved 12:00:00 with 30 seconds gives 11:59:30.
            return previousSearch.AddSeconds(-1 * settings.DeltaSearchToleranceSeconds);
        }

        private string GetSearchQuery(List<EmailDataDto> data)
        {
            // Builds one filter from all message IDs: IDs a and b give @SQL=("<Id>" like '%a%' OR
            // "<Id>" like '%b%').
            StringBuilder sb = new StringBuilder(
                "@SQL=(\"" + PropertySchemas.Id + "\" like '%" + EscapeQueryValue(data[0].MessageId) + "%'");


            for (int i = 1; i < data.Count; i++)
            {
                sb.Append(" OR \"" + PropertySchemas.Id + "\" like '%" + EscapeQueryValue(data[i].MessageId) + "%'");
            }

            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// Doubles single quotes so an ID like o'x stays inside its quoted literal as o''x; null
        /// comes back as null.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
