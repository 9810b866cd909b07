/*
 * Keeps a list of recently used filing objects for each vault, stored as JSON in the application
 * settings and cached in memory. Reads go through GetRecentObjectListAsync, which returns the
 * cached array when one exists. Otherwise it loads the stored entries for the vault, opens the
 * vault and looks up each object's type and name at the same time, building complete entries. Only
 * IDs, vault and time are stored, so names come from the vault on every load that misses the
 * cache. UpdateRecentListAsync merges a new entry into the current list, trims it, replaces that
 * vault's stored entries, then writes the cache and saves the settings.
 */
using MFilesAPI;
using IxreDex.Dto;
using IxreDex.Helpers;
using NLog;
using Polly;
using Polly.CircuitBreaker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace IxreDex.Services
{
    public class RecentService : IRecentService
    {
        #region Constants

        /// <summary>
        /// Upper bound per vault, applied only by the merge in UpdateRecentListAsync; a list loaded
        /// from settings is not trimmed.
        /// </summary>
        const int TopRecentCount = 10;

        #endregion Constants

        #region Fields

        /// <summary>
        /// Static, so every instance shares it. It uses the default case-sensitive string comparer,
        /// while stored entries are matched to a vault ignoring case, so a differently cased vault
        /// ID misses the cache and loads again.
        /// </summary>
        static readonly Dictionary<string, RecentFilingObjectDto[]> cachedRecentList = new();
        static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// RecentFilingObjectListJson is read from and written to this settings object, and Save
        /// persists it.
        /// </summary>
        readonly Properties.Settings settings = Properties.Settings.Default;
        readonly MFilesClientService mFilesClientService = new();
        readonly object lockObj = new();

        #endregion Fields

        #region IRecentService implementation

        /// <summary>
        /// Returns the vault's entries newest first by TimeAddedUtc, or an empty list for a blank
        /// vault ID. Errors from loading, such as a vault that cannot be opened or a cancellation,
        /// reach the caller.
        /// </summary>
        public async Task<List<FilingObjectDto>> GetRecentListAsync(string vaultId, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(vaultId))
            {
                var finalResults = await GetRecentObjectListAsync(vaultId, cancellationToken);
                if (finalResults != null)
                {
#pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
                    return finalResults.OrderByDescending(a => a.TimeAddedUtc).Cast<FilingObjectDto>().ToList();
#pragma warning restore CS8619 // Nullability of reference types in value doesn't match target type.
                }
            }
            return new List<FilingObjectDto>();
        }

        /// <summary>
        /// Matches on object type and ID together, using the same possibly loading list as
        /// GetRecentListAsync. The additional object is not part of the match, so when several
        /// entries share type and ID the first one in the list wins. A blank vault ID or no match
        /// gives null.
        /// </summary>
        public async Task<FilingObjectDto> GetRecentByIdAsync(string vaultId, int objectTypeId, int id, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(vaultId))
            {
                var finalResults = await GetRecentObjectListAsync(vaultId, cancellationToken);
                return finalResults.FirstOrDefault(a => a.ObjectTypeId == objectTypeId && a.Id == id);
            }
            return null;
        }

#pragma warning disable VSTHRD100 // Avoid async void methods
        /// <summary>
        /// The method is async void, so callers cannot await it or see its exceptions; it runs
        /// fire-and-forget. It reads the current list, merges the new entry, updates the cache and
        /// then saves the settings. When the current list cannot be read, the failure is logged
        /// and the stored list is left as it is.
        /// </summary>
        public async void UpdateRecentListAsync(string vaultId, FilingObjectDto filingObject)
