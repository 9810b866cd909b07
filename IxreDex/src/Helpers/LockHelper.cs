/*
 * Uses an M-Files checkout as a lock. It finds the vault object tied to a message ID, checks it
 * out, runs the action while holding it, and then undoes the checkout. When no object is found or
 * the checkout fails, it returns false without running the action.
 */
using MFilesAPI;
using IxreDex.Models;
using IxreDex.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IxreDex.Helpers
{
    public static class LockHelper
    {
        /// <summary>
        /// Each call creates its own MFilesClientService and resolves the vault by ID, so no client
        /// or vault state is shared between calls.
        /// </summary>
        public static async Task<bool> MFilesExclusiveLockExecuteAsync(string vaultId, string messageId, Func<Task> action)
        {
            var mfClientService = new MFilesClientService();
            var vault = await mfClientService.GetVaultAsync(vaultId);
            LogHelper.Logger.Trace("Get vault");

            var searchConditions = mfClientService.CreateSearchConditionsByMessageId(messageId);
            LogHelper.Logger.Trace("SearchConditions was created");

            var objectVersions = await mfClientService.SearchObjectsByConditionsAsync(vault, searchConditions, 1);
            if((objectVersions is null) || objectVersions.Count == 0)
            {
                LogHelper.Logger.Error("Cannot find objects that satisfy the defined conditions");
                return false;
            }

            // The COM result collection is not generic, so it is cast to ObjectVersion before LINQ
            // can take the first item.
            var allItems = objectVersions.Cast<ObjectVersion>().ToList();
            LogHelper.Logger.Info("SearchObjectsByConditionsAsync found '{count}' results", objectVersions.Count);

            var objVer = allItems.FirstOrDefault();
            if (objVer is null)
            {
                LogHelper.Logger.Error("Cannot find object for lock");
                return false;
            }

            // Checks out by object ID. The result carries the checked-out version whose ObjVer is
            // needed later for the undo.
            var result = await VaultHelpers.TryCheckOutAsync(vault, objVer.OriginalObjID);
            if (!result.Succeeded)
            {
                LogHelper.Logger.Warn("Cannot check out object for lock");
                return false;
            }
            // This version is what the finally block inspects, so the undo targets exactly the
            // checkout made here.
            var checkedOutObjectVersion = result.ObjectVersion;

            try
            {
                LogHelper.Logger.Trace("Before action started");
                // The action is awaited; the finally block releases the checkout even if the action
                // throws, and the exception still propagates.
                await action();
                LogHelper.Logger.Trace("Action was finished");
                return true;
            }
            finally
            {
                // Undo runs only when the checked-out version reports being checked out. A failed
                // undo is logged but does not change the returned value or hide an exception from
                // the action.
                if (checkedOutObjectVersion.ObjectCheckedOut)
                {
                    bool isCheckOutUndone = await VaultHelpers.TryUndoCheckOutAsync(vault, checkedOutObjectVersion.ObjVer);
                    if (isCheckOutUndone)
                    {
                        LogHelper.Logger.Trace("Lock object was checked out");
                    }
                    else
                    {
                        LogHelper.Logger.Error("Cannot check out object");
                    }
                }
                else
                {
                    LogHelper.Logger.Warn("Lock object was NOT checked out");
                }
            }
        }
    }
}
