/*
 * Connects Outlook mail items to vaults through the M-Files API. Each filing call resolves the
 * vault by ID, builds and awaits `InitAsync` on `EmailIntegrationSettings`, then builds and awaits
 * `InitAsync` on an `EmailProcessingService` before filing. After a successful filing, it tags the
 * mail item with a category that names the vault. `TryShowInMFilesAsync` finds an already filed
 * email in two stages: first it tries the vaults named in the mail's categories, then it falls
 * back to the default vault from user settings, opening the path of the first match. Vault
 * connections come from a static shared `VaultConnectionService`, while vault lookups by ID go
 * through the per-instance `MFilesClientService`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MFilesAPI;
using Microsoft.Office.Interop.Outlook;
using IxreDex.Analytics;
using IxreDex.Dto;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Resources;
using IxreDex.Search;
using IxreDex.Settings.VaultSettings;
using IxreDex.Shared;
using NLog;
using WindowsFunctions = IxreDex.Helpers.WindowsFunctions;

namespace IxreDex.Services
{
    [ExcludeFromCodeCoverage]
    public class FilingService : IExternalService
    {
        /// <summary>
        /// Built-in email object type ID, used to pick the email classes of a vault.
        /// </summary>
        private const int EmailObjectTypeId = (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail;

        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// Static and shared by every instance, obtained once through `GetInstance`.
        /// </summary>
        private static readonly IxreDex.Shared.VaultConnectionService vaultConnectionService = IxreDex.Shared.VaultConnectionService.GetInstance();
        private readonly object lockObject = new object();
        private readonly ICategoryService categoryService;
        private readonly AnalyticsService analyticsService;
        private readonly IRecentService recentService;
        private readonly MFilesClientService mFilesClientService;

        /// <summary>
        /// The constructor creates concrete helper services directly, so every `FilingService` gets
        /// its own category, recent and client services.
        /// </summary>
        public FilingService()
        {
            categoryService = new CategoryService();
            analyticsService = AnalyticsService.GetInstance(null, null);
            recentService = new RecentService();
            mFilesClientService = new MFilesClientService();
        }

        /// <summary>
        /// Logins to the selected vault.
        /// </summary>
        public async Task<IVault> LoginAsync(VaultConnection vaultConnection)
        {
            return await vaultConnectionService.LoginAsync(vaultConnection);
        }

        /// <summary>
        /// Gets list of available vaults.
        /// </summary>
        public async Task<List<VaultModel>> GetVaults()
        {
            // Each connection becomes a `VaultModel` keyed by its `ServerVaultGUID`; that GUID is
            // the vault ID the other methods pass to `GetVaultAsync`.
            return (await vaultConnectionService.GetVaultConnectionsAsync()).Select(x => new VaultModel(x.ServerVaultGUID, x.Name)).ToList();
        }

        /// <summary>
        /// Gets a list of email object classes.
        /// </summary>
        public async Task<List<ObjectClassModelExtended>> GetEmailClassesAsync(string vaultId)
        {
            // An empty class list throws `EmailClassNotConfiguredException` with the vault ID, so
            // callers never receive an empty list.
            var classes = await ClassOperationsHelper.GetClassesByObjectTypeIdAsync(await this.GetVaultAsync(vaultId), EmailObjectTypeId);
            if (classes.Count == 0) throw new EmailClassNotConfiguredException(vaultId);
            return classes;
        }

        public async Task<Dictionary<int, ClassPropertyModel>> GetAllPropertyDefs(string vaultId)
        {
            return await ClassOperationsHelper.GetAllPropertyDefsAsync(await this.GetVaultAsync(vaultId));
        }


        public async Task<DuplicateResultDto> CheckForDuplicatesAsync(string vaultId, MailItem mailItem)
        {
            var vault = await GetVaultAsync(vaultId);
            // The mail item's `Id` property, read through `MailItemHelper`, is the key for the
            // duplicate search; the returned tuple is copied into the DTO.
            var duplicateCheck = await EmailProcessingService.CheckForDuplicatesAsync(await MailItemHelper.GetAsync<string>(mailItem, PropertySchemas.Id), vault);
            return new DuplicateResultDto(duplicateCheck.hasDuplicate, duplicateCheck.duplicatePath);
        }

        public async Task<IVault> GetVaultAsync(string vaultId)
        {
            return await this.mFilesClientService.GetVaultAsync(vaultId);
        }

        public async Task<bool> IsAlwaysShowMetadataCardEnabledAsync(string vaultId)
        {
            // A blank or null vault ID returns false without contacting any vault.
            if (string.IsNullOrWhiteSpace(vaultId))
            {
                return false;
            }

            IVault vault = await this.GetVaultAsync(vaultId);
            // Settings must finish `InitAsync` before `AddIn` is read.
            EmailIntegrationSettings settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();
            return settings.AddIn.AlwaysShowMetadataCardForAttachments;
        }

        /// <summary>
        /// Files the email to M-Files.
        /// </summary>
        public async Task FileEmailAsync(FileEmailSetupModel filingOptions, MailItem mailItem, bool isAutoFiling = false, bool allowEmptyIds = false)
        {
            var vault = await GetVaultAsync(filingOptions.VaultId);
            var settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();
            // `allowEmptyIds` reaches both the constructor and the `FileEmailAsync` call below.
            var documentToFile = new EmailProcessingService(settings, mailItem, filingOptions, vault, allowEmptyIds);
            await documentToFile.InitAsync();

            await documentToFile.FileEmailAsync(allowEmptyIds);
            // The category and the recent list are updated only after filing completes; if filing
            // throws, the mail item is left untagged.
            await categoryService.SetMFilesCategoryAsync(mailItem, vault.Name);
            recentService.UpdateRecentListAsync(filingOptions.VaultId, filingOptions.FileToObject);
        }

        /// <summary>
        /// Files the attachments of the email to M-Files.
        /// </summary>
        public async Task<FileAttachmentsResultDto> FileAttachmentsAsync(FileEmailSetupModel filingOptions, MailItem mailItem)
        {
            var vault = await GetVaultAsync(filingOptions.VaultId);
            var settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();
            var documentToFile = new EmailProcessingService(settings, mailItem, filingOptions, vault);
            await documentToFile.InitAsync();

            // The tuple gives attachments available and attachments filed; for example, 3
            // available and 0 filed skips tagging and still returns 3 and 0.
            var (attachmentsAvailable, attachmentsFiled) = await documentToFile.CreateAttachmentsAsync();
            if (attachmentsFiled > 0)
            {
                await this.categoryService.SetMFilesAttachmentsCategoryAsync(mailItem, vault.Name);
                // Besides tagging this item, copies of the same message found in Inbox and Sent
                // Mail are tagged too.
                await this.AddAttachmentsCategoryAsync(vault.Name, mailItem);
            }

            return new FileAttachmentsResultDto(vault.Name, attachmentsAvailable, attachmentsFiled);
        }

        /// <summary>
        /// Files a single attachment of the email to M-Files.
        /// </summary>
        public async Task FileAttachmentAsync(FileEmailSetupModel filingOptions, MailItem mailItem, Attachment attachment)
        {
            var vault = await GetVaultAsync(filingOptions.VaultId);
            var settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();
            var documentToFile = new EmailProcessingService(settings, mailItem, filingOptions, vault);
            await documentToFile.InitAsync();

            // `CreateAttachmentAsync` returns a count, and only a positive count triggers the
            // attachment categories.
            if (await documentToFile.CreateAttachmentAsync(attachment) > 0)
            {
                await this.categoryService.SetMFilesAttachmentsCategoryAsync(mailItem, vault.Name);
                await this.AddAttachmentsCategoryAsync(vault.Name, mailItem);
            }
        }

        /// <summary>
        /// This overload files the attachment against the object identified by `objectGuid` and
        /// tags the categories whenever `CreateAttachmentAsync` returns without throwing.
        /// </summary>
        public async Task FileAttachmentAsync(FileEmailSetupModel filingOptions, MailItem mailItem, Attachment attachment, string objectGuid)
        {
            var vault = await GetVaultAsync(filingOptions.VaultId);
            var settings = new EmailIntegrationSettings(vault);
            await settings.InitAsync();
            var documentToFile = new EmailProcessingService(settings, mailItem, filingOptions, vault);
            await documentToFile.InitAsync();

            await documentToFile.CreateAttachmentAsync(attachment, objectGuid);
            await this.categoryService.SetMFilesAttachmentsCategoryAsync(mailItem, vault.Name);
            await this.AddAttachmentsCategoryAsync(vault.Name, mailItem);
        }

        /// <summary>
        /// Add category to the email.
        /// </summary>
        public async Task AddCategoryAsync(string vaultId, MailItem item)
        {
            LogHelper.Logger.Trace("Getting vault...");
            var vault = await this.mFilesClientService.GetVaultAsync(vaultId);
            LogHelper.Logger.Trace("Vault retrieved.");
            await this.categoryService.SetMFilesCategoryAsync(item, vault.Name);
        }

        public async Task AddAttachmentsCategoryAsync(string vaultName, MailItem item)
        {
            // Searches Inbox and Sent Mail for items with this message ID; the callback tags each
            // match in turn, awaiting one before the next.
            await AdvancedSearchHelper.SearchMessageInMultipleFoldersAsync(await MailItemHelper.GetMessageIdAsync(item), async (List<MailItem> mailItems) =>
            {
                foreach (MailItem mailItem in mailItems)
                {
                    await categoryService.SetMFilesAttachmentsCategoryAsync(mailItem, vaultName);
                }
            }, new OlDefaultFolders[] { OlDefaultFolders.olFolderInbox, OlDefaultFolders.olFolderSentMail });
        }

        public async Task UpdateEmailObjectAsync(MailItem mailItem, string vaultId)
        {
            try
            {
                // Any exception, including from the vault lookup, is logged and swallowed, so the
                // caller gets no signal of failure; `mailItem?.EntryID` keeps the log call working
                // for a null item.
                var vault = await GetVaultAsync(vaultId);
                await EmailProcessingService.UpdateEmailObjectAsync(mailItem, vault);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Updating email object failed, email EntryID = {entryId}.", mailItem?.EntryID);
            }
        }

        public async Task<ShowInVaultsResultModel> TryShowInMFilesAsync(MailItem mailItem, string defaultVaultId = null)
        {
            bool searchedInCategories = false;
            // Category names are matched against vault names, so each category stands for a vault
            // the email was filed to.
            List<string> vaultNames = categoryService.GetMFilesCategories(mailItem);
            if (vaultNames.Count > 0)
            {
                LogHelper.Logger.Info("This email has '{count}' categories.", vaultNames.Count);
                // Only connections whose name equals one of the categories are searched.
                List<MFilesAPI.VaultConnection> suitableVaults = (await vaultConnectionService.GetVaultConnectionsAsync(defaultVaultId))
                    .Where(x => vaultNames.Contains(x.Name)).ToList();
                if (suitableVaults.Count > 0)
                {
                    LogHelper.Logger.Info("{count} vaults were found.", suitableVaults.Count);
                    ShowInVaultsResultModel result = await this.TryShowInVaultsAsync(await mailItem.GetAsync<string>(PropertySchemas.Id), suitableVaults);
                    // `SearchedInCategories` becomes true once at least one named vault was tried,
                    // even when the email was not found there.
                    result.SearchedInCategories = searchedInCategories = true;
                    if (result.Shown)
                    {
                        result.FoundInCategories = true;
                        return result;
                    }
                }
            }

            LogHelper.Logger.Warn("Search in all vaults.");
            // Reached when the mail has no categories, none match a vault, or the named vaults
            // gave no hit.
            ShowInVaultsResultModel defaultVaultSearch = await this.TryShowInDefaultVaultAsync(mailItem);
            // A result marked shown because of an exception names no vault, so it is not tagged.
            if (defaultVaultSearch.Shown && !defaultVaultSearch.HadException)
            {
                LogHelper.Logger.Trace("Email found, re-adding category tag.");
                await this.categoryService.SetMFilesCategoryAsync(mailItem, defaultVaultSearch.FoundInVaultName);
            }
            // Overwrites the flag with whether the category stage actually ran.
            defaultVaultSearch.SearchedInCategories = searchedInCategories;
            return defaultVaultSearch;
        }

        /// <summary>
        /// Tries to open the email in the default vault.
        /// </summary>
        /// <returns>The result with Shown set to false if the email was not shown.</returns>
        private async Task<ShowInVaultsResultModel> TryShowInDefaultVaultAsync(MailItem mailItem)
        {
            // `Shown` starts false and stays false unless a match is opened or the add-in
            // disabling exception occurs.
            ShowInVaultsResultModel result = new ShowInVaultsResultModel();
            try
            {
                var messageId = await mailItem.GetAsync<string>(PropertySchemas.Id);
                // The default vault ID comes from the user settings; when it is blank, no search
                // runs and an empty result is returned.
                var defaultVaultId = Properties.Settings.Default.DefaultVaultId;
                if (!string.IsNullOrWhiteSpace(defaultVaultId))
                {
                    LogHelper.Logger.Info("Searching in default vault.");
                    var vault = await this.GetVaultAsync(defaultVaultId);
                    // Two searches run: the first with the default object type, the second for
                    // documents; an email-type hit is preferred over a document hit.
                    var firstDuplicateCheck = await EmailProcessingService.CheckForDuplicatesAsync(messageId, vault);
                    var secondDuplicateCheck = await EmailProcessingService.CheckForDuplicatesAsync(messageId, vault, MFBuiltInObjectType.MFBuiltInObjectTypeDocument);
                    if (firstDuplicateCheck.hasDuplicate && !String.IsNullOrEmpty(firstDuplicateCheck.duplicatePath))
                    {
                        result.Shown = true;
                        result.FoundInVaultName = vault.Name;
                        WindowsFunctions.OpenUrl(firstDuplicateCheck.duplicatePath);
                    }
                    else if (secondDuplicateCheck.hasDuplicate && !String.IsNullOrEmpty(secondDuplicateCheck.duplicatePath))
                    {
                        result.Shown = true;
                        result.FoundInVaultName = vault.Name;
                        WindowsFunctions.OpenUrl(secondDuplicateCheck.duplicatePath);
                    }
                }
                else
                {
                    logger.Warn("Default vault is not set up.");
                    logger.Info("No default vault is selected. Do not perform search. See: #73528");
                }
            }
            catch (AddinDisablingException exception)
            {
                // This exception is shown to the user in a message box and counts as handled:
                // `Shown` is true and `HadException` tells the caller that no vault was named.
                MessageBox.Show(exception.Message,
                    IxreDex.Resources.IxreDex.MFiles, MessageBoxButtons.OK, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                result.Shown = true;
                result.HadException = true;
            }
            catch (Exception exception)
            {
                // Other errors are logged with `Shown` left as it was, so if opening the path
                // throws after a match, the result still reads shown with `HadException` set.
                logger.Error(exception, "Failed to show an email in M-Files, EntryID = {entryId}.", mailItem?.EntryID);
                result.HadException = true;
            }

            return result;
        }

        private async Task<ShowInVaultsResultModel> TryShowInVaultsAsync(string messageId, List<MFilesAPI.VaultConnection> connections)
        {
            // `CountOfVaults` records how many vaults were candidates, whatever the outcome.
            ShowInVaultsResultModel result = new ShowInVaultsResultModel()
            {
                CountOfVaults = connections.Count
            };
            for (int i = 0; i < connections.Count; i++)
            {
                MFilesAPI.VaultConnection connection = connections[i];
                try
                {
                    IVault vault = await GetVaultAsync(connection.ServerVaultGUID);
                    // Like the default-vault search, each vault is checked for the email type
                    // first and then for documents.
                    var firstDuplicateCheck = await EmailProcessingService.CheckForDuplicatesAsync(messageId, vault);
                    var secondDuplicateCheck = await EmailProcessingService.CheckForDuplicatesAsync(messageId, vault, MFBuiltInObjectType.MFBuiltInObjectTypeDocument);
                    if (firstDuplicateCheck.hasDuplicate && !String.IsNullOrEmpty(firstDuplicateCheck.duplicatePath))
                    {
                        result.Shown = true;
                        // `FoundInVaultNumber` is 1-based while the log uses 0-based `i`; a hit in
                        // the second of three connections stores 2 and logs iteration '1' of '3'.
                        result.FoundInVaultNumber = i + 1;
                        result.FoundInVaultName = vault.Name;
                        LogHelper.Logger.Info("Email was found in iteration '{i}' of '{count}'.", i, connections.Count);
                        WindowsFunctions.OpenUrl(firstDuplicateCheck.duplicatePath);
                        // Stops at the first vault with a match, so later vaults are not queried.
                        break;
                    }
                    else if (secondDuplicateCheck.hasDuplicate && !String.IsNullOrEmpty(secondDuplicateCheck.duplicatePath))
                    {
                        result.Shown = true;
                        result.FoundInVaultNumber = i + 1;
                        result.FoundInVaultName = vault.Name;
                        LogHelper.Logger.Info("Email was found in iteration '{i}' of '{count}'.", i, connections.Count);
                        WindowsFunctions.OpenUrl(secondDuplicateCheck.duplicatePath);
                        break;
                    }
                }
                catch (Exception exception)
                {
                    // A failure in one vault is logged and the loop moves on to the next
                    // connection.
                    logger.Error(exception, "M-Files API: Show object in M-Files failed, vault ID {vaultId}.", connection.ServerVaultGUID);
                }
            }

            return result;
        }
    }
}
