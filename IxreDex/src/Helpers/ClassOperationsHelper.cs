/*
 * Builds and caches per-vault models of property definitions and object classes, and reads from
 * the vault API only when the shared MemoryCache has no usable entry. Each public lookup checks
 * the cache first. On a miss it calls a private loader through RetryHelper.RetryAsync, stores a
 * successful result for one day under a key containing the vault GUID, and returns an empty
 * dictionary, an empty list or null once every attempt has failed. Both class loaders call
 * GetAllPropertyDefsAsync first, so property definitions are fetched and cached before class
 * models are built from them. Classes are cached in two separate lists per vault, one filled by
 * object-type lookups and one by class-id lookups.
 */
using MFilesAPI;
using IxreDex.Models;
using IxreDex.Settings;
using IxreDex.Settings.VaultSettings;
using Polly;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class ClassOperationsHelper
    {
        /// <summary>
        /// The process-wide default cache. It is shared with any other code that uses
        /// MemoryCache.Default, and the key builders below put the vault GUID into every key so
        /// that entries for different vaults stay apart.
        /// </summary>
        private static MemoryCache vaultCachedData = MemoryCache.Default;

        /// <summary>
        /// Every Set below gives an absolute expiry of now plus this many days. Reads do not extend
        /// the lifetime, so an entry is fetched again from the API a day after it was written, or
        /// sooner if it is removed.
        /// </summary>
        private static readonly int timeIntervalInDays = 1;

        /// <summary>
        /// Holds one dictionary of every property definition in the vault, keyed by definition id.
        /// </summary>
        private static string GetPropertyDefsCacheKey(string vaultId)
        {
            return $"PropertyDefs_{vaultId}";
        }

        /// <summary>
        /// One key holds the classes of every object type fetched so far for the vault, and lookups
        /// filter that list by ObjectTypeId.
        /// </summary>
        private static string GetClassesByObjectTypeCacheKey(string vaultId)
        {
            return $"ClassesByObjectType_{vaultId}";
        }

        /// <summary>
        /// A separate key for classes fetched one by one by id, so these never mix with the
        /// per-type list.
        /// </summary>
        private static string GetClassesByIdCacheKey(string vaultId)
        {
            return $"ClassesById_{vaultId}";
        }

        /// <summary>
        /// Only the vault lookup is awaited, so the method returns as soon as the four loads have
        /// started. The two class loads for the email types run at the same time and both write the
        /// same per-type cache key.
        /// </summary>
        public static async Task PrepopulateCacheAsync(string vaultId)
        {
            var vault = await VaultHelpers.GetVaultAsync(vaultId);
            // Starts these loads without awaiting them, to warm the cache. Their exceptions are
            // not observed.
            _ = GetClassesByObjectTypeIdAsync(vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail);
            _ = GetClassesByObjectTypeIdAsync(vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);
            _ = new EmailIntegrationSettings(vault).InitAsync();
            _ = new Services.RecentService().GetRecentListAsync(vaultId, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Returns the cached dictionary when there is one, otherwise loads it from the API with
        /// retries. A failed load gives an empty dictionary that is not cached, so the next call
        /// tries the API again.
        /// </summary>
        public static async Task<Dictionary<int, ClassPropertyModel>> GetAllPropertyDefsAsync(this IVault vault)
        {
            var vaultId = vault.GetGUID();
            // The cache check and the API work run on a thread-pool thread rather than on the
            // caller's thread.
            return await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Checking cache.");
                var cachedData = vaultCachedData.Get(GetPropertyDefsCacheKey(vaultId));

                if (cachedData != null)
                {
                    LogHelper.Logger.Trace("Cache is not empty");
                    // An empty dictionary, or a cached value of another type, is treated as a miss
                    // and is overwritten by the Set below once the API call succeeds.
                    if (cachedData is Dictionary<int, ClassPropertyModel> dict && dict.Count > 0)
                    {
                        LogHelper.Logger.Trace("Return cached data");
                        return dict;
                    }
                    LogHelper.Logger.Trace("Cache was empty or not a Dictionary<int, ClassPropertyModel>.");
                }
                else
                {
                    LogHelper.Logger.Trace("Cache was empty.");
                }

                LogHelper.Logger.Trace("Try to get data from API");
                var failureMessage = $"Cannot get property def information from the vault, vault id = {vaultId}.";

                var propDefsResult = await RetryHelper.RetryAsync(failureMessage,
                    async () => await GetAllPropertyDefsFromApiAsync(vault));

                // A FaultType with no value means an attempt succeeded and Result holds the loaded
                // dictionary; otherwise FinalException carries the last error.
                if (!propDefsResult.FaultType.HasValue)
                {
                    LogHelper.Logger.Trace("Add information to the cache");

                    vaultCachedData.Set(GetPropertyDefsCacheKey(vaultId), propDefsResult.Result, DateTimeOffset.UtcNow.AddDays(timeIntervalInDays));

                    LogHelper.Logger.Trace("Information added to the cache");

                    return propDefsResult.Result;
                }

                LogHelper.Logger.Error(propDefsResult.FinalException, "Getting property def info failed with all retry attempts");

                LogHelper.Logger.Error("Property defs not found.");
                return new Dictionary<int, ClassPropertyModel>();
            });
        }

        /// <summary>
        /// Returns only the classes whose ObjectTypeId matches. For example, if the cached list
        /// holds classes of the email type only, a request for another type finds no match and
        /// falls through to the API, and the classes it returns are appended to the same list.
        /// </summary>
        public static async Task<List<ObjectClassModelExtended>> GetClassesByObjectTypeIdAsync(this IVault vault, int objectTypeId)
        {
            var vaultId = vault.GetGUID();
            return await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Checking cache.");
                var cachedData = vaultCachedData.Get(GetClassesByObjectTypeCacheKey(vaultId));

                if (cachedData != null)
                {
                    LogHelper.Logger.Trace("Cache is not empty");
                    if (cachedData is List<ObjectClassModelExtended> cachedList && cachedList.Count > 0)
                    {
                        LogHelper.Logger.Trace("Checking if cache contains class for object type {objectTypeId}.", objectTypeId);
                        var cachedClassesByObjectType = cachedList
                            .Where(objectClassModelExtended => objectClassModelExtended.ObjectTypeId == objectTypeId)
                            .ToList();
                        // A type with no cached match takes the API path. A type that really has
                        // no classes adds nothing to the list, so every call for it reaches the
                        // API.
                        if (cachedClassesByObjectType.Count > 0)
                        {
                            LogHelper.Logger.Trace("Return cached data for object type {objectTypeId}.", objectTypeId);
                            return cachedClassesByObjectType;
                        }
                    }
                    else
                    {
                        LogHelper.Logger.Trace("Cache was empty or not a List<ObjectClassModelExtended>.");
                    }
                }
                else
                {
                    LogHelper.Logger.Trace("Cache was empty.");
                }
                LogHelper.Logger.Trace("Try to get data from API");
                var failureMessage = $"Cannot get class information from the vault, vault id = {vaultId}";

                var classByObjectTypeResult = await RetryHelper.RetryAsync(failureMessage,
                    async () => await GetObjectClassesByObjectTypeIdFromApiAsync(vault, objectTypeId));

                if (!classByObjectTypeResult.FaultType.HasValue)
                {
                    LogHelper.Logger.Trace("Add information to the cache");

                    // Appends to a copy of the list in the cache, so every object type for a vault
                    // shares one list under one key. A cached list is never changed, so lookups
                    // running at the same time can read it, and a class fetched twice appears
                    // twice.
                    var list = new List<ObjectClassModelExtended>(vaultCachedData.Get(GetClassesByObjectTypeCacheKey(vaultId)) as List<ObjectClassModelExtended> ?? new List<ObjectClassModelExtended>());
                    list.AddRange(classByObjectTypeResult.Result);
                    vaultCachedData.Set(GetClassesByObjectTypeCacheKey(vaultId), list, DateTimeOffset.UtcNow.AddDays(timeIntervalInDays));

                    LogHelper.Logger.Trace("Information added to the cache");

                    // The caller gets only the classes just fetched for this type, not the
                    // combined cached list.
                    return classByObjectTypeResult.Result;
                }

                LogHelper.Logger.Error(classByObjectTypeResult.FinalException,
                    "Getting class info failed with all retry attempts");

                LogHelper.Logger.Error("Classes not found for objectTypeId = {objectTypeId}", objectTypeId);
                // The empty result is not cached, so a later call tries the API again.
                return new List<ObjectClassModelExtended>();
            });
        }

        /// <summary>
        /// Looks the class up by id in the per-id list and loads it from the API on a miss. Returns
        /// null once every attempt has failed, so callers must check for null.
        /// </summary>
        public static async Task<ObjectClassModelExtended> GetObjectClassAsync(this IVault vault, int classId)
        {
            var vaultId = vault.GetGUID();
            return await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Checking cache.");
                var cachedData = vaultCachedData.Get(GetClassesByIdCacheKey(vaultId));

                if (cachedData != null)
                {
                    LogHelper.Logger.Trace("Cache is not empty");
                    if (cachedData is List<ObjectClassModelExtended> cachedList && cachedList.Count > 0)
                    {
                        LogHelper.Logger.Trace("Checking if cache contains class for id {classId}", classId);

                        var cachedClass = cachedList
                            .Where(objectClassModelExtended => objectClassModelExtended.Id == classId)
                            .ToList();
                        if (cachedClass.Count > 0)
                        {
                            LogHelper.Logger.Trace("Return cached data for class {classId}", classId);
                            // The same id can appear more than once in the list, and the entry
                            // added first is returned.
                            return cachedClass.FirstOrDefault();
                        }
                    }
                    else
                    {
                        LogHelper.Logger.Trace("Cache was empty or not a List<ObjectClassModelExtended>.");
                    }

                }
                else
                {
                    LogHelper.Logger.Trace("Cache was empty.");
                }

                LogHelper.Logger.Trace("Try to get data from API");

                var failureMessage = $"Cannot get email class information from the vault, vault id = {vaultId}.";

                var classByIdResult = await RetryHelper.RetryAsync(failureMessage,
                    async () => await GetObjectClassByIdFromApiAsync(vault, classId));

                if (!classByIdResult.FaultType.HasValue)
                {
                    LogHelper.Logger.Trace("Add information to the cache");

                    // The class is added to a copy of a list of its own, apart from the one that
                    // object-type lookups use, which would otherwise return only this one class
                    // instead of the full set for its type.
                    var list = new List<ObjectClassModelExtended>(vaultCachedData.Get(GetClassesByIdCacheKey(vaultId)) as List<ObjectClassModelExtended> ?? new List<ObjectClassModelExtended>());
                    list.Add(classByIdResult.Result);
                    vaultCachedData.Set(GetClassesByIdCacheKey(vaultId), list, DateTimeOffset.UtcNow.AddDays(timeIntervalInDays));

                    LogHelper.Logger.Trace("Information added to the cache");

                    return classByIdResult.Result;
                }

                LogHelper.Logger.Error(classByIdResult.FinalException,
                    "Getting email class info failed with all retry attempts");

                LogHelper.Logger.Error("Class not found.");
                return null;
            });
        }

        /// <summary>
        /// Returns the first class of the type. An empty result already means the API returned no
        /// classes or failed, because a cache miss falls through to the API. In that case the whole
        /// per-type list for the vault, covering every object type, is removed and the lookup runs
        /// once more. If that also finds nothing, the method returns null.
        /// </summary>
        public static async Task<ObjectClassModelExtended> GetObjectClassByObjectTypeAsync(this IVault vault, int objectTypeId)
        {
            var objectClassesByObjectType = await GetClassesByObjectTypeIdAsync(vault, objectTypeId);
            var classForObjectType = objectClassesByObjectType.FirstOrDefault();

            if (classForObjectType == null)
            {
                LogHelper.Logger.Info("Remove cached data and try again");

                vaultCachedData.Remove(GetClassesByObjectTypeCacheKey(vault.GetGUID()));
                objectClassesByObjectType = await GetClassesByObjectTypeIdAsync(vault, objectTypeId);
                classForObjectType = objectClassesByObjectType.FirstOrDefault();
            }
            LogHelper.Logger.Info("Return cached data");
            return classForObjectType;
        }

        /// <summary>
        /// Turns each class of the type into a model that holds every associated property found in
        /// the property-definition dictionary, plus the ids of those that are required and have a
        /// static update type. Classes and properties keep the order in which the vault returns
        /// them.
        /// </summary>
        private static async Task<List<ObjectClassModelExtended>> GetObjectClassesByObjectTypeIdFromApiAsync(IVault vault, int objectTypeId)
        {
            return await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Get property defs.");
                var propDefs = await GetAllPropertyDefsAsync(vault);
                LogHelper.Logger.Trace("Property defs retrieved.");

                LogHelper.Logger.Trace("Get all object classes for object type {objectTypeId}", objectTypeId);
                // Only the GetObjectClasses call runs inside this Task.Run. Cast is lazy, so the
                // returned collection is enumerated later by the foreach below.
                var objectClasses = await Task.Run(() => vault.ClassOperations.GetObjectClasses(objectTypeId).Cast<ObjectClass>());
                LogHelper.Logger.Trace("Retrieved classes for object type {objectTypeId}", objectTypeId);

                var objectClassExtendedModels = new List<ObjectClassModelExtended>();

                foreach (var objectClass in objectClasses)
                {
                    LogHelper.Logger.Trace("Setting up abstraction for required properties for class id {id}", objectClass.ID);
                    var propertyDefsList = new List<ClassPropertyModel>();
                    var requiredPropertiesList = new List<int>();
                    LogHelper.Logger.Trace("Setting up abstraction for class properties for class id {id}", objectClass.ID);
                    foreach (AssociatedPropertyDef propertyDef in objectClass.AssociatedPropertyDefs)
                    {
                        // An associated property missing from the dictionary is skipped. If the
                        // dictionary came back empty after failed retries, every class model is
                        // built with no properties and no required ids.
                        if (propDefs.TryGetValue(propertyDef.PropertyDef, out var propDef) && propDef != null)
                        {
                            propertyDefsList.Add(new ClassPropertyModel(propertyDef.PropertyDef, propDef.ValueListId, propDef.UpdateType, propDef.DataType));
                            // For example, a required property with a non-static update type goes
                            // into the property list but not into the required list.
                            if (propDef.UpdateType == MFUpdateType.MFUpdateTypeStatic && propertyDef.Required)
                            {
                                requiredPropertiesList.Add(propertyDef.PropertyDef);
                            }
                        }
                    }
                    LogHelper.Logger.Trace("Setting up abstraction for class id {id}", objectClass.ID);
                    var objectClassExtendedModel = new ObjectClassModelExtended(
                        objectClass.ID,
                        objectClass.Name,
                        objectClass.ObjectType,
                        requiredPropertiesList,
                        propertyDefsList);

                    objectClassExtendedModels.Add(objectClassExtendedModel);
                }

                return objectClassExtendedModels;
            });
        }

        /// <summary>
        /// Builds the same kind of model as the per-type loader for one class. Here the static
        /// property ids are collected first, and the required filter is applied against that set.
        /// </summary>
        private static async Task<ObjectClassModelExtended> GetObjectClassByIdFromApiAsync(IVault vault, int classId)
        {
            return await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Get property defs.");
                var propDefs = await GetAllPropertyDefsAsync(vault);
                LogHelper.Logger.Trace("Property defs retrieved.");

                // Ids of static property definitions. A required associated property counts as
                // required only if its id is in this set, which gives the same rule as the
                // per-type loader.
                var propDefList = propDefs
                    .Where(x => x.Value.UpdateType == MFUpdateType.MFUpdateTypeStatic)
                    .Select(x => x.Key)
                    .ToHashSet();

                LogHelper.Logger.Trace("Get class {classId}", classId);
                var objectClass = await Task.Run(() => vault.ClassOperations.GetObjectClass(classId));
                LogHelper.Logger.Trace("Retrieved class id {classId}", classId);

                LogHelper.Logger.Trace("Setting up abstraction for required properties for class {classId}", classId);
                // The required ids are computed before the property list, and each enumeration of
                // the associated definitions walks the collection again.
                var requiredProps = objectClass.AssociatedPropertyDefs
                    .Cast<AssociatedPropertyDef>()
                    .Where(p => p.Required && propDefList.Contains(p.PropertyDef))
                    .Select(p => p.PropertyDef)
                    .ToList();

                LogHelper.Logger.Trace("Setting up abstraction for class properties for class {classId}", classId);
                var classPropertyDefs = new List<ClassPropertyModel>();
                foreach (AssociatedPropertyDef propertyDef in objectClass.AssociatedPropertyDefs)
                {
                    // When the id is not in the dictionary, TryGetValue leaves propDef null and
                    // the property is skipped.
                    propDefs.TryGetValue(propertyDef.PropertyDef, out var propDef);

                    if (propDef != null)
                    {
                        classPropertyDefs.Add(new ClassPropertyModel(propertyDef.PropertyDef, propDef.ValueListId, propDef.UpdateType, propDef.DataType));
                    }
                }

                LogHelper.Logger.Trace("Setting up abstraction for class {classId}", classId);
                return new ObjectClassModelExtended(
                    objectClass.ID,
                    objectClass.Name,
                    objectClass.ObjectType,
                    requiredProps,
                    classPropertyDefs);
            });
        }

        /// <summary>
        /// Reads every property definition in a single call and converts each one to a
        /// ClassPropertyModel keyed by its id. ToDictionary throws if two definitions share an id,
        /// and RetryAsync in the caller then sees that exception as a failed attempt.
        /// </summary>
        private static async Task<Dictionary<int, ClassPropertyModel>> GetAllPropertyDefsFromApiAsync(IVault vault)
        {
            return await Task.Run(() =>
            {
                LogHelper.Logger.Trace("Getting property defs from vault.");
                var propDefsList = vault.PropertyDefOperations.GetPropertyDefs().Cast<PropertyDef>().ToList();
                LogHelper.Logger.Trace("Property defs retrieved from vault.");
                var propDefs = propDefsList.ToDictionary(p => p.ID, p => new ClassPropertyModel(p.ID, p.ValueList, p.UpdateType, p.DataType));
                LogHelper.Logger.Trace("Conversion complete.");
                // The continuation after the Task.Run does not resume on the captured
                // synchronization context.
                return propDefs;
            }).ConfigureAwait(false);
        }
    }
}
