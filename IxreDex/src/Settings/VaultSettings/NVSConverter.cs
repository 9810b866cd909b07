/*
 * Reads the add-in's settings from the vault's named value storage and turns them into settings
 * objects. InitAsync must finish before GetFromNVS is called. It first checks a process-wide
 * memory cache keyed by vault GUID; on a miss it loads the user-defined named values for a fixed
 * namespace, retrying on failure, and caches them for one day. GetFromNVS then reflects over the
 * target type's NVSKey properties and fills an argument array by each key's Order. It then calls
 * the target type's constructor with that array, falling back to a default instance on any error.
 */
using MFilesAPI;
using IxreDex.Helpers;
using IxreDex.Settings.VaultSettings;
using NLog;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace IxreDex.Settings.VaultSettings
{
    /// <summary>
    /// Contains functions for Named Value Storage management
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class NVSConverter
    {
        private static readonly Logger logger = LogHelper.Logger;
        private const string OutlookPluginNvsNamespace = "com.velderix.m-files.mfofficeaddin.outlook";
        private NamedValues storage;
        private IVault vault;

        private bool initialized = false;

        /// <summary>
        /// Static and shared by all instances, so every converter for the same vault reuses one
        /// loaded NamedValues until the cache entry expires.
        /// </summary>
        private static MemoryCache vaultCachedData = MemoryCache.Default;
        private static readonly int timeIntervalInDays = 1;

        private static string GetNvsCacheKey(string vaultId)
        {
            return "Nvs_" + vaultId;
        }


        public NVSConverter(IVault vault)
        {
            this.vault = vault;
        }

        public async Task InitAsync()
        {
            await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Checking cache.");
                string vaultId = vault.GetGUID();

                var cachedValue = vaultCachedData.Get(GetNvsCacheKey(vaultId));
                bool gotFromCache = false;
                if (cachedValue != null)
                {
                    LogHelper.Logger.Trace("Cache is not empty");

                    // A cache entry of any other type is ignored and overwritten by a fresh load
                    // below.
                    if (cachedValue is NamedValues value)
                    {
                        LogHelper.Logger.Trace("Use cached data");
                        storage = value;
                        initialized = true;
                        gotFromCache = true;
                    }
                    else
                    {
                        LogHelper.Logger.Trace("Cache was empty or not a NamedValues.");
                    }
                }
                else
                {
                    LogHelper.Logger.Trace("Cache was empty.");
                }

                if (!gotFromCache)
                {
                    LogHelper.Logger.Trace("Try to get data from API");
                    // RetryHelper returns a Polly PolicyResult rather than throwing; FaultType has
                    // a value only when every attempt failed.
                    PolicyResult<NamedValues> result = await RetryHelper.RetryAsync($"Cannot get property def information from the vault, vault id = {vaultId}.", async () =>
                    {
                        return await Task.Run(() =>
                        {
                            return vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFUserDefinedValue, OutlookPluginNvsNamespace);
                        });
                    });

                    if (!result.FaultType.HasValue)
                    {
                        LogHelper.Logger.Trace("Add information to the cache");
                        // The expiry is absolute, one day from now; cache hits do not reload, so
                        // values changed in the vault after this load are not seen until the entry
                        // expires.
                        vaultCachedData.Set(GetNvsCacheKey(vaultId), result.Result, DateTimeOffset.UtcNow.AddDays(timeIntervalInDays));
                        LogHelper.Logger.Trace("Information added to the cache");

                        storage = result.Result;
                        initialized = true;
                    }
                    else
                    {
                        LogHelper.Logger.Error(result.FinalException, "Getting NVS info failed with all retry attempts");
                        // Failures are not cached and storage is left as it was, so a later
                        // InitAsync call tries the vault again.
                        throw new Exception("Getting NVS info failed with all retry attempts.");
                    }
                }
            });
        }

        public T GetFromNVS<T>()
        {
            if (!initialized)
            {
                throw new Exception("NVSConverter not initialized.");
            }
            try
            {
                // GetProperties gives no guaranteed order, so each value's position comes from the
                // attribute's Order. args has one slot per keyed property, so the Orders must
                // cover 0 to count-1; any other value throws and is handled by the catch.
                PropertyInfo[] properties = typeof(T).GetProperties()
                    .Where(x => Attribute.IsDefined(x, typeof(NVSKeyAttribute)))
                    .ToArray();

                object[] args = new object[properties.Length];

                int addtionalTypeCount = 0;

                // The count is parsed from the stored value's text; text that does not parse
                // leaves it at 0, and then no additional types are read.
                if (storage.Contains("OAIAddtionalObjectTypeCount"))
                {
                    int.TryParse(storage.get_Value("OAIAddtionalObjectTypeCount").ToString(), out addtionalTypeCount);
                }

                for (int i = 0; i < properties.Length; i++)
                {
                    NVSKeyAttribute attribute = (NVSKeyAttribute)Attribute.GetCustomAttribute(properties[i], typeof(NVSKeyAttribute));

                    // This key expands into a list read from numbered entries; for example, a
                    // count of "3" with only entries 0 and 2 stored gives a list of two IDs.
                    if (attribute.Name.Equals("AdditionalFilingObjectTypes"))
                    {
                        List<int> objectTypes = new List<int>();
                        for (int j = 0; j < addtionalTypeCount; j++)
                        {
                            if (storage.Contains($"OAIAddtionalObjectType{j}"))
                            {
                                // The unboxing cast succeeds only if the stored value is an int;
                                // anything else throws and is handled by the catch.
                                objectTypes.Add((int)storage.get_Value($"OAIAddtionalObjectType{j}"));
                            }
                        }

                        args[attribute.Order] = objectTypes;
                    }
                    else
                    {
                        // Keys missing from storage become null arguments.
                        args[attribute.Order] = storage.Contains(attribute.Name)
                            ? storage.get_Value(attribute.Name)
                            : null;
                    }
                }

                // Activator picks the public constructor whose parameters fit the runtime types in
                // args; for GeneralSettings this is the seven-parameter constructor.
                return (T)Activator.CreateInstance(typeof(T), args);
            }
            catch (Exception e)
            {
                logger.Error(e, "Named Value Storage: Reading from vault settings failed.");
                // Any failure, including no matching constructor, returns a parameterless
                // instance, so callers get defaults instead of an exception; T must therefore have
                // a public parameterless constructor.
                return (T)Activator.CreateInstance(typeof(T));
            }
        }
    }
}
