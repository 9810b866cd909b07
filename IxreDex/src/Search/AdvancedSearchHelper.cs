/*
 * Finds Outlook mail items whose message-id property contains a given id across default folders,
 * and delivers the results through a callback. The public method stores the caller's callback in a
 * shared concurrent dictionary under a unique tag. It then has the private overload start
 * Application.AdvancedSearch with that tag through DispatcherHelper. AdvancedSearchCompleteAsync
 * takes the completed Search, looks up the callback by its Tag, collects the MailItem results,
 * awaits the callback and removes the tag. The tag must be registered before the search starts so
 * the completion side can find it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using IxreDex.Helpers;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace IxreDex.Search
{
    /// <summary>
    ///     Helper class is used to perform a comprehensive search.
    ///     The class uses Application.AdvancedSearch method.
    ///     See more about Search method in
    ///     https://learn.microsoft.com/en-us/dotnet/api/microsoft.office.interop.outlook._application.advancedsearch?view=outlook-pia
    /// </summary>
    public static class AdvancedSearchHelper
    {
        /// <summary>
        ///     Stores message search results by search tag. When AdvancedSearchComplete event is raised it is used to handle
        ///     search results by the search object tag.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Func<List<Outlook.MailItem>, Task>> searchResultHandlers =
            new ConcurrentDictionary<string, Func<List<Outlook.MailItem>, Task>>();

        /// <summary>
        ///     Searches for the specified message in the specified folders.
        ///     Sets a resultHandler callback to handle search results in the AdvancedSearchComplete event.
        /// </summary>
        /// <param name="messageId">Internet Message Id.</param>
        /// <param name="resultHandler">Callback to handle search results.</param>
        /// <param name="folders">Folders where to perform search operation.</param>
        public static async Task SearchMessageInMultipleFoldersAsync(
            string messageId,
            Func<List<Outlook.MailItem>, Task> resultHandler,
            params Outlook.OlDefaultFolders[] folders)
        {
            // The message id plus a fresh GUID keeps tags distinct even for concurrent searches on
            // the same id, e.g. id abc gives AdvancedSearchByMessageId_abc_ followed by a new
            // GUID.
            var advancedSearchTag = string.Format("AdvancedSearchByMessageId_{0}_{1}", messageId, Guid.NewGuid());
            // The handler is stored before the search is started, so a completion that arrives
            // immediately still finds it.
            if (searchResultHandlers.TryAdd(advancedSearchTag, resultHandler))
            {
                LogHelper.Logger.Trace("Search tag was added. tag={tag}", advancedSearchTag);
                await SearchMessageInMultipleFoldersAsync(messageId, advancedSearchTag, folders);
                LogHelper.Logger.Trace("Search has been initiated.");
                return;
            }

            // On a tag collision the method calls itself again, which builds a new tag with
            // another GUID.
            LogHelper.Logger.Info("Search tag already exists. Generate new tag. tag={tag}", advancedSearchTag);
            await SearchMessageInMultipleFoldersAsync(messageId, resultHandler, folders);
        }

        private static async Task SearchMessageInMultipleFoldersAsync(
            string messageId,
            string advancedSearchTag,
            params Outlook.OlDefaultFolders[] folders)
        {
            Outlook.Search advancedSearch = null;
            Outlook.NameSpace nameSpace = null;
            Outlook.MAPIFolder[] mapiFolders = null;

            var stopWatch = Stopwatch.StartNew();
            // The awaited dispatch finishes once Outlook has accepted the search, not when the
            // search ends; results arrive later through AdvancedSearchCompleteAsync.
            await DispatcherHelper.DispatchAsync(() =>
            {
                try
                {
                    nameSpace = Globals.ThisAddIn.Application.GetNamespace("MAPI");

                    // Each requested default folder is resolved to a MAPIFolder. An empty folders
                    // array yields an empty scope string.
                    mapiFolders = folders.Select(folder => nameSpace.GetDefaultFolder(folder)).ToArray();

                    // The scope is a comma-separated list of single-quoted folder paths, e.g.
                    // '\\Mailbox\Inbox','\\Mailbox\Sent Items'.
                    var scope = string.Join(",", mapiFolders.Select(folder => "'" + folder.FolderPath + "'"));
                    LogHelper.Logger.Trace("Search in folders='{scope}'.", scope);

                    // Single quotes are doubled so the id can sit inside the quoted like pattern,
                    // e.g. a'b becomes a''b. A null id leaves the pattern as '%%'.
                    var escapedMessageId = messageId?.Replace("'", "''");
                    // This builds a DASL filter of the form "schema" like '%id%', which matches
                    // the id as a substring of the property.
                    var filter = "\"" + PropertySchemas.Id + "\" like " + "'%" + escapedMessageId + "%'";
                    // The true argument also searches subfolders of the scope. The tag is how the
                    // completion is matched back to the stored handler.
                    advancedSearch = Globals.ThisAddIn.Application.AdvancedSearch(scope, filter, true, advancedSearchTag);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error(ex, "Cannot perform advanced search for messageId={messageId}",
                        messageId);

                    // If starting the search fails, the stored handler is removed, and the
                    // caller's callback is never invoked for this search.
                    if (!searchResultHandlers.TryRemove(advancedSearchTag, out _))
                        LogHelper.Logger.Warn("Cannot remove tag={tag}", advancedSearchTag);
                }
                finally
                {
                    // All COM objects created here are released on both the success and the
                    // failure path. The completion side reads the Tag from the Search object it is
                    // given.
                    if (advancedSearch != null) Marshal.ReleaseComObject(advancedSearch);

                    if (mapiFolders != null) Array.ForEach(mapiFolders, folder => Marshal.ReleaseComObject(folder));

                    if (nameSpace != null) Marshal.ReleaseComObject(nameSpace);
                }
            });

            stopWatch.Stop();
            LogHelper.Logger.Trace("SearchMessageInMultipleFolders took {0}ms", stopWatch.ElapsedMilliseconds);
        }

        /// <summary>
        ///     AdvancedSearchCompleteEvent handles search results.
        /// </summary>
        /// <param name="searchObject">The Search object that has completed.</param>
        internal static async void AdvancedSearchCompleteAsync(Outlook.Search searchObject)
        {
            // foundObjects starts as an empty list, so it is never null.
            Outlook.Results searchResults = null;
            var foundObjects = new List<Outlook.MailItem>();

            LogHelper.Logger.Trace("Search has been completed. tag={tag}", searchObject.Tag);

            var stopWatch = Stopwatch.StartNew();
            await DispatcherHelper.DispatchAsync(async () =>
            {
                try
                {
                    LogHelper.Logger.Trace("Try to get handler by the search tag. tag={tag}", searchObject.Tag);
                    // An unknown tag is logged as an error and skipped. The finally block then
                    // fails to remove it and also logs a warning.
                    if (searchResultHandlers.TryGetValue(searchObject.Tag, out var resultHandler))
                    {
                        searchResults = searchObject.Results;
                        LogHelper.Logger.Trace("{count} objects are found. tag={tag}", searchResults.Count,
                            searchObject.Tag);

                        // The list is sized to the result count, but non-MailItem results are
                        // skipped, so it may end up shorter.
                        foundObjects = new List<Outlook.MailItem>(searchResults.Count);
                        foreach (var item in searchResults)
                            if (item is Outlook.MailItem mailItem)
                                foundObjects.Add(mailItem);

                        LogHelper.Logger.Trace("Handle results with provided delegate. tag={tag}", searchObject.Tag);
                        // Only the Results collection is released below; the MailItem objects
                        // passed to the handler are not released here.
                        await resultHandler(foundObjects);
                    }
                    else
                    {
                        LogHelper.Logger.Error("No search was found with provided tag. tag={tag}", searchObject.Tag);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error(ex, "Cannot get advanced search results for tag={tag}", searchObject.Tag);
                }
                finally
                {
                    // The tag is removed after the handler finishes or throws, so a later
                    // completion carrying the same tag finds no handler.
                    if (!searchResultHandlers.TryRemove(searchObject.Tag, out _))
                        LogHelper.Logger.Warn("Search is done. Cannot remove the tag={tag}", searchObject.Tag);

                    if (searchResults != null) Marshal.ReleaseComObject(searchResults);
                }
            });

            stopWatch.Stop();
            LogHelper.Logger.Trace("AdvancedSearchComplete took {0}ms", stopWatch.ElapsedMilliseconds);
        }
    }
}
