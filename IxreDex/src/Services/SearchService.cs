/*
 * Runs M-Files vault searches for an email integration. It finds email objects changed or deleted
 * since a timestamp, runs free-text document searches that return displayable metadata, searches
 * filing targets for a filing pane, and locates an existing filing object from a conversation ID
 * or keyword property matches. Each public method opens the vault through this instance's
 * MFilesClientService, builds SearchConditions with VaultHelpers, and turns the hits into DTOs.
 * The filing searches load EmailIntegrationSettings and call InitAsync before reading AddIn, then
 * try the primary, secondary and additional filing object types in that priority. A process-wide
 * MemoryCache keeps each vault's list of object type IDs that can hold files for a few hours.
 */
namespace IxreDex.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Runtime.Caching;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using IxreDex.Dto;
    using IxreDex.Helpers;
    using IxreDex.Models;
    using IxreDex.Settings.VaultSettings;
    using MFilesAPI;
    using NLog;
    using IxreDex.Settings;

    /// <summary>
    /// This class provides functionality for <see cref="MFiles"/> search.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SearchService : ISearchService
    {
        /// <summary>
        /// Determines how many hours the object type ID values, which can have files, are cached.
        /// </summary>
        private readonly int objectTypeIdsCacheTimeHours = 3;

        /// <summary>
        /// Initializes an instance of <see cref="MFilesClientService"/>.
        /// </summary>
        private readonly MFilesClientService mFilesClientService =
            new MFilesClientService();

        /// <summary>
        /// Describes, where to find filed emails or attachments.
        /// </summary>
        public enum FilingSearchType
        {
            /// <summary>
            /// Search filed emails.
            /// </summary>
            FiledEmails,
            /// <summary>
            /// Search filed attachments.
            /// </summary>
            FiledAttachments
        }

        /// <summary>
        /// The program logger.
        /// </summary>
        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// List of property IDs that should not be included in search results.
        /// </summary>
        private static readonly List<int> propertiesToHide = new List<int>()
        {
            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated,
            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy,
            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified,
            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy,
            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefAccessedByMe
        };
        /// <summary>
        /// Programs simple in-memory cache.
        /// </summary>
        private static readonly MemoryCache cache = MemoryCache.Default;

        /// <summary>
        /// Gets the objecs from MFiles in chronological order starting from
        /// <paramref name="sinceModifiedDateUtc"/> to now filter.
        /// </summary>
        /// <param name="vaultId">
        /// The identifier of the vault.
        /// </param>
        /// <param name="searchDeleted">
        /// Flag to indicate search for deleted objects
        /// </param>
        /// <param name="sinceModifiedDateUtc">
        /// Datetime to search for objects since.
        /// </param>
        /// <returns>
        /// A <see cref="Task{TResult}"/> with result as collection of
        /// objects.
        /// </returns>
        public async Task<List<EmailDataDto>> SearchLastChangedObjectsAsync(string vaultId, bool searchDeleted, DateTime sinceModifiedDateUtc)
        {
            // Collects the non-deleted hits first and, when requested, the deleted hits after
            // them.
            List<EmailDataDto> result = new List<EmailDataDto>();

            IVault vault = await mFilesClientService.GetVaultAsync(vaultId);

            logger.Trace("Search timestamp for {vaultId} after all offsets and tolerances {sinceModifiedDateUtc}", vaultId, sinceModifiedDateUtc);

            // The first search looks for non-deleted email messages last modified at or after the
            // cutoff. It is started here and not awaited, so it runs while the second condition
            // set is built.
            SearchConditions conditions = CreateSearchConditions(false, sinceModifiedDateUtc);
            List<Task<List<EmailDataDto>>> tasks = new List<Task<List<EmailDataDto>>>()
            {
                SearchByConditionsAsync(vault, conditions)
            };

            // Deleted emails are matched on their deletion date rather than last-modified, so an
            // email deleted after the cutoff is reported even when its last change was earlier.
            if (searchDeleted)
            {
                // A new conditions object is built; the first task keeps its reference to the
                // earlier one, so reassigning the variable does not affect it.
                conditions = CreateSearchConditions(searchDeleted, sinceModifiedDateUtc);
                tasks.Add(SearchByConditionsAsync(vault, conditions));
            }

            // Task.WhenAll returns results in the order the tasks were added, so non-deleted
            // results come before deleted ones whichever search finishes first. If either search
            // throws, the exception surfaces here and no partial list is returned.
            List<EmailDataDto>[] resultsArray = await Task.WhenAll(tasks);

            foreach (List<EmailDataDto> item in resultsArray)
            {
                result.AddRange(item);
            }

            return result;
        }

        /// <summary>
        /// Performs MFiles search action and transforms results from
        /// <see cref="ObjectVersionAndProperties"/> to <see cref="MetadataModel"/>.
        /// </summary>
        /// <param name="vaultId">The identifier of the vault, which the search should be qeuried to.</param>
        /// <param name="searchText">The text, which should be searched in the vault.</param>
        /// <param name="topCount">The maximum amount of results, which may be returned from server.</param>
        public async Task<List<MetadataModel>> SearchDocumentsAsync(string vaultId, string searchText, int topCount)
        {
            IVault vault = await mFilesClientService.GetVaultAsync(vaultId);

            // The IDs come from the per-vault cache when an unexpired entry exists.
            int[] objectTypeIds = await GetObjectTypeIdsWhichCanHaveFilesAsync(vault);

            // Limits the search to those object types, to non-deleted objects and to names
            // containing the text.
            SearchConditions conditions = CreateSearchConditions(searchText, objectTypeIds);

            // topCount is passed as the server-side result cap, so at most that many metadata
            // models are built.
            List<ObjectVersionAndProperties> searchResults = await mFilesClientService.SearchObjectsAndPropertiesByConditionsAsync(vault, conditions, topCount);

            List<MetadataModel> result = new List<MetadataModel>();

            foreach (ObjectVersionAndProperties searchResult in searchResults)
            {
                ObjectVersion objectVersion = searchResult.VersionData;

                // A class missing from the vault aborts the whole search with
                // NotSupportedException instead of skipping that one object.
                ObjectClassModelExtended classInfo = await ClassOperationsHelper.GetObjectClassAsync(vault, objectVersion.Class) ??
                    throw new NotSupportedException($"Class with ID = {objectVersion.Class} is not found in vault {vaultId}");

                // The file-system name serves both as the shown file name and as the input
                // DocumentHelper uses to pick the icon.
                var fileName = objectVersion.GetNameForFileSystem();
                // LastAccount is the localized text of the built-in last-modified-by property,
                // read from the properties returned with the search hit.
                MetadataModel metadata = new MetadataModel()
                {
                    DocumentId = objectVersion.ObjectGUID,
                    DocumentIcon = DocumentHelper.GetDocumentIcon(fileName),
                    FileNameWithExtension = fileName,
                    Title = objectVersion.Title,
                    ClassName = classInfo.Name,
                    LastModifiedUtc = objectVersion.LastModifiedUtc,
                    LastAccount = searchResult.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy).GetValueAsLocalizedText()
                };

                // GetPropertiesForDisplay is a blocking vault call, so it runs on the thread pool.
                // It is awaited once per result in turn, so total time grows with the number of
                // results.
                PropertyValuesForDisplay propertiesForDisplay = await Task.Run(() => vault.ObjectPropertyOperations.
                GetPropertiesForDisplay(objectVersion.ObjVer));

                // Created, created-by, last-modified, last-modified-by and accessed-by-me are
                // dropped through propertiesToHide. Every other displayable property is kept in
                // the order returned.
                List<PropertyValueForDisplay> propertiesToDisplay = propertiesForDisplay.Cast<PropertyValueForDisplay>().
                    Where(x => !propertiesToHide.Contains(x.PropertyDef)).
                    ToList();

                foreach (PropertyValueForDisplay item in propertiesToDisplay)
                {
                    // A property is marked mandatory when the object's class lists its definition
                    // among the class's required properties.
                    metadata.Properties.Add(new MetadataPropertyModel()
                    {
                        Mandatory = classInfo.RequiredProperties.Contains(item.PropertyDef),
                        Name = item.PropertyDefName,
                        Value = item.PropertyValue.GetValueAsLocalizedText()
                    });
                }

                result.Add(metadata);
            }

            return result;
        }

        /// <summary>
        /// Performs async filing object search in the specified vault.
        /// </summary>
        /// <param name="vaultId">
        /// The identifier of the vault, where the search should be performed.
        /// </param>
        /// <param name="searchText">
        /// The text entered in the search box of the filing pane.
        /// </param>
        /// <param name="topCount">
        /// The maximum amount of search results, which can be returned from server.
        /// </param>
        public async Task<List<FilingObjectDto>> SearchFilingObjectsAsync(string vaultId, string searchText, int topCount)
        {
            // The stopwatch covers the whole search and is read only for the trace message at the
            // end.
            Stopwatch sw = Stopwatch.StartNew();

            logger.Trace("Started searching for filing objects with vault = {vaultId} and topCount = {topCount}", vaultId, topCount);

            // Blank or whitespace-only text returns an empty list before the vault is opened.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return new List<FilingObjectDto>();
            }

            var vault = await mFilesClientService.GetVaultAsync(vaultId);
            // PrimaryFilingObjectType.Value is read below without a HasValue check, so this method
            // requires a primary filing type to be configured for the vault.
            EmailIntegrationSettings vaultSettings = new EmailIntegrationSettings(vault);
            await vaultSettings.InitAsync();
            // Additional filing types get no upper sort-order limit, so AddResults never trims
            // their lists.
            const int additionalObjectsMaxOffset = int.MaxValue;
            List<Task<List<FilingObjectDto>>> searchTaskList = new List<Task<List<FilingObjectDto>>>();
            Task<List<FilingObjectDto>> primaryTask;
            // Stays null when no secondary type is configured, so the reference comparison in the
            // loop cannot match it.
            Task<List<FilingObjectDto>> secondaryTask = null;
            // One token is shared by every per-type search. Cancelling it makes each search throw
            // at its next ThrowIfCancellationRequested check.
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // Every search receives the primary type ID as its last argument.
                // PopulateObjectTypeRelationships uses it to attach primary-type relationships to
                // results of other types.
                primaryTask = PopulateObjectTypeRelationships(vault, searchText, topCount, vaultSettings.AddIn.PrimaryFilingObjectType.Value, cancellationTokenSource.Token, vaultSettings.AddIn.PrimaryFilingObjectType.Value);
                searchTaskList.Add(primaryTask);

                if (vaultSettings.AddIn.SecondaryFilingObjectType.HasValue)
                {
                    secondaryTask = PopulateObjectTypeRelationships(vault, searchText, topCount, vaultSettings.AddIn.SecondaryFilingObjectType.Value, cancellationTokenSource.Token, vaultSettings.AddIn.PrimaryFilingObjectType.Value);
                    searchTaskList.Add(secondaryTask);
                }

                // Select is lazy, but AddRange below enumerates it, so all additional searches
                // start there and run alongside the primary and secondary searches.
                var additionalFilingTasks = vaultSettings.AddIn.AdditionalFilingObjectTypes.Select(a => PopulateObjectTypeRelationships(vault, searchText, topCount, a, cancellationTokenSource.Token, vaultSettings.AddIn.PrimaryFilingObjectType.Value));

                searchTaskList.AddRange(additionalFilingTasks);

                // Sort orders are banded by source. With topCount 10, primary results get 0 to 9
                // and secondary results get 10 to 19. Additional results start at 20 and keep
                // counting upward across all additional lists in completion order.
                int additionalObjectsOrder = topCount * 2;
                List<FilingObjectDto> results = new List<FilingObjectDto>();

                // A flag is set only when its search returned results. If the primary search
                // returns nothing, primaryComplete stays false, none of the stop conditions can
                // fire, and the loop waits for every search.
                bool primaryComplete = false;
                bool secondaryComplete = false;
                bool isTaskRemovedFromList = false;
                // Tasks are handled in completion order, not priority order; the banded sort
                // orders restore priority when the results are sorted after the loop.
                while (searchTaskList.Count > 0)
                {
                    try
                    {
                        Task<List<FilingObjectDto>> completedTask = await Task.WhenAny(searchTaskList);

                        // Removing the completed task is what moves the loop forward. If Remove
                        // fails, the check further down ends the loop.
                        isTaskRemovedFromList = searchTaskList.Remove(completedTask);

                        // Awaiting the completed task rethrows its exception, including
                        // cancellation. The catch block turns that into cancel-and-stop and keeps
                        // the results collected so far.
                        List<FilingObjectDto> filingDtoList = await completedTask;

                        if (filingDtoList != null && filingDtoList.Any())
                        {
                            if (completedTask == primaryTask)
                            {
                                primaryComplete = true;
                                // Primary entries fill sort positions 0 to topCount-1; any beyond
                                // topCount are not added.
                                AddResults(filingDtoList, results, 0, topCount);

                                // Primary results alone can fill the page, so the slower searches
                                // are cancelled as soon as they reach topCount.
                                if (filingDtoList.Count >= topCount)
                                {
                                    // The remaining searches are not awaited after the break; the
                                    // cancelled token makes them stop at their next check.
                                    cancellationTokenSource.Cancel();
                                    break;
                                }
                            }
                            else if (completedTask == secondaryTask)
                            {
                                secondaryComplete = true;
                                // Secondary entries are limited to the band topCount to
                                // 2*topCount-1, so at most topCount of them are kept.
                                AddResults(filingDtoList, results, topCount, topCount * 2);

                                // Example with topCount 10: primary gave 6 results (orders 0 to 5)
                                // and secondary gives 8 (orders 10 to 17). That makes 14 results,
                                // so the search stops, and the final sort keeps all 6 primary and
                                // the first 4 secondary.
                                if (primaryComplete && results.Count >= topCount)
                                {
                                    cancellationTokenSource.Cancel();
                                    break;
                                }
                            }
                            else
                            {
                                // Every item of an additional list is added, because the cap is
                                // int.MaxValue.
                                AddResults(filingDtoList, results, additionalObjectsOrder, additionalObjectsMaxOffset);
                                // The counter advances by the list size so the next additional
                                // list sorts after this one.
                                additionalObjectsOrder += filingDtoList.Count;

                                // Additional results stop the search only after primary and
                                // secondary have both returned data. With no secondary type
                                // configured, secondaryComplete stays false, so this branch never
                                // ends the loop early.
                                if (primaryComplete && secondaryComplete && results.Count >= topCount)
                                {
                                    cancellationTokenSource.Cancel();
                                    break;
                                }
                            }
                        }

                        // This guard runs whether or not the completed task returned data.
                        if (!isTaskRemovedFromList)
                        {
                            logger.Warn("The completed task was not successfully removed from the task list. To prevent infinite loop all remaning tasks are cancelled.");
                            cancellationTokenSource.Cancel();
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in any one search ends the whole search, but the results added
                        // before it are still sorted and returned.
                        logger.Error(e, "An error occurred during filing object search.");
                        cancellationTokenSource.Cancel();
                        break;
                    }
                }

                sw.Stop();

                // Results are ordered by band and position, then cut to topCount. Secondary and
                // additional entries therefore appear only in space left over by fewer primary
                // entries.
                List<FilingObjectDto> sortedLimitedResults = results.OrderBy(x => x.SortOrder).Take(topCount).ToList();

                logger.Trace("Searching for filing objects with vault = {vaultId} and topCount = {topCount} completed in {duration} ms.",
                    vaultId,
                    topCount,
                    sw.Elapsed.TotalMilliseconds);

                return sortedLimitedResults;
            }
        }

        /// <summary>
        /// Determines, whether the specified value is in the specified value list and the list item property.
        /// </summary>
        /// <param name="vault">
        /// The vault, in which value list operations should be performed.
        /// </param>
        /// <param name="lookupItem">
        /// The item, if this object should be searched from value list.
        /// </param>
        /// <param name="valueListId">
        /// The value list identifier, in which the item is searched.
        /// </param>
        /// <param name="propertyDefId">
        /// The metadata card property identifier, which the value list value relates.
        /// </param>
        public async Task<bool> IsValueInValueList(IVault vault, int lookupItem, int valueListId, int propertyDefId)
        {
            // Builds a single condition: the value list item's ID equals lookupItem.
            SearchConditions searchConds = new SearchConditions();
            SearchCondition sc = new SearchCondition();
            sc.Expression.SetValueListItemExpression(MFValueListItemPropertyDef.MFValueListItemPropertyDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, lookupItem);
            // Index -1 appends the condition to the collection.
            searchConds.Add(-1, sc);
            // The blocking vault call runs on the thread pool. propertyDefId and a cap of 5000
            // results are passed through to SearchForValueListItemsEx2.
            var searchResults =
                await Task.Run(
                    () => vault.ValueListItemOperations
                        .SearchForValueListItemsEx2(valueListId,
                                                    searchConds,
                                                    false,
                                                    MFExternalDBRefreshType.MFExternalDBRefreshTypeNone,
                                                    true,
                                                    propertyDefId, 5000));
            // Any hit counts as the item being present; the items themselves are not inspected.
            return searchResults.Count > 0;
        }

        /// <summary>
        /// Searches one object type for objects whose name matches searchText and turns each hit
        /// into one or more FilingObjectDto entries. A found owner lookup is either attached as the
        /// additional filing object or appended to the name. For other non-primary types, the
        /// class's properties that refer to the primary type yield one entry per related primary
        /// object. The token is checked after each vault call, so cancellation reaches the caller
        /// as OperationCanceledException.
        /// </summary>
        private async Task<List<FilingObjectDto>> PopulateObjectTypeRelationships(IVault vault, string searchText, int topCount, int objectTypeId, CancellationToken cancellationToken, int primaryFilingObjectTypeId = -1)
        {
            List<FilingObjectDto> searchResults = new List<FilingObjectDto>();
            // A type missing from the vault yields an empty list rather than an error.
            var filingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, objectTypeId);
            cancellationToken.ThrowIfCancellationRequested();
            PropertyValue propertyValue = null;

            if (filingObjectType != null)
            {
                // The owner type is fetched from OwnerType whatever HasOwnerType says. isSubType
                // only decides how a found owner lookup is shown and whether the relationship
                // search below applies.
                ObjType ownerObjectType = await VaultHelpers.GetObjectTypeAsync(vault, filingObjectType.OwnerType);
                cancellationToken.ThrowIfCancellationRequested();
                bool isSubType = filingObjectType.HasOwnerType;

                // Each per-type search is capped at topCount results.
                var searchConditions = AddInSettings.GetSearchByTextAndObjectTypeConditions(objectTypeId, searchText);
                List<ObjectVersionAndProperties> searchResult = await mFilesClientService.SearchObjectsAndPropertiesByConditionsAsync(vault, searchConditions, topCount);
                cancellationToken.ThrowIfCancellationRequested();

                foreach (ObjectVersionAndProperties filingObject in searchResult)
                {
                    // The owner type's OwnerPropertyDef is tried first and its DefaultPropertyDef
                    // second, so either property on the result can supply the owner lookup.
                    propertyValue = filingObject.Properties.SearchForPropertyLocal(ownerObjectType.OwnerPropertyDef);

                    if (propertyValue == null)
                    {
                        propertyValue = filingObject.Properties.SearchForPropertyLocal(ownerObjectType.DefaultPropertyDef);
                    }

                    // Only lookup or multi-select lookup values lead to an owner entry. A value of
                    // any other data type falls through to the non-subtype handling below.
                    if (propertyValue != null && propertyValue.Value != null)
                    {
                        if (propertyValue.Value.DataType == MFDataType.MFDatatypeLookup
                            || propertyValue.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
                        {
                            // For a multi-select value only the first referenced object is used.
                            Lookup lookup = GetFirstLookup(propertyValue);

                            if (lookup == null)
                            {
                                // A lookup value with no items skips this result entirely, for
                                // subtypes and non-subtypes alike.
                                continue;
                            }

                            // Subtype results carry their owner as a separate additional filing
                            // object when a primary type is known.
                            if (isSubType && primaryFilingObjectTypeId > -1)
                            {
                                searchResults.Add(new FilingObjectDto()
                                {
                                    Id = filingObject.ObjVer.ID,
                                    Name = filingObject.VersionData.Title,
                                    ObjectTypeId = filingObjectType.ID,
                                    ObjectTypeName = filingObjectType.NameSingular,
                                    AdditionalFilingObjectId = lookup.Item,
                                    AdditionalFilingObjectTypeId = ownerObjectType.ID,
                                    AdditionalFilingObjectName = lookup.DisplayValue
                                });
                            }
                            else
                            {
                                // Otherwise the owner's display value is appended to the title;
                                // for example, title Design with owner Alpha gives the name Design
                                // (Alpha).
                                searchResults.Add(new FilingObjectDto()
                                {
                                    Id = filingObject.ObjVer.ID,
                                    ObjectTypeId = filingObjectType.ID,
                                    ObjectTypeName = filingObjectType.NameSingular,
                                    Name = $"{filingObject.VersionData.Title} ({lookup.DisplayValue})"
                                });
                            }

                            // This path adds one entry per result; the relationship search below
                            // is not reached.
                            continue;
                        }
                    }

                    // Subtype results without a usable owner lookup are not added at all.
                    if (!isSubType)
                    {
                        // Results of the primary type itself are listed by title, without
                        // relationships.
                        if (objectTypeId == primaryFilingObjectTypeId)
                        {
                            searchResults.Add(new FilingObjectDto()
                            {
                                Id = filingObject.ObjVer.ID,
                                ObjectTypeId = filingObjectType.ID,
                                ObjectTypeName = filingObjectType.NameSingular,
                                Name = filingObject.VersionData.Title
                            });
                        }
                        else
                        {
                            // For a non-primary type that is not a subtype, relationships are
                            // resolved only when a primary type ID was given. With -1 such results
                            // are dropped.
                            if (primaryFilingObjectTypeId > -1)
                            {
                                // The object's class is read from the built-in class property and
                                // used to find the class's properties that refer to the primary
                                // type, grouped by data type.
                                var classPropertyValue = filingObject.Properties.SearchForPropertyLocal((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);

                                Lookup objectClassLookup = classPropertyValue.TypedValue.GetValueAsLookup();
                                int objectClassId = objectClassLookup.Item;

                                Dictionary<MFDataType, List<int>> propertyIdsByDataTypeDict = await VaultHelpers.GetObjectTypePropertyDefinitionIdByClassAsync(vault, objectClassId, primaryFilingObjectTypeId);
                                // A class with no such property gives the plain entry in the else
                                // branch below.
                                if (propertyIdsByDataTypeDict.Count > 0)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    bool addedRelationships = false;

                                    foreach (var propertyIdsKeyPair in propertyIdsByDataTypeDict)
                                    {
                                        MFDataType dataType = propertyIdsKeyPair.Key;

                                        // Each relationship property is read from the result. A
                                        // single lookup adds one entry, and a multi-select lookup
                                        // adds one entry per referenced object.
                                        foreach (int propertyDefId in propertyIdsKeyPair.Value)
                                        {
                                            var pVal = filingObject.Properties.SearchForPropertyLocal(propertyDefId);
                                            if (dataType == MFDataType.MFDatatypeLookup)
                                            {
                                                if (pVal.TryGetValueAsLookup(out var singleLookup))
                                                {
                                                    searchResults.Add(new FilingObjectDto()
                                                    {
                                                        Id = filingObject.ObjVer.ID,
                                                        ObjectTypeId = filingObjectType.ID,
                                                        ObjectTypeName = filingObjectType.NameSingular,
                                                        Name = filingObject.VersionData.Title,
                                                        AdditionalFilingObjectId = singleLookup.Item,
                                                        AdditionalFilingObjectTypeId = primaryFilingObjectTypeId,
                                                        AdditionalFilingObjectName = singleLookup.DisplayValue
                                                    });
                                                    addedRelationships = true;
                                                }
                                            }
                                            else
                                            {
                                                if (dataType == MFDataType.MFDatatypeMultiSelectLookup && pVal.TryGetValueAsLookups(out var multiLookup))
                                                {
                                                    foreach (Lookup lookupEntry in multiLookup)
                                                    {
                                                        // Example: an object related to two primary objects
                                                        // through one multi-select property appears twice,
                                                        // with the same Id and different
                                                        // AdditionalFilingObjectId values.
                                                        searchResults.Add(new FilingObjectDto()
                                                        {
                                                            Id = filingObject.ObjVer.ID,
                                                            ObjectTypeId = filingObjectType.ID,
                                                            ObjectTypeName = filingObjectType.NameSingular,
                                                            Name = filingObject.VersionData.Title,
                                                            AdditionalFilingObjectId = lookupEntry.Item,
                                                            AdditionalFilingObjectTypeId = primaryFilingObjectTypeId,
                                                            AdditionalFilingObjectName = lookupEntry.DisplayValue
                                                        });

                                                        addedRelationships = true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // When no relationship property held a value, the object is
                                    // still listed once without an additional filing object.
                                    if (!addedRelationships)
                                    {
                                        searchResults.Add(new FilingObjectDto()
                                        {
                                            Id = filingObject.ObjVer.ID,
                                            ObjectTypeId = filingObjectType.ID,
                                            ObjectTypeName = filingObjectType.NameSingular,
                                            Name = filingObject.VersionData.Title
                                        });
                                    }
                                }
                                else
                                {
                                    searchResults.Add(new FilingObjectDto()
                                    {
                                        Id = filingObject.ObjVer.ID,
                                        ObjectTypeId = filingObjectType.ID,
                                        ObjectTypeName = filingObjectType.NameSingular,
                                        Name = filingObject.VersionData.Title
                                    });
                                }
                            }
                        }
                    }
                }
            }

            return searchResults;
        }

        /// <summary>
        /// Performs asynchronous filing objects search by the conversation ID property.
        /// </summary>
        /// <param name="vaultId">The identifier of a vault, which the search should be
        /// performed in.</param>
        /// <param name="conversationId">The conversation identifier.</param>
        /// <param name="defaultEmailClass">Determines the default classification of the new documents.</param>
        /// <param name="sinceModifiedDateUtc">The modification date, by which should be used to filing objects search filtering.</param>
        /// <returns>Filing object, which was found from the system.</returns>
        public async Task<FilingObjectDto> SearchFilingObjectByConversationId(string vaultId, string conversationId, int? defaultEmailClass, DateTime? sinceModifiedDateUtc)
        {
            // Both IDs are required; a blank value raises ArgumentNullException before any vault
            // call is made.
            if (string.IsNullOrWhiteSpace(vaultId))
            {
                throw new ArgumentNullException(nameof(vaultId));
            }

            if (string.IsNullOrWhiteSpace(conversationId))
            {
                throw new ArgumentNullException(nameof(conversationId));
            }

            // The base conditions match non-deleted email messages whose conversation ID starts
            // with the given value.
            SearchConditions conditions = CreateSearchConditionsByConversationId(conversationId);

            if (sinceModifiedDateUtc != null)
            {
                // The optional date narrows the base set to emails modified at or after it, and
                // every derived condition set inherits this limit.
                AddConditionForLastModifiedStamp(conditions, sinceModifiedDateUtc.Value);
            }

            var vault = await mFilesClientService.GetVaultAsync(vaultId);
            EmailIntegrationSettings settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();

            // Yields one condition set for each way a filing object can be linked to the email.
            // The list is empty when the owned primary and secondary pair does not apply and
            // defaultEmailClass is null; the method then returns null.
            var searchConditionsList = await ExtendSearchConditionsAsync(vault, conditions, settings, defaultEmailClass);

            List<Task<ObjectVersions>> objectVersionTasks = new List<Task<ObjectVersions>>();

            foreach (var searchConditions in searchConditionsList)
            {
                // All searches start at once, each capped at one result, since a single matching
                // email is enough.
                objectVersionTasks.Add(mFilesClientService.SearchObjectsByConditionsAsync(vault, searchConditions, 1));
            }

            // The count is captured before the loop because each pass removes a task from the
            // list.
            var searchTaskCount = objectVersionTasks.Count;
            for (int i = 0; i < searchTaskCount; i++)
            {
                // The first search to finish with a hit decides the answer, so the chosen set
                // depends on timing, not on the order of the sets. The remaining searches are not
                // awaited.
                Task<ObjectVersions> completedSearchTask = await Task.WhenAny(objectVersionTasks);
                objectVersionTasks.Remove(completedSearchTask);
                // A faulted search rethrows here and ends the whole method with that exception.
                ObjectVersions searchResults = await completedSearchTask;

                if (searchResults != null && searchResults.Count > 0)
                {
                    return await SearchFilingObjectAsync(vault, searchResults, settings);
                }
            }

            // Returned when no condition set matched any email.
            return null;
        }

        /// <summary>
        /// Looks for a filed email message matching every non-blank keyword and returns its filing
        /// object, or null.
        /// </summary>
        public async Task<FilingObjectDto> SearchFilingObjectPropertiesByKeywords(string vaultId, List<PropertySearchModel> propertySearchModels, DateTime? sinceModifiedDateUtc)
        {
            return await SearchObjectPropertyByKeywords(vaultId, FilingSearchType.FiledEmails, propertySearchModels, sinceModifiedDateUtc);
        }

        /// <summary>
        /// The same keyword search, but restricted to objects of the add-in's default class instead
        /// of email messages.
        /// </summary>
        public async Task<FilingObjectDto> SearchFilingObjectAttachmentPropertiesByKeywords(string vaultId, List<PropertySearchModel> propertySearchModels, DateTime? sinceModifiedDateUtc)
        {
            return await SearchObjectPropertyByKeywords(vaultId, FilingSearchType.FiledAttachments, propertySearchModels, sinceModifiedDateUtc);
        }

        /// <summary>
        /// Shared by both keyword searches. Any exception is logged with the keywords and turned
        /// into a null result, the same value returned when nothing matches.
        /// </summary>
        private async Task<FilingObjectDto> SearchObjectPropertyByKeywords(string vaultId, FilingSearchType searchType, List<PropertySearchModel> propertySearchModels, DateTime? sinceModifiedDateUtc)
        {
            if (string.IsNullOrWhiteSpace(vaultId))
            {
                return null;
            }

            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                SearchConditions conditions = new SearchConditions();
                // Every condition in the collection must hold together, so each keyword narrows
                // the match further.
                conditions.Add(-1, VaultHelpers.CreateSearchCondition(
                    MFConditionType.MFConditionTypeEqual,
                    MFStatusType.MFStatusTypeDeleted,
                    MFDataType.MFDatatypeBoolean,
                    false));
                if (sinceModifiedDateUtc.HasValue)
                {
                    AddConditionForLastModifiedStamp(conditions, sinceModifiedDateUtc.Value);
                }

                foreach (var propertySearchModel in propertySearchModels)
                {
                    // A blank keyword only logs a trace and adds no condition. When every keyword
                    // is blank, the search relies on the deleted, date and type conditions alone.
                    if (!string.IsNullOrWhiteSpace(propertySearchModel.SearchText))
                    {
                        // Wildcard and plain models use different VaultHelpers builders, but both
                        // target the model's property ID and data type.
                        if (propertySearchModel.IsWildcardSearch)
                        {
                            conditions.Add(-1, VaultHelpers.CreatePropertyWildcardTextSearchCondition(propertySearchModel.SearchText, propertySearchModel.Property.Id, propertySearchModel.Property.DataType));
                        }
                        else
                        {
                            conditions.Add(-1, VaultHelpers.CreatePropertyTextSearchCondition(propertySearchModel.SearchText, propertySearchModel.Property.Id, propertySearchModel.Property.DataType));
                        }
                    }
                    else
                    {
                        logger.Trace("Invalid search model: {propertyId}:{searchText}", propertySearchModel.Property.Id, propertySearchModel.SearchText);
                    }
                }

                var vault = await mFilesClientService.GetVaultAsync(vaultId);
                EmailIntegrationSettings settings = new EmailIntegrationSettings(vault);
                await settings.InitAsync();
                // The type filter is added after the settings are loaded because the attachment
                // case needs DefaultClass.
                switch (searchType)
                {
                    case FilingSearchType.FiledEmails:
                        conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                            MFStatusType.MFStatusTypeObjectTypeID,
                            MFDataType.MFDatatypeLookup,
                            MFBuiltInObjectType.MFBuiltInObjectTypeEmailMessage));
                        break;
                    case FilingSearchType.FiledAttachments:
                        // GetValueOrDefault yields 0 when no default class is configured, and that
                        // value is then used in the class condition.
                        conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                            (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass,
                            MFDataType.MFDatatypeLookup,
                            settings.AddIn.DefaultClass.GetValueOrDefault()));
                        break;
                }
                // One result is enough, since only the first matching object's filing targets are
                // resolved.
                ObjectVersions searchResults = await mFilesClientService.SearchObjectsByConditionsAsync(vault, conditions, 1);
                logger.Trace("Search took {elapsed}ms.", stopwatch.ElapsedMilliseconds);

                if (searchResults != null && searchResults.Count > 0)
                {
                    return await SearchFilingObjectAsync(vault, searchResults, settings);
                }

                return null;
            }
            catch (Exception e)
            {
                // The search texts are joined with semicolons so the log message shows every
                // keyword tried.
                logger.Error(e, "Failed to search with keywords [{keywords}] in the vault with ID = {vaultId}", string.Join(";", propertySearchModels.Select(x => x.SearchText).ToArray()), vaultId);
                return null;
            }
        }

        /// <summary>
        /// Returns the first lookup from a lookup or multi-select lookup value, or null when the
        /// value or its list is empty. M-Files API collections are indexed from 1, so index 1 is
        /// the first item.
        /// </summary>
        private Lookup GetFirstLookup(PropertyValue propertyValue)
        {
            Lookup lookup = null;
            if (propertyValue != null && propertyValue.Value != null)
            {
                Lookups lookups = propertyValue.Value.GetValueAsLookups();

                if (lookups != null && lookups.Count > 0)
                {
                    lookup = lookups[1];
                }
            }

            return lookup;
        }

        /// <summary>
        /// Turns email search hits into EmailDataDto entries, with the search capped at 500 hits.
        /// Objects without a message ID property are skipped, so the list can be shorter than the
        /// hit count.
        /// </summary>
        private async Task<List<EmailDataDto>> SearchByConditionsAsync(IVault vault, SearchConditions conditions)
        {
            List<ObjectVersionAndProperties> objectVersions = await mFilesClientService.SearchObjectsAndPropertiesByConditionsAsync(vault, conditions, 500);

            // Capacity is the hit count, which is the upper bound on entries.
            List<EmailDataDto> result = new List<EmailDataDto>(objectVersions.Count);
            foreach (var item in objectVersions)
            {
                PropertyValue messageIdProperty = item.Properties.SearchForPropertyLocal((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefEmailMessageID);
                if (messageIdProperty != null)
                {
                    result.Add(new EmailDataDto()
                    {
                        IsDeleted = item.VersionData.Deleted,
                        MessageId = messageIdProperty.GetValueAsLocalizedText(),
                        VaultName = vault.Name
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Creates search conditions based on specified search text and object type IDs.
        /// </summary>
        /// <param name="searchText">The text, by which the search should be filtered.</param>
        /// <param name="objectTypeIds">The object types, to which the search should be limited.</param>
        /// <returns>Search conditions.</returns>
        private static SearchConditions CreateSearchConditions(string searchText,
                                                               int[] objectTypeIds)
        {
            SearchConditions conditions = new SearchConditionsClass();
            // The object type condition takes the whole array as a multi-select lookup, so an
            // object of any listed type matches.
            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                                                                  MFStatusType.MFStatusTypeObjectTypeID,
                                                                  MFDataType.MFDatatypeMultiSelectLookup,
                                                                  objectTypeIds));

            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                                                                  MFStatusType.MFStatusTypeDeleted,
                                                                  MFDataType.MFDatatypeBoolean,
                                                                  false));

            // The name-or-title property with Contains matches the search text against the object name.
            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeContains,
                                                                  (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle,
                                                                  MFDataType.MFDatatypeText,
                                                                  searchText));

            return conditions;
        }

        /// <summary>
        /// Builds email-message conditions for SearchLastChangedObjectsAsync. searchDeleted picks
        /// both the deleted flag to match and which timestamp is compared with
        /// sinceModifiedDateUtc. Both comparisons are inclusive, so an object stamped exactly at
        /// the cutoff is returned.
        /// </summary>
        private static SearchConditions CreateSearchConditions(bool searchDeleted, DateTime sinceModifiedDateUtc)
        {
            SearchConditions conditions = new SearchConditions();
            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeObjectTypeID, MFDataType.MFDatatypeLookup, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailMessage));
            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, searchDeleted));

            if (searchDeleted)
            {
                conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeGreaterThanOrEqual, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDeletionDate, MFDataType.MFDatatypeTimestamp, sinceModifiedDateUtc));
            }
            else
            {
                conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeGreaterThanOrEqual, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, sinceModifiedDateUtc));
            }

            return conditions;
        }

        /// <summary>
        /// Adds an inclusive lower bound on the last-modified timestamp to an existing condition
        /// set.
        /// </summary>
        private static void AddConditionForLastModifiedStamp(SearchConditions conditions, DateTime sinceModifiedDateUtc)
        {
            conditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeGreaterThanOrEqual, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, sinceModifiedDateUtc));
        }

        /// <summary>
        /// Builds the base conversation conditions. IDs longer than
        /// EmailProcessingService.MaxTextTypeLength are cut to that length and matched with
        /// StartsWith, so any stored ID beginning with those characters qualifies.
        /// </summary>
        private static SearchConditions CreateSearchConditionsByConversationId(string conversationId)
        {
            string conversationIDValue = conversationId.Length > EmailProcessingService.MaxTextTypeLength ? conversationId.Substring(0, EmailProcessingService.MaxTextTypeLength) : conversationId;

            SearchConditions conditions = new SearchConditions();

            conditions.Add(0, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeStartsWith,
                                                                 (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID,
                                                                 MFDataType.MFDatatypeText,
                                                                 conversationIDValue));

            conditions.Add(1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                                                                 MFStatusType.MFStatusTypeDeleted,
                                                                 MFDataType.MFDatatypeBoolean,
                                                                 false));

            conditions.Add(2, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual,
                                                                 MFStatusType.MFStatusTypeObjectTypeID,
                                                                 MFDataType.MFDatatypeLookup,
                                                                 MFBuiltInObjectType.MFBuiltInObjectTypeEmailMessage));

            return conditions;
        }

        /// <summary>
        /// Returns the first lookup of a multi-select lookup property as an ID and display-value
        /// pair, or null when there is none.
        /// </summary>
        private static KeyValueDto GetPropertyValue(PropertyValues properties, int propertyDef)
        {
            return GetPropertyValues(properties, propertyDef).FirstOrDefault();
        }

        /// <summary>
        /// Only multi-select lookup values produce entries. A missing or empty property, or one of
        /// any other data type including a single lookup, gives an empty list.
        /// </summary>
        private static List<KeyValueDto> GetPropertyValues(PropertyValues properties, int propertyDef)
        {
            var values = new List<KeyValueDto>();
            var propertyValue = properties.SearchForPropertyLocal(propertyDef);

            if (propertyValue != null && propertyValue.Value != null && propertyValue.Value.DataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                var lookups = propertyValue.Value.GetValueAsLookups();

                if (lookups != null)
                {
                    foreach (Lookup item in lookups)
                    {
                        values.Add(new KeyValueDto(item.Item, item.DisplayValue));
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Gets the object type IDs, which can have files.
        /// </summary>
        /// <param name="vault">
        /// The reference to the MFiles vault object.
        /// </param>
        private async Task<int[]> GetObjectTypeIdsWhichCanHaveFilesAsync(IVault vault)
        {
            // The key is built from the vault GUID, so each vault has its own entry in the
            // process-wide cache.
            string cacheKey = GetObjectTypeIdsWhichCanHaveFilesCacheKey(vault.GetGUID());
            // A missing or expired entry reads as null, which triggers a fresh fetch.
            int[] result = cache.Get(cacheKey) as int[];

            if (result == null)
            {
                result = await mFilesClientService.GetObjectTypeIdsWhichCanHaveFilesAsync(vault);
                // Null or empty results are not cached, so the next call asks the vault again.
                if (result != null && result.Length > 0)
                {
                    // Expiry is absolute, objectTypeIdsCacheTimeHours from now. Object type
                    // changes in the vault are seen only after the entry expires.
                    cache.Set(cacheKey, result, DateTimeOffset.UtcNow.AddHours(objectTypeIdsCacheTimeHours));
                }
            }

            return result;
        }

        /// <summary>
        /// Generates cache key for <see cref="ObjType"/> collections.
        /// </summary>
        /// <param name="vaultId">
        /// The identifier of the vault.
        /// </param>
        /// <returns>
        /// The cache key as string.
        /// </returns>
        private static string GetObjectTypeIdsWhichCanHaveFilesCacheKey(string vaultId)
        {
            return $"ObjectTypeIds_{vaultId}";
        }

        /// <summary>
        /// Performs async filing object context search by object ID and version.
        /// </summary>
        /// <param name="vault">
        /// The reference to the vault object.
        /// </param>
        /// <param name="searchResults">
        /// The search result from MFiles system.
        /// </param>
        /// <param name="settings">Email service settings.</param>
        /// <returns>
        /// Filing object, found from the search.
        /// </returns>
        private static async Task<FilingObjectDto> SearchFilingObjectAsync(IVault vault, ObjectVersions searchResults, EmailIntegrationSettings settings)
        {
            // The found versions become ObjVers so their properties can be fetched in a single
            // vault call.
            ObjVers objVers = searchResults.GetAsObjVers();

            // The blocking vault call runs on the thread pool.
            PropertyValuesOfMultipleObjects propsOfMultiObjs = await Task.Run(() => vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(objVers));

            // The combined answer is tried first. When the secondary type is owned by the primary
            // type and one email has values in both types' default properties, the secondary
            // object is returned with the primary as its additional filing object.
            if (settings.AddIn.PrimaryFilingObjectType != null && settings.AddIn.SecondaryFilingObjectType != null)
            {
                ObjType primaryFilingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, settings.AddIn.PrimaryFilingObjectType.Value);
                ObjType secondaryFilingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, settings.AddIn.SecondaryFilingObjectType.Value);

                if (primaryFilingObjectType != null && secondaryFilingObjectType != null
                    && secondaryFilingObjectType.HasOwnerType && secondaryFilingObjectType.OwnerType == primaryFilingObjectType.ID)
                {
                    if (propsOfMultiObjs.Count > 0)
                    {
                        foreach (PropertyValues properties in propsOfMultiObjs)
                        {
                            // GetPropertyValue reads only multi-select lookup values, so these
                            // default properties count only when they hold that data type.
                            var primaryFilingObjectValue = GetPropertyValue(properties, primaryFilingObjectType.DefaultPropertyDef);
                            var secondaryFilingObjectValue = GetPropertyValue(properties, secondaryFilingObjectType.DefaultPropertyDef);

                            if (primaryFilingObjectValue != null && secondaryFilingObjectValue != null)
                            {
                                return new FilingObjectDto()
                                {
                                    Id = secondaryFilingObjectValue.Id,
                                    Name = secondaryFilingObjectValue.Value,
                                    ObjectTypeId = secondaryFilingObjectType.ID,
                                    ObjectTypeName = secondaryFilingObjectType.NameSingular,
                                    AdditionalFilingObjectId = primaryFilingObjectValue.Id,
                                    AdditionalFilingObjectTypeId = primaryFilingObjectType.ID,
                                    AdditionalFilingObjectName = primaryFilingObjectValue.Value
                                };
                            }
                        }
                    }
                }
            }

            // Otherwise the first type with a value in its default property wins: primary, then
            // secondary, then the additional types in configuration order.
            if (settings.AddIn.PrimaryFilingObjectType != null)
            {
                var primaryFilingObject = await SearchFilingObjectByObjectTypeAsync(vault, propsOfMultiObjs, settings.AddIn.PrimaryFilingObjectType.Value);

                if (primaryFilingObject != null)
                {
                    return primaryFilingObject;
                }
            }

            if (settings.AddIn.SecondaryFilingObjectType != null)
            {
                var secondaryFilingObject = await SearchFilingObjectByObjectTypeAsync(vault, propsOfMultiObjs, settings.AddIn.SecondaryFilingObjectType.Value);

                if (secondaryFilingObject != null)
                {
                    return secondaryFilingObject;
                }
            }

            foreach (int objectType in settings.AddIn.AdditionalFilingObjectTypes)
            {
                var filingObject = await SearchFilingObjectByObjectTypeAsync(vault, propsOfMultiObjs, objectType);
                if (filingObject != null)
                {
                    return filingObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches specified object type id values first value list item in the specified properties.
        /// </summary>
        /// <param name="vault">The vault, in which object type information is queried.</param>
        /// <param name="propsOfMultiObjs">The conversation related property value collection, which may contain value list references.</param>
        /// <param name="objectType">The identifier of the object type, which is searched from the specified properties.</param>
        /// <returns>Filing object information, which represents object type.</returns>
        private static async Task<FilingObjectDto> SearchFilingObjectByObjectTypeAsync(IVault vault,
            PropertyValuesOfMultipleObjects propsOfMultiObjs, int? objectType)
        {
            // A null type or an empty property collection returns null without a vault call.
            if (objectType != null && propsOfMultiObjs.Count > 0)
            {
                ObjType filingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, objectType.Value);

                if (filingObjectType != null)
                {
                    foreach (PropertyValues properties in propsOfMultiObjs)
                    {
                        // Only the first lookup of the type's default property is used, and the
                        // first object in the collection that has one wins.
                        var filingObjectValue = GetPropertyValue(properties, filingObjectType.DefaultPropertyDef);

                        if (filingObjectValue != null)
                        {
                            return new FilingObjectDto()
                            {
                                Id = filingObjectValue.Id,
                                Name = filingObjectValue.Value,
                                ObjectTypeId = filingObjectType.ID,
                                ObjectTypeName = filingObjectType.NameSingular
                            };
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Produces the condition sets tried by SearchFilingObjectByConversationId, in priority
        /// order: the owned primary and secondary pair first, then primary, secondary and each
        /// additional type. Each set is the base conditions plus not-empty requirements. The
        /// per-type sets need classId, because the linking properties come from that class.
        /// </summary>
        private static async Task<List<SearchConditions>> ExtendSearchConditionsAsync(IVault vault, SearchConditions searchConditions, EmailIntegrationSettings settings, int? classId)
        {
            List<SearchConditions> result = new List<SearchConditions>();

            if (settings.AddIn.PrimaryFilingObjectType != null && settings.AddIn.SecondaryFilingObjectType != null)
            {
                ObjType primaryFilingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, settings.AddIn.PrimaryFilingObjectType.Value);
                ObjType secondaryFilingObjectType = await VaultHelpers.GetObjectTypeAsync(vault, settings.AddIn.SecondaryFilingObjectType.Value);

                if (primaryFilingObjectType != null && secondaryFilingObjectType != null
                    && secondaryFilingObjectType.HasOwnerType && secondaryFilingObjectType.OwnerType == primaryFilingObjectType.ID)
                {
                    // For the owned pair the email must have both types' default properties set.
                    // The property definitions are read only to get their data types for the NULL
                    // comparison.
                    var conditions = CopySearchConditions(searchConditions);
                    var primaryFilingDefaultProperty = await Task.Run(() => vault.PropertyDefOperations.GetPropertyDef(primaryFilingObjectType.DefaultPropertyDef));
                    var secondaryFilingDefaultProperty = await Task.Run(() => vault.PropertyDefOperations.GetPropertyDef(secondaryFilingObjectType.DefaultPropertyDef));
                    conditions.Add(-1, CreateSearchConditionPropertyExistsAndNotEmpty(primaryFilingObjectType.DefaultPropertyDef, primaryFilingDefaultProperty.DataType));
                    conditions.Add(-1, CreateSearchConditionPropertyExistsAndNotEmpty(secondaryFilingObjectType.DefaultPropertyDef, secondaryFilingDefaultProperty.DataType));

                    result.Add(conditions);
                }
            }

            if (settings.AddIn.PrimaryFilingObjectType != null && classId != null)
            {
                result.Add(await AddFilingObjectSearchConditions(vault, searchConditions, classId.Value, settings.AddIn.PrimaryFilingObjectType.Value));
            }

            if (settings.AddIn.SecondaryFilingObjectType != null && classId != null)
            {
                result.Add(await AddFilingObjectSearchConditions(vault, searchConditions, classId.Value, settings.AddIn.SecondaryFilingObjectType.Value));
            }

            if (settings.AddIn.AdditionalFilingObjectTypes.Count > 0 && classId != null)
            {
                foreach (var filingObjectType in settings.AddIn.AdditionalFilingObjectTypes)
                {
                    result.Add(await AddFilingObjectSearchConditions(vault, searchConditions, classId.Value, filingObjectType));
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a not-empty condition for every property of the class that refers to the filing
        /// object type. Because all conditions must hold, an email qualifies only when every such
        /// property has a value. A class with no such property leaves just the base conditions.
        /// </summary>
        private static async Task<SearchConditions> AddFilingObjectSearchConditions(IVault vault, SearchConditions searchConditions, int classId, int filingObjectTypeId)
        {
            var conditions = CopySearchConditions(searchConditions);
            var propertyIdsByDataTypeDict = await VaultHelpers.GetObjectTypePropertyDefinitionIdByClassAsync(vault, classId, filingObjectTypeId);
            foreach (var propertyIdsKeyPair in propertyIdsByDataTypeDict)
            {
                MFDataType dataType = propertyIdsKeyPair.Key;

                foreach (int propertyDefId in propertyIdsKeyPair.Value)
                {
                    conditions.Add(-1, CreateSearchConditionPropertyExistsAndNotEmpty(propertyDefId, dataType));
                }
            }

            return conditions;
        }

        /// <summary>
        /// Starts a new collection so that additions to one derived set do not change the base set
        /// or other sets.
        /// </summary>
        private static SearchConditions CopySearchConditions(SearchConditions searchConditions)
        {
            SearchConditions conditions = new SearchConditions();

            // Copy conditions required for searching email.
            foreach (SearchCondition condition in searchConditions)
            {
                conditions.Add(-1, condition);
            }

            return conditions;
        }

        /// <summary>
        /// Builds a not-equal-to-NULL condition on a property, which matches objects where that
        /// property has a value. The NULL must carry the property's data type for the comparison.
        /// </summary>
        private static SearchCondition CreateSearchConditionPropertyExistsAndNotEmpty(int propertyDef, MFDataType dataType)
        {
            SearchCondition condition = new SearchConditionClass();
            condition.Expression.SetPropertyValueExpression(propertyDef, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            condition.ConditionType = MFConditionType.MFConditionTypeNotEqual;
            condition.TypedValue.SetValueToNULL(dataType);

            return condition;
        }

        /// <summary>
        /// Maps an object version and its type to a FilingObjectDto carrying the version's ID and
        /// title.
        /// </summary>
        private static FilingObjectDto Convert(ObjectVersion objectVersion, ObjType objectType)
        {
            return new FilingObjectDto()
            {
                Id = objectVersion.ObjVer.ID,
                ObjectTypeId = objectType.ID,
                ObjectTypeName = objectType.NameSingular,
                Name = objectVersion.Title
            };
        }

        private static void CancelAsyncOperation(CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Assigns sort orders starting at startOrder and appends each item to results, stopping
        /// once the order reaches maxOrder. Example: 15 items with start 10 and max 20 get orders
        /// 10 to 19, and the last 5 are dropped. SortOrder is written on the caller's own DTO
        /// objects.
        /// </summary>
        private void AddResults(List<FilingObjectDto> filingDtoList, List<FilingObjectDto> results, int startOrder, int maxOrder)
        {
            int order = startOrder;
            foreach (var filingDto in filingDtoList)
            {
                if (order >= maxOrder)
                {
                    break;
                }

                filingDto.SortOrder = order++;
                results.Add(filingDto);
            }
        }
    }
}