#pragma warning restore VSTHRD100 // Avoid async void methods
        {
            if (!string.IsNullOrWhiteSpace(vaultId))
            {
                // The vault ID comes from the parameter and the time is the current UTC time, so
                // in the merge below the new entry is the newest.
                var newRecentFilingObject = Convert(vaultId, filingObject);
                logger.Trace("Starting updating recent list for vault {vaultId}", vaultId);
                RecentFilingObjectDto[] vaultFilingObjects;
                try
                {
                    // There is no caller token here, so the load cannot be cancelled; it may still
                    // open the vault when nothing is cached.
                    vaultFilingObjects = await GetRecentObjectListAsync(vaultId, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Updating recent list for vault {vaultId} failed.", vaultId);
                    return;
                }

                RecentFilingObjectDto[] newVaultFilingObjects = null;
                if (vaultFilingObjects != null)
                {
                    // Two groupings: first one entry per object and additional object pair,
                    // keeping the newest, then at most TopRecentCount per vault, newest first.
                    // Example: stored A at t1 and B at t2, adding A now gives A(now) and B(t2);
                    // with ten distinct stored entries, adding an eleventh drops the oldest.
                    newVaultFilingObjects = vaultFilingObjects
                        .Append(newRecentFilingObject)
                        .GroupBy(a => new { a.VaultId, a.ObjectTypeId, a.Id, a.AdditionalFilingObjectId, a.AdditionalFilingObjectTypeId })
                        .SelectMany(a => a.OrderByDescending(x => x.TimeAddedUtc).Take(1))
                        .GroupBy(a => a.VaultId).SelectMany(a => a.OrderByDescending(x => x.TimeAddedUtc).Take(TopRecentCount))
                        .ToArray();
                }
                else
                {
                    newVaultFilingObjects = new RecentFilingObjectDto[] { newRecentFilingObject };
                }
                // Only IDs, vault and time are kept in the stored form, so names do not survive a
                // restart and are looked up again on the next uncached load.
                var newVaultSerializableFilingObjects = newVaultFilingObjects.Select(Convert).ToArray();
                // Other vaults' stored entries are kept, matched ignoring case, and this vault's
                // are replaced as a whole. When the setting is blank or cannot be parsed, the list
                // starts empty, so only this vault's entries get stored.
                var allVaultsFilingObjectsToStore = DeserializeRecentObjects()?.Where(a => !vaultId.Equals(a.VaultId, StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<SerializableRecentFilingObjectDto>();
                allVaultsFilingObjectsToStore.AddRange(newVaultSerializableFilingObjects);
                var listJson = Newtonsoft.Json.JsonConvert.SerializeObject(allVaultsFilingObjectsToStore);
                // The cache holds the merged entries with the names the caller passed in, and
                // later reads return them without asking the vault.
                cachedRecentList[vaultId] = newVaultFilingObjects;
                settings.RecentFilingObjectListJson = listJson;
                settings.Save();
                logger.Trace("Updating recent list for vault {vaultId} completed.", vaultId);
            }
        }
        #endregion IRecentService implementation

        #region Private methods

        /// <summary>
        /// A blank vault ID throws ArgumentNullException. Cancellation is checked between stages,
        /// and a cache hit returns the cached array itself without contacting the vault. Errors
        /// opening the vault or looking up types propagate; a failed name lookup only leaves that
        /// entry out.
        /// </summary>
        async Task<RecentFilingObjectDto[]> GetRecentObjectListAsync(string vaultId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(vaultId))
            {
                throw new ArgumentNullException(nameof(vaultId));
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (cachedRecentList.TryGetValue(vaultId, out RecentFilingObjectDto[] finalResults))
            {
                return finalResults;
            }

            var serializableRecentObjects = DeserializeRecentObjects();

            cancellationToken.ThrowIfCancellationRequested();

            if (serializableRecentObjects != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stored entries belong to this vault when their VaultId matches ignoring case.
                var filingObjectsForCurrentVault = serializableRecentObjects.Where(a => vaultId.Equals(a.VaultId, StringComparison.OrdinalIgnoreCase)).ToArray();
                List<RecentFilingObjectDto> recentFilingObjects = new();

                cancellationToken.ThrowIfCancellationRequested();

                // With no stored entries for this vault the vault is never opened, and an empty
                // array comes back.
                if (filingObjectsForCurrentVault.Length > 0)
                {
                    IVault vault = null;
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // If the vault cannot be opened, the error is logged and rethrown, so that no
                        // caller takes the vault's history for an empty one.
                        vault = await mFilesClientService.GetVaultAsync(vaultId);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Getting recent objects list failed for vault with ID = {vaultId}.", vaultId);
                        throw;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // A null vault gives an empty result, which is not cached.
                    if (vault != null)
                    {
                        var objectTypes = new Dictionary<int, ObjType>();
                        List<Task<ObjType>> objectTypeTasks = new();
                        List<Task<string>> objectNameTasks = new();
                        // This maps each name task back to the object type and ID it was started
                        // for, so results can be matched as tasks finish in any order.
                        var taskByObjectId = new Dictionary<Task, (int, int)>();
                        Dictionary<(int, int), string> objectNamesByObjectId = new();

                        foreach (var serializableFilingObject in filingObjectsForCurrentVault)
                        {
                            // One type lookup is started per entry, repeats included, and all run
                            // before any is awaited.
                            objectTypeTasks.Add(vault.GetObjectTypeAsync(serializableFilingObject.ObjectTypeId));

                            // GetObjectNameAsync catches its own errors and returns null, so these
                            // tasks end with null rather than faulting.
                            var getObjectNameTask = GetObjectNameAsync(vault, serializableFilingObject.Id, serializableFilingObject.ObjectTypeId);
                            taskByObjectId.Add(getObjectNameTask, (serializableFilingObject.ObjectTypeId, serializableFilingObject.Id));
                            objectNameTasks.Add(getObjectNameTask);

                            // The additional object is looked up only when both its ID and its
                            // type ID are present.
                            if (serializableFilingObject.AdditionalFilingObjectId.HasValue && serializableFilingObject.AdditionalFilingObjectTypeId.HasValue)
                            {
                                var getAdditionalObjectNameTask = GetObjectNameAsync(vault, serializableFilingObject.AdditionalFilingObjectId.Value, serializableFilingObject.AdditionalFilingObjectTypeId.Value);
                                taskByObjectId.Add(getAdditionalObjectNameTask, (serializableFilingObject.AdditionalFilingObjectTypeId.Value, serializableFilingObject.AdditionalFilingObjectId.Value));
                                objectNameTasks.Add(getAdditionalObjectNameTask);
                            }
                        }

                        // A type that could not be looked up gives null, and its entries are dropped
                        // below.
                        foreach (var objType in (await Task.WhenAll(objectTypeTasks)).Where(objType => objType != null))
                        {
                            objectTypes[objType.ID] = objType;
                        }

                        // The count is taken first because the list shrinks each pass. Example:
                        // three name tasks give exactly three passes, each waiting for whichever
                        // task finishes next.
                        int objectNameTasksCount = objectNameTasks.Count;
                        for (int i = 0; i < objectNameTasksCount; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // WhenAny returns the finished task without throwing; removing it
                            // makes the next pass wait only on the rest. A cancellation between
                            // passes leaves the remaining lookups running.
                            Task<string> completedTask = await Task.WhenAny(objectNameTasks);
                            objectNameTasks.Remove(completedTask);
                            // The task has already finished, so this await only reads its result.
                            var objectName = await completedTask;
                            if (objectName != null)
                            {
                                // Names are keyed by object type and ID, as IDs are only unique
                                // within a type. A null name, from a failed lookup, leaves no key,
                                // and the entries depending on it are handled below.
                                objectNamesByObjectId[taskByObjectId[completedTask]] = objectName;
                            }
                        }

                        // Entries are built in stored order. One is kept only when its own name
                        // was found, its type lookup gives a type, and any additional name found
                        // is not blank.
                        foreach (var filingObject in filingObjectsForCurrentVault)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            bool skip = false;

                            RecentFilingObjectDto recentFilingObject = new()
                            {
                                Id = filingObject.Id,
                                VaultId = filingObject.VaultId,
                                ObjectTypeId = filingObject.ObjectTypeId,
                                AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId,
                                AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId,
                                TimeAddedUtc = filingObject.TimeAddedUtc
                            };

                            // When the object's own name lookup failed, there is no key, and the
                            // entry is left out of the result.
                            if (objectNamesByObjectId.ContainsKey((filingObject.ObjectTypeId, filingObject.Id)))
                            {
                                recentFilingObject.Name = objectNamesByObjectId[(filingObject.ObjectTypeId, filingObject.Id)];
                                // A second, per-entry type lookup decides inclusion: a null type
                                // drops the entry even though its name was found.
                                var objectType = await vault.GetObjectTypeAsync(filingObject.ObjectTypeId);
                                if (objectType != null)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    recentFilingObject.ObjectTypeName = objectType.NameSingular;
                                    if (filingObject.AdditionalFilingObjectId.HasValue && filingObject.AdditionalFilingObjectTypeId.HasValue)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        // When the additional name is not in the map because its
                                        // lookup failed, the entry is still kept without that
                                        // name. Only a name that was found but is blank drops the
                                        // entry.
                                        if (objectNamesByObjectId.ContainsKey((filingObject.AdditionalFilingObjectTypeId.Value, filingObject.AdditionalFilingObjectId.Value)))
                                        {
                                            var additionalObjectName = objectNamesByObjectId[(filingObject.AdditionalFilingObjectTypeId.Value, filingObject.AdditionalFilingObjectId.Value)];
                                            if (!string.IsNullOrWhiteSpace(additionalObjectName))
                                            {
                                                recentFilingObject.AdditionalFilingObjectName = additionalObjectName;
                                            }
                                            else
                                            {
                                                logger.Warn("Getting recent objects list failed.");
                                                skip = true;
                                            }
                                        }
                                    }

                                    cancellationToken.ThrowIfCancellationRequested();
                                    if (!skip)
                                    {
                                        lock (lockObj)
                                        {
                                            recentFilingObjects.Add(recentFilingObject);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // An empty result is not cached. A later call reads the settings and asks the
                // vault again, for instance after no name could be looked up.
                if (recentFilingObjects.Count > 0)
                {
                    cachedRecentList[vaultId] = recentFilingObjects.ToArray();
                }
                // A new array is returned, separate from the one placed in the cache.
                return recentFilingObjects.ToArray();
            }
            // Reached when nothing is stored or the setting could not be parsed; this result is
            // not cached either.
            return Array.Empty<RecentFilingObjectDto>();
        }

        /// <summary>
        /// Returns the object's title, or null when the info is null or the lookup throws. The
        /// error is logged with the vault's GUID, and the result is never a faulted task.
        /// </summary>
        async Task<string> GetObjectNameAsync(IVault vault, int objectId, int objectTypeId)
        {
            try
            {
                var objectInfo = await mFilesClientService.GetObjectInfoAsync(vault, objectId, objectTypeId);
                if (objectInfo != null)
                {
                    return objectInfo.Title;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to get object name. Object Id = {objId}, vault Id = {vaultId}", objectId, vault?.GetGUID());
            }
            return null;
        }

        /// <summary>
        /// Returns null for a blank setting or JSON that fails to parse, logging the parse error.
        /// Callers treat null as nothing stored.
        /// </summary>
        SerializableRecentFilingObjectDto[] DeserializeRecentObjects()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(settings.RecentFilingObjectListJson))
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<SerializableRecentFilingObjectDto[]>(settings.RecentFilingObjectListJson);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to deserialize the recents object list from settings.");
            }
            return null;
        }

        /// <summary>
        /// Copies the names from the caller's DTO, and these names are what the cache holds after
        /// an update.
        /// </summary>
        static RecentFilingObjectDto Convert(string vaultId, FilingObjectDto filingObject)
        {
            return new RecentFilingObjectDto
            {
                Id = filingObject.Id,
                VaultId = vaultId,
                Name = filingObject.Name,
                ObjectTypeName = filingObject.ObjectTypeName,
                ObjectTypeId = filingObject.ObjectTypeId,
                AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId,
                AdditionalFilingObjectName = filingObject.AdditionalFilingObjectName,
                AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId,
                TimeAddedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Names are left out because the stored form keeps only identity and time; they are looked
        /// up from the vault again on load.
        /// </summary>
        static SerializableRecentFilingObjectDto Convert(RecentFilingObjectDto filingObject)
        {
            return new SerializableRecentFilingObjectDto
            {
                Id = filingObject.Id,
                VaultId = filingObject.VaultId,
                ObjectTypeId = filingObject.ObjectTypeId,
                TimeAddedUtc = filingObject.TimeAddedUtc,
                AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId,
                AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId
            };
        }

        #endregion Private methods
    }
}
