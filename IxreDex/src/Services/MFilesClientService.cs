/*
 * Wraps the M-Files vault calls the add-in uses. These cover opening a vault with client and
 * server version checks, running condition searches, and reading object versions with their
 * properties. It also builds message ID search conditions. Blocking API calls run through Task.Run
 * so callers can await them. Vaults come from the shared VaultConnectionService instance, and the
 * search methods take an IVault the caller already obtained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using MFilesAPI;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Shared;
using NLog;

namespace IxreDex.Services
{
    [ExcludeFromCodeCoverage]
    public class MFilesClientService
    {
        #region fields 

        /// <summary>
        /// Longest message ID the search uses; longer IDs are cut to this length and matched with
        /// starts-with.
        /// </summary>
        private const int MaxTextTypeLength = 100;

        private const int MessageIdPropertyDefId = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID;

        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// One connection service instance is shared by all MFilesClientService objects.
        /// </summary>
        private static readonly VaultConnectionService vaultConnectionService = VaultConnectionService.GetInstance();

        #endregion

        #region constructor

        public MFilesClientService()
        {
        }

        #endregion

        #region methods

        /// <summary>
        /// Returns the vault only after both versions meet the minimums from settings. If either
        /// falls short, the add-in is disabled and AddinDisablingException is thrown. Version.Parse
        /// throws on a malformed version string.
        /// </summary>
        public async Task<IVault> GetVaultAsync(string vaultId)
        {
            var vault = await vaultConnectionService.GetVaultAsync(vaultId);

            string minClientVersion = Properties.Settings.Default.RequiredMFClientVersion;
            var parsedMinClientVersion = Version.Parse(minClientVersion);

            if (Version.Parse((await Task.Run(() => vaultConnectionService.GetClientVersion())).Display) < parsedMinClientVersion)
            {
                Globals.ThisAddIn.DisableAddIn(Models.UpgradeReason.MFClientTooOld);
                throw new AddinDisablingException(String.Format(Resources.IxreDex.ErrorMFClientVersionTooOld,
                    minClientVersion));
            }

            string minServerVersion = Properties.Settings.Default.RequiredMFServerVersion;
            var parsedMinServerVersion = Version.Parse(minServerVersion);

            // Checked only after the client check passes, under the same rule.
            if (Version.Parse((await Task.Run(() => vault.GetServerVersionOfVault())).Display) < parsedMinServerVersion)
            {
                Globals.ThisAddIn.DisableAddIn(Models.UpgradeReason.MFServerTooOld);
                throw new AddinDisablingException(String.Format(Resources.IxreDex.ErrorMFServerVersionTooOld,
                    minServerVersion));
            }

            return vault;
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, including a failed connection test, so
        /// callers must check for null. The search arguments are: no flags, unsorted, at most
        /// topCount results, and a 60-second timeout.
        /// </summary>
        public async Task<ObjectVersions> SearchObjectsByConditionsAsync(IVault vault, SearchConditions conditions, int topCount = 500)
        {
            try
            {
                await Task.Run(() => vault.TestConnectionToVault());
                var searchResult = await Task.Run(() => vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagNone, false, topCount, 60));

                return searchResult.GetAsObjectVersions();
            }
            catch (Exception e)
            {
                logger.Error(e, "An error occurred while searching for objects.");
                return null;
            }
        }

        /// <summary>
        /// Null or empty search results both give an empty list.
        /// </summary>
        public async Task<List<ObjectVersionAndProperties>> SearchObjectsAndPropertiesByConditionsAsync(IVault vault, SearchConditions conditions, int topCount)
        {
            var objectVersions = await SearchObjectsByConditionsAsync(vault, conditions, topCount);
            if (objectVersions == null || objectVersions.Count == 0)
            {
                LogHelper.Logger.Error("Cannot find objects that satisfy the defined conditions");
                return new List<ObjectVersionAndProperties>();
            }

            var searchResultCasted = objectVersions.Cast<ObjectVersion>().ToList();
            // The array matches the search result in size. An object whose properties fail to load
            // leaves a null slot, so the returned list can contain nulls while keeping positions
            // aligned.
            var result = new ObjectVersionAndProperties[searchResultCasted.Count];

            var lockObj = new object();
            // Objects load one at a time; each await completes before the next call starts.
            for (int i = 0; i < searchResultCasted.Count; i++)
            {
                var objectVersion = searchResultCasted[i];
                try
                {
                    var objectVersionWithProperty = await Task.Run(() =>
                        vault.ObjectOperations.GetObjectVersionAndProperties(objectVersion.ObjVer,
                            false));
                    lock (lockObj)
                    {
                        result[i] = objectVersionWithProperty;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "M-Files API: GetObjectVersionAndProperties call failed.");
                }
            }

            return result.ToList();
        }

        public async Task<ObjectVersion> GetObjectInfoAsync(IVault vault, int objectId, int objectTypeId)
        {
            var objVer = new ObjVer
            {
                ObjID = new ObjID
                {
                    ID = objectId
                },
                Type = objectTypeId
            };

            // Asks for the latest version of the object without forcing a refresh from the server.
            return await Task.Run(() => vault.ObjectOperations.GetObjectInfo(objVer, true, false));
        }

        /// <summary>
        /// Creates SearchConditions that match non-deleted objects whose message ID starts with the given (truncated) message ID.
        /// </summary>
        public SearchConditions CreateSearchConditionsByMessageId(string messageId)
        {
            var conditions = new SearchConditions();
            // A null, empty or whitespace ID gives a SearchConditions holding no conditions.
            if (String.IsNullOrWhiteSpace(messageId))
            {
                return conditions;
            }

            // For example, a 130-character ID keeps its first 100 characters; with starts-with,
            // the full ID still matches.
            string messageIdTruncated = messageId.Length > MaxTextTypeLength
                ? messageId.Substring(0, MaxTextTypeLength)
                : messageId;

            // Indexes 0, 1 and 2 order the three conditions, which all apply together.
            conditions.Add(
                0,
                VaultHelpers.CreateSearchCondition(

                    MFConditionType.MFConditionTypeStartsWith,
                    MessageIdPropertyDefId

                    , MFDataType.MFDatatypeText,
                    messageIdTruncated
                )
            );
            // Excludes deleted objects.
            conditions.Add(
                1,
                VaultHelpers.CreateSearchCondition(
                    MFConditionType.MFConditionTypeEqual
                    , MFStatusType.MFStatusTypeDeleted,
                    MFDataType.MFDatatypeBoolean,
                    false
                )
            );
            // Results are restricted to the email object type.
            conditions.Add(
                2,
                VaultHelpers.CreateSearchCondition(
                    MFConditionType.MFConditionTypeEqual
                    , MFStatusType.MFStatusTypeObjectTypeID,
                    MFDataType.MFDatatypeLookup,
                    MFBuiltInObjectType.MFBuiltInObjectTypeEmail
                )
            );

            return conditions;
        }

        /// <summary>
        /// Scans the vault's full object type list and returns the IDs of types whose objects can
        /// hold files.
        /// </summary>
        public async Task<int[]> GetObjectTypeIdsWhichCanHaveFilesAsync(IVault vault)
        {
            return await Task.Run(() =>
                vault.ObjectTypeOperations.GetObjectTypes()
                    .Cast<ObjType>()
                    .Where(objType => objType.CanHaveFiles)
                    .Select(objType => objType.ID)
                    .ToArray());
        }

        #endregion
    }
}
