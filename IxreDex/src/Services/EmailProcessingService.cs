/*
 * Files an Outlook mail item into a vault as an email object linked to an email conversation
 * object, and files the mail's attachments as document objects. A caller constructs the service
 * for one mail, awaits InitAsync to build the shared sent and received timestamps, then calls
 * CreateEmailObjectAsync or FileEmailAsync. Filing first finds the conversation by conversation ID
 * or creates one, then builds the email's properties from the shared timestamps, contact and
 * customer lookups, advanced mappings and the filing objects, showing a metadata card when asked
 * or when required properties are missing. The created email is kept in savedEmailInfo so that
 * attachments filed afterwards can refer to it. Static helpers check the vault for duplicates by
 * message ID and later replace a temporary ID with the mail's real ID.
 */
using Microsoft.Office.Interop.Outlook;
using MFilesAPI;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Settings.VaultSettings;
using IxreDex.Shared;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IxreDex.Services
{
    /// <summary>
    /// State gathered while filing is held in instance fields: the timestamps, the cached
    /// addresses, the email number and the saved email. FileEmailAsync builds a separate instance
    /// for each earlier mail rather than reusing this one.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class EmailProcessingService
    {
        #region Private constants

        /// <summary>
        /// Extension given to the temporary file the mail is saved to, and also the extension
        /// recorded for the email's source file.
        /// </summary>
        private const string SaveType = "msg";
        /// <summary>
        /// Outlook format used when the mail is written to disk; it must match SaveType so the
        /// file's extension agrees with its content.
        /// </summary>
        private const OlSaveAsType OutlookSaveType = OlSaveAsType.olMSGUnicode;
        private const string NotInitialized = "EmailProcessingService has not been initialized.";

        /// <summary>
        /// Maximum number of ID characters used in searches. Longer IDs are cut to this length and
        /// matched with StartsWith, so a 150-character ID is searched by its first 100 characters.
        /// </summary>
        public const int MaxTextTypeLength = 100;
        #endregion

        #region Private readonly fields

        private readonly MailItem mailItem;
        private readonly EmailIntegrationSettings filingSettings;
        private readonly FileEmailSetupModel filingOptions;
        private readonly IVault vault;
        private readonly bool allowEmptyIds;
        private readonly ISearchService searchService;

        #endregion

        #region Private fields

        /// <summary>
        /// Filled on first use by SetupContactPersonsAsync or SetupCustomersAsync and then reused
        /// by the other, so the mail's addresses are read only once per instance.
        /// </summary>
        private List<string> allEmailAddresses;
        /// <summary>
        /// Sent and received timestamps built by InitAsync. Every consumer clones this collection
        /// before adding to it, so the shared set stays limited to these two values.
        /// </summary>
        private PropertyValues commonPropertyValues;
        /// <summary>
        /// Set only after the email object is created successfully. AddReferenceToEmailAsync reads
        /// it, so attachments link to the email only when they are filed after
        /// CreateEmailObjectAsync on the same instance.
        /// </summary>
        private ObjectVersionAndProperties savedEmailInfo;
        /// <summary>
        /// Number appended to the email title. It starts at 1, and FindOrCreateConversationAsync
        /// raises it by the count of emails already carrying this conversation ID.
        /// </summary>
        private int emailNumber;
        /// <summary>
        /// Set by InitAsync. The public creation methods throw until it is true, because they clone
        /// commonPropertyValues.
        /// </summary>
        private bool initialized;
        #endregion

        #region Public properties

        public AccessControlList AccessControlList { get; private set; }
        public int Type { get; private set; }

        #endregion

        #region Public constructor

        /// <summary>
        /// Only stores dependencies and prepares the mail. No vault work happens here, so InitAsync
        /// must be awaited before any filing call.
        /// </summary>
        public EmailProcessingService(EmailIntegrationSettings filingSettings, MailItem mailItem, FileEmailSetupModel filingOptions, IVault vault, bool allowEmptyIds = false)
        {
            this.mailItem = mailItem;
            // When SentOn equals DefaultOnSent, SetSentOnValue is called before anything else
            // reads SentOn. Both InitAsync and the earlier-mail date comparison in FileEmailAsync
            // read it.
            if (this.mailItem.SentOn == DefaultOnSent)
            {
                this.mailItem.SetSentOnValue();
            }
            this.filingSettings = filingSettings;
            this.filingOptions = filingOptions;
            this.vault = vault;
            allEmailAddresses = new List<string>();
            // Titles start at "(1)". This value is only raised when an existing conversation is
            // found.
            emailNumber = 1;
            this.allowEmptyIds = allowEmptyIds;
            searchService = new SearchService();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Must complete before any creation method runs. The flag is set only after the timestamps
        /// are built, so a failure here leaves the service unusable.
        /// </summary>
        public async Task InitAsync()
        {
            await SetupCommonPropertyValuesAsync();
            initialized = true;
        }

        /// <summary>
        /// Returns the new email's object ID, or null when the user cancels either the conversation
        /// card or the email card.
        /// </summary>
        public async Task<int?> CreateEmailObjectAsync()
        {
            if (!initialized)
            {
                throw new Exception(NotInitialized);
            }
            logger.Trace("Started filing email.");

            // The conversation is resolved first because the email's properties must contain a
            // lookup to it.
            var (emailConversation, isCancelled) = await FindOrCreateConversationAsync();

            // A cancelled result also covers a vault with no class for the conversation type, so
            // that case returns null without throwing.
            if (isCancelled)
            {
                return null;
            }

            // Reached only when the conversation search or creation produced nothing without a
            // cancel. Filing cannot go on without a conversation to link to.
            if (emailConversation == null && !isCancelled)
            {
                throw new Exception("Email conversation wasn't created, cannot file email");
            }

            var operationResult = await CreateEmailAsync(emailConversation);

            // Failure is reported as an exception, while a cancel is reported as a null result, so
            // callers can tell a user choice from an error.
            if (operationResult.Status == OperationStatus.Failure)
            {
                throw new Exception("Email was not created in the vault. Filing email is failed.");
            }

            if (operationResult.Status == OperationStatus.Cancelled)
            {
                logger.Trace("Email creation was cancelled ");
                return null;
            }

            logger.Trace("Finished filing email.");
            // Storing the result here is what lets CreateAttachmentsAsync add a reference to this
            // email afterwards.
            savedEmailInfo = operationResult.Data;
            // The null-conditional covers a successful result that carries no data, which yields
            // null like a cancel.
            return operationResult.Data?.ObjVer.ObjID.ID;
        }

        /// <summary>
        /// Files the email, then its attachments unless they are filed as versions of other
        /// documents. AutoFileAllReplies marks the mail so that its replies are filed to the same
        /// object; FilePreviousMessages also files the earlier mails of the conversation that the
        /// vault doesn't hold yet.
        /// </summary>
        public async Task FileEmailAsync(bool allowEmptyIds)
        {
            // When the email was not created, neither the reply marking nor the earlier mails are
            // processed.
            if (!await FileEmailWithAttachmentsAsync())
            {
                return;
            }

            // Writes the filing target and the auto-filing flag onto the mail item itself, so the
            // settings travel with the mail.
            if (filingOptions.AutoFileAllReplies)
            {
                await UserPropertiesHelper.SetFilingObjectAsync(mailItem, new SerializableFilingObjectDto(filingOptions.FileToObject) { VaultId = filingOptions.VaultId, DefaultEmailClassId = filingOptions.DefaultEmailClass });
                await UserPropertiesHelper.SetAutoFilingRepliesAsync(mailItem, true);
            }

            if (filingOptions.FilePreviousMessages)
            {
                // The allowEmptyIds argument is passed only to the instances built for earlier
                // mails; this mail uses the value given to the constructor.
                foreach (var previousMail in await mailItem.GetPreviousEmailsFromInboxAndSentFoldersAsync())
                {
                    // Only mails sent before this one, and whose message ID has no match in the
                    // vault, are filed. This keeps a conversation from being filed twice. A mail
                    // with no message ID is never reported as a duplicate.
                    if (previousMail.SentOn < mailItem.SentOn && !(await CheckForDuplicatesAsync(await previousMail.GetMessageIdAsync(), vault)).hasDuplicate)
                    {
                        // Each earlier mail gets its own service, so its title number, cached
                        // addresses and saved email stay separate from this mail's.
                        var previousEmail = new EmailProcessingService(filingSettings, previousMail, filingOptions, vault, allowEmptyIds);
                        await previousEmail.InitAsync();
                        // FileEmailWithAttachmentsAsync is called instead of FileEmailAsync, so
                        // earlier mails are neither marked for auto-filing nor made to search for
                        // their own predecessors.
                        await previousEmail.FileEmailWithAttachmentsAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the email was not created, e.g. cancelled on the metadata card.
        /// </summary>
        private async Task<bool> FileEmailWithAttachmentsAsync()
        {
            // A null ID means the conversation or email card was cancelled, or the conversation
            // class was missing.
            if (await CreateEmailObjectAsync() == null)
            {
                return false;
            }

            // When attachments are filed as versions of existing documents, that path is driven by
            // the caller through the GUID overload of CreateAttachmentAsync.
            if (!filingOptions.FileAttachmentsAsAVersion)
            {
                await CreateAttachmentsAsync();
            }

            return true;
        }

        /// <summary>
        /// Files one attachment as a new document object and returns how many were created (0 or
        /// 1). Unlike CreateAttachmentsAsync, it adds no reference to the email and no filing
        /// objects.
        /// </summary>
        public async Task<int> CreateAttachmentAsync(Attachment attachment)
        {
            if (!initialized)
            {
                throw new Exception(NotInitialized);
            }
            logger.Trace("Started filing attachment as a new object.");

            // Throws when the attachment cannot be saved to disk, instead of skipping it as the
            // batch method does.
            var sourceFiles = await GetAttachmentsSourceObjectFilesAsync(attachment);
            var attachmentsProperties = commonPropertyValues.Clone();

            // Marks the object as single-file, matching the one source file each attachment object
            // gets.
            await UpdateSaveAsSFDAsync(attachmentsProperties);
            await AddDefaultClassAsync(attachmentsProperties, filingSettings.AddIn.DefaultClass);

            var attachmentsSaved = await SaveAttachmentsAsync(sourceFiles, attachmentsProperties);

            logger.Trace("Finished filing attachment as a new object.");
            return attachmentsSaved;
        }

        /// <summary>
        /// Replaces the file content of an existing single-file object, found by its GUID, with
        /// this attachment. The object is checked out, the file is overwritten in place and the
        /// object is checked back in, all inside the retry; a failed attempt undoes its checkout.
        /// </summary>
        public async Task CreateAttachmentAsync(Attachment attachment, string objectGuid)
        {
            if (!initialized)
            {
                throw new Exception(NotInitialized);
            }
            logger.Trace("Started filing attachment as version.");

            // The whole body is retried as a unit, so every attempt saves the attachment again and
            // checks the object out again.
            await RetryHelper.RetryAsync($"Failed creating attachment as a version of object with guid = {objectGuid}", async () =>
            {
                var savePath = await AttachmentHelper.TrySaveAsync(attachment);
                // TrySaveAsync signals failure with an empty path. Throwing here lets the retry
                // attempt the save again.
                if (savePath == string.Empty)
                {
                    throw new SystemException($"Failed to save attachment {attachment.FileName}.");
                }

                var objectId = await Task.Run(() => vault.ObjectOperations.GetObjIDByGUID(objectGuid));
                // Checkout happens outside the try, so if checkout itself fails there is nothing
                // to undo.
                var objVer = await Task.Run(() => vault.ObjectOperations.CheckOut(objectId));
                try
                {
                    // Only objects holding exactly one file can be updated, because it is
                    // otherwise unknown which file the attachment replaces.
                    if (objVer.FilesCount != 1)
                    {
                        throw new SystemException($"Failed to identify which file to update. Object GUID: {objVer.ObjectGUID}");
                    }

                    // Files[1] is the first and only file, since the COM collection is 1-based.
                    // The path points at that specific file version of the checked-out object.
                    var path = await Task.Run(() => vault.ObjectFileOperations.GetPathInDefaultViewEx3(objVer.ObjVer, objVer.Files[1].FileVer, MFLatestSpecificBehavior.MFLatestSpecificBehaviorSpecific, false, false));
                    // Overwrites the object's file content in place with the saved attachment
                    // bytes.
                    await Task.Run(() => File.WriteAllBytes(path, File.ReadAllBytes(savePath)));
                    // A failed check-in is turned into an exception so that the catch below undoes
                    // the checkout before the retry.
                    if (!(await VaultHelpers.TryCheckInAsync(vault, objVer.ObjVer)).Succeeded)
                    {
                        throw new SystemException($"Failed to check in the updated file. Object GUID: {objVer.ObjectGUID}");
                    }
                }
                catch
                {
                    // Releases the checkout on any failure, so the next retry attempt can check
                    // the object out again.
                    await VaultHelpers.TryUndoCheckOutAsync(vault, objVer.ObjVer);
                    throw;
                }
            });

            logger.Trace("Finished filing attachment as version.");
        }

        /// <summary>
        /// Returns how many attachments were saved to disk and how many were created in the vault.
        /// Example: 3 saved and 2 created gives (3, 2). With nothing saved it returns (0, 0) and
        /// touches no vault data.
        /// </summary>
        public async Task<(int available, int filed)> CreateAttachmentsAsync()
        {
            if (!initialized)
            {
                throw new Exception(NotInitialized);
            }
            var attachmentsAvailable = 0;
            var attachmentsFiled = 0;
            logger.Trace("Started filing attachment as a part of email.");

            // Attachments that fail to save are skipped here, so "available" counts only saved
            // files.
            var sourceFiles = await GetAttachmentsSourceObjectFilesAsync();

            if (sourceFiles.Count != 0)
            {
                var attachmentsProperties = commonPropertyValues.Clone();

                await UpdateSaveAsSFDAsync(attachmentsProperties);
                await AddDefaultClassAsync(attachmentsProperties, filingSettings.AddIn.DefaultClass);
                // Adds a lookup to the email only when savedEmailInfo is set, so this should
                // follow CreateEmailObjectAsync on the same instance.
                await AddReferenceToEmailAsync(attachmentsProperties);
                // Filing objects are added after the reference, so the reference is already
                // present and is not overwritten by a filing rule.
                await AddFilingObjectsAsync(attachmentsProperties, filingSettings.AddIn.DefaultClass);
                attachmentsFiled = await SaveAttachmentsAsync(sourceFiles, attachmentsProperties);

                attachmentsAvailable = sourceFiles.Count;
                logger.Trace("Finished filing attachment as a part of email.");
            }

            return (attachmentsAvailable, attachmentsFiled);
        }

        /// <summary>
        /// Looks for non-deleted objects of the given type whose message ID starts with the first
        /// 100 characters of messageId. When one exists, it also returns a client path to a
        /// temporary view listing the matches.
        /// </summary>
        public static async Task<(bool hasDuplicate, string duplicatePath)> CheckForDuplicatesAsync(string messageId, IVault vault, MFBuiltInObjectType objectType = MFBuiltInObjectType.MFBuiltInObjectTypeEmail)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string duplicatePath = null;
            // A blank ID can never be matched, so it is reported as no duplicate with no path.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                return (false, duplicatePath);
            }

            logger.Debug("Checking for duplicates for email (or document msg) with MessageID = {messageId}", messageId);

            var conditions = await CreateSearchByIdConditionsAsync(messageId, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID, vault, (int)objectType);
            var results = await Task.Run(() =>
            {
                // Only the existence of a match matters, so a single result is requested with a
                // 60-second timeout.
                return vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(conditions, MFSearchFlags.MFSearchFlagReturnLatestVisibleVersion, true, 1, 60);
            });

            var found = results.Count > 0;

            if (found)
            {
                // The path may still be null when building the view fails, so a duplicate can be
                // reported without a location.
                duplicatePath = await GetTemporarySearchViewUrlAsync(messageId, vault, objectType);
            }

            stopwatch.Stop();
            logger.Trace("Duplicate check took {elapsed}ms.", stopwatch.ElapsedMilliseconds);

            return (found, duplicatePath);
        }


        /// <summary>
        /// Replaces a temporary ID with the mail's real ID. It first updates every email object
        /// that carries the temporary ID, then fills in a missing conversation ID on the
        /// conversation objects those emails link to. It does nothing when the mail has no
        /// temporary ID or no object matches.
        /// </summary>
        public static async Task UpdateEmailObjectAsync(MailItem mailItem, IVault vault)
        {
            var tempId = await UserPropertiesHelper.GetTempIdAsync(mailItem);
            if (tempId == null)
            {
                return;
            }

            logger.Trace("Updating information on email with temp id = {tempId} started.", tempId);
            // The temporary ID was written into the message ID property by CreateEmailAsync when
            // the mail had no message ID of its own.
            var conditions = await CreateSearchByIdConditionsAsync(tempId.ToString(), (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID, vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail);
            var results = await Task.Run(() => vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagReturnLatestVisibleObject, true));

            if (results.Count == 0)
            {
                return;
            }

            // Each matching object is handled independently. A failed checkout or check-in on one
            // object logs a warning and moves on to the next.
            foreach (ObjectVersion item in results)
            {
                logger.Trace("Updating information on email object with ObjID = {id} started.", item.ObjVer.ObjID.ID);
                var coOperationResult = await VaultHelpers.TryCheckOutAsync(vault, item.ObjVer.ObjID);

                if (!coOperationResult.Succeeded)
                {
                    logger.Warn(
                        @"Unable to check out email object in the vault. 
							Item doesn't have relevant information on it.
							Obj ID = {objId}, vault ID = {vaultId}",
                        item.ObjVer.ObjID.ID,
                        vault.GetGUID());
                    continue;
                }

                var ov = coOperationResult.ObjectVersion;

                // The real ID is read from the mail's Id property schema, replacing the temporary
                // value in the message ID property.
                await Task.Run(async () => vault.ObjectPropertyOperations.SetProperty(
                        ov.ObjVer,
                        await VaultHelpers.CreateBuiltInPropertyValueAsync(
                            vault,
                            MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID,
                            MFDataType.MFDatatypeText,
                            await mailItem.GetAsync<string>(PropertySchemas.Id))));
                logger.Trace("Updating Message Id on email object with  ObjID = {id} completed.", item.ObjVer.ObjID.ID);

                // Writes the mail's conversation ID too, because an email filed with a temporary
                // ID may have had none.
                await Task.Run(async () => vault.ObjectPropertyOperations
                    .SetProperty(
                        ov.ObjVer,
                        await VaultHelpers.CreateBuiltInPropertyValueAsync(
                            vault,
                            MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID,
                            MFDataType.MFDatatypeText, mailItem.ConversationID)));
                logger.Trace("Updating Conversation Id on email object with  ObjID = {id} completed.", item.ObjVer.ObjID.ID);

                // Both property changes are committed together by this check-in. When it fails,
                // the checkout is undone so the object is not left checked out.
                var ciOperationResult = await VaultHelpers.TryCheckInAsync(vault, ov.ObjVer);
                if (!ciOperationResult.Succeeded)
                {
                    logger.Warn(
                        @"Unable to check in email object in the vault. 
							Item doesn't have relevant information on it. 
							Undoing checkout...
							Obj ID = {objId}, vault ID = {vaultId}",
                        item.ObjVer.ObjID.ID,
                        vault.GetGUID());
                    var undoResult = await VaultHelpers.TryUndoCheckOutAsync(vault, ov.ObjVer);
                    if (undoResult)
                    {
                        logger.Warn(
                            @"Email object check out is undone. 
								The item doesn't have relevant information on it. 
								Obj ID = {objId}, vault ID = {vaultId}",
                            item.ObjVer.ObjID.ID,
                            vault.GetGUID());
                    }
                    else
                    {
                        logger.Warn(
                            @"Undoing email object check out has failed. 
								The item can still be checked out and doesn't have relevant information on it.
								Obj ID = {objId}, vault ID = {vaultId}",
                            item.ObjVer.ObjID.ID,
                            vault.GetGUID());
                    }

                    // When check-in fails, the conversation objects are skipped, because the
                    // email's latest properties were not updated.
                    continue;
                }
                else
                {
                    //refresh object version after checkin due to workflows (state change)
                    ov = ciOperationResult.ObjectVersion;
                    logger.Trace("Updating of email object with  ObjID = {id} completed.", item.ObjVer.ObjID.ID);
                }

                // Reloads the email after check-in because the check-in may have changed the
                // object, as the comment above notes.
                var getResults = await Task.Run(() => vault.ObjectOperations.GetLatestObjectVersionAndProperties(ov.ObjVer.ObjID, true, false));
                var conversationPropDefid = await VaultHelpers.GetObjectTypeDefaultPropertyDefinitionIdAsync(vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);
                var conversationPropertyValue = getResults.Properties.SearchForProperty(conversationPropDefid);
                // The email's conversation property is multi-select, so every linked conversation
                // object is checked.
                var conversationPropertyValueLookups = conversationPropertyValue.Value.GetValueAsLookups();
                foreach (Lookup conversationLookup in conversationPropertyValueLookups)
                {
                    // The conversation ObjVer comes straight from the lookup, and its ID is used
                    // for checkout below.
                    var objVer = conversationLookup.GetAsObjVer();

                    PropertyValue conversationIdValue = null;
                    try
                    {
                        // A conversation object without this property throws here. The error is
                        // logged and the value stays null, which leads to the update below.
                        conversationIdValue = await Task.Run(() => vault.ObjectPropertyOperations.GetProperty(objVer, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID));
                        logger.Info("Conversation Object has ID = {id}", conversationIdValue.GetValueAsUnlocalizedText());
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error(ex, "No Conversation ID property found on the conversation object.");
                    }

                    // Only conversations with no conversation ID, or a blank one, are updated.
                    // Conversations that already have one are left unchanged.
                    if (conversationIdValue == null || string.IsNullOrWhiteSpace(conversationIdValue.GetValueAsUnlocalizedText()))
                    {
                        coOperationResult = await VaultHelpers.TryCheckOutAsync(vault, objVer.ObjID);
                        if (!coOperationResult.Succeeded)
                        {
                            logger.Warn(
                                @"Unable to check out email conversation object in the vault. 
									Item doesn't have relevant information on it.
									Obj ID = {objId}, vault ID = {vaultId}",
                                objVer.ID,
                                vault.GetGUID());
                            // This continue moves to the next conversation lookup of the same
                            // email, not to the next email.
                            continue;
                        }

                        var conversationOV = coOperationResult.ObjectVersion;

                        logger.Trace(@"Updating Conversation Id on email conversation object with ObjID = {id} 
									started.", conversationOV.ObjVer.ObjID.ID);

                        // Sets the conversation object's conversation ID to the mail's, so later
                        // searches by conversation ID find it.
                        await Task.Run(async () => vault.ObjectPropertyOperations.SetProperty(
                                conversationOV.ObjVer,
                                await VaultHelpers.CreateBuiltInPropertyValueAsync(
                                    vault,
                                    MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID,
                                    MFDataType.MFDatatypeText,
                                    mailItem.ConversationID)));

                        // Uses the same undo-on-failure handling as the email object above. A
                        // warning is logged either way, and the loop moves on.
                        ciOperationResult = await VaultHelpers.TryCheckInAsync(vault, conversationOV.ObjVer);

                        if (!ciOperationResult.Succeeded)
                        {
                            logger.Warn(
                                @"Unable to check in email conversation object in the vault. 
									Item doesn't have relevant information on it. 
									Undoing checkout...
									Obj ID = {objId}, vault ID = {vaultId}",
                                objVer.ID,
                                vault.GetGUID());
                            var undoResult = await VaultHelpers.TryUndoCheckOutAsync(vault, conversationOV.ObjVer);
                            if (undoResult)
                            {
                                logger.Warn(
                                    @"Email conversation object check out is undone. 
										The item doesn't have relevant information on it. 
										Obj ID = {objId}, vault ID = {vaultId}",
                                    objVer.ID,
                                    vault.GetGUID());
                                continue;
                            }
                            logger.Warn(
                                @"Undoing email conversation object check out has failed. 
										The item can still be checked out and doesn't have relevant information on it.
										Obj ID = {objId}, vault ID = {vaultId}",
                                objVer.ID,
                                vault.GetGUID());
                            continue;
                        }
                        logger
                            .Trace(
                                @"Updating Conversation Id on email conversation object with ObjID = {objId} 
									completed.", conversationOV.ObjVer.ObjID.ID);
                    }

                    conversationIdValue = null;
                }
            }

            logger.Trace("Updating information on email with temp id = {id} finished.", tempId);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Saves every real attachment of the mail to disk and collects them as source files.
        /// Attachments whose save returns an empty path are left out without error.
        /// </summary>
        private async Task<SourceObjectFiles> GetAttachmentsSourceObjectFilesAsync()
        {
            var sourceObjectFiles = new SourceObjectFiles();

            foreach (var attachment in await mailItem.GetRealAttachmentsAsync())
            {
                var savePath = await AttachmentHelper.TrySaveAsync(attachment);
                if (savePath == string.Empty)
                {
                    continue;
                }
                // The title and extension come from the attachment name. For example, "report.pdf"
                // becomes the title "report" with the extension "pdf".
                sourceObjectFiles.AddFile(attachment.GetNameWithoutExtension(), attachment.GetExtension(), savePath);
            }

            return sourceObjectFiles;
        }

        /// <summary>
        /// Single-attachment variant. A failed save throws with the attachment's file name, because
        /// the caller asked for this specific attachment.
        /// </summary>
        private async Task<SourceObjectFiles> GetAttachmentsSourceObjectFilesAsync(Attachment attachment)
        {
            var savePath = await AttachmentHelper.TrySaveAsync(attachment);
            if (savePath == string.Empty)
            {
                throw new SystemException(Resources.IxreDex.FailedToSaveAttachment_Exception + " " + attachment.FileName);
            }

            var sourceObjectFiles = new SourceObjectFiles();
            sourceObjectFiles.AddFile(attachment.GetNameWithoutExtension(), attachment.GetExtension(), savePath);

            return sourceObjectFiles;
        }

        /// <summary>
        /// Creates one document per source file and returns the number created. It either shows
        /// metadata cards, fills in missing required properties with defaults, or creates the
        /// objects silently, depending on the settings.
        /// </summary>
        private async Task<int> SaveAttachmentsAsync(SourceObjectFiles sourceFiles, PropertyValues attachmentsProperties)
        {
            var attachmentsSaved = 0;
            // Makes sure a name property exists, so that later per-file title updates overwrite it
            // instead of adding it again.
            await UpdateNameAndTitleAsync(attachmentsProperties, "dummy");
            // Either setting forces a card for every attachment, whatever the required properties
            // are.
            if (filingSettings.AddIn.AlwaysShowMetadataCardForAttachments || filingOptions.ShowMetadataCardForAttachments)
            {
                attachmentsSaved = await ShowMetadataCardAndSaveAsync(sourceFiles, attachmentsProperties);
            }
            else
            {
                // The check uses the add-in's default class, which becomes 0 when unset, and the
                // property IDs already collected.
                var missingProperties = await GetMissedRequiredProperties(filingSettings.AddIn.DefaultClass.GetValueOrDefault(), attachmentsProperties.GetIds());
                var missingRequiredProperties = missingProperties.Count > 0;

                // When required properties may be ignored, missing ones are filled with defaults
                // only to get the object created, and the real values are applied afterwards.
                if (filingSettings.AddIn.IgnoreReqPropForAttachments)
                {
                    if (missingRequiredProperties)
                    {
                        // The clone is taken after the placeholder name was set, so objects are
                        // first created with the name "dummy". The real title arrives with the
                        // second set of properties.
                        var allProperties = attachmentsProperties.Clone();
                        foreach (var requiredPropertyId in missingProperties)
                        {
                            var requiredProperty = await VaultHelpers
                                .CreateDefaultRequiredPropertyValueAsync(vault, requiredPropertyId);
                            if (requiredProperty != null)
                            {
                                // A required property with no default value is left out of the
                                // creation set.
                                allProperties.Add(-1, requiredProperty);
                            }
                        }

                        foreach (SourceObjectFile sourceFile in sourceFiles)
                        {
                            // The four-argument overload creates with the defaults and then
                            // replaces every property with the base set.
                            if (await CreateSFDAttachmentAsync(attachmentsProperties, allProperties, sourceFile, vault))
                            {
                                attachmentsSaved++;
                            }
                        }
                    }
                    else
                    {
                        foreach (SourceObjectFile sourceFile in sourceFiles)
                        {
                            if (await CreateSFDAttachmentAsync(attachmentsProperties, sourceFile))
                            {
                                attachmentsSaved++;
                            }
                        }
                    }
                }
                else
                {
                    if (missingRequiredProperties)
                    {
                        // Without permission to ignore them, missing required properties mean the
                        // user must supply them through the card.
                        return await ShowMetadataCardAndSaveAsync(sourceFiles, attachmentsProperties);
                    }
                    else
                    {
                        foreach (SourceObjectFile sourceFile in sourceFiles)
                        {
                            if (await CreateSFDAttachmentAsync(attachmentsProperties, sourceFile))
                            {
                                attachmentsSaved++;
                            }
                        }
                    }
                }
            }

            return attachmentsSaved;
        }

        /// <summary>
        /// Shows one card per file until the user picks OK to all, then files the remaining files
        /// with that card's properties and no further cards. Cancel stops at once and returns the
        /// count created so far.
        /// </summary>
        private async Task<int> ShowMetadataCardAndSaveAsync(SourceObjectFiles sourceFiles, PropertyValues attachmentsProperties)
        {
            var attachmentsSaved = 0;
            // The OK-to-all and skip buttons appear only when there is more than one file.
            var multipleAttachments = sourceFiles.Count > 1;
            var continueToShowMetadataCard = true;
            foreach (SourceObjectFile sourceFile in sourceFiles)
            {
                if (continueToShowMetadataCard)
                {
                    // Prefills the card with this file's title, which overwrites the title left by
                    // the previous file.
                    await UpdateNameAndTitleAsync(attachmentsProperties, sourceFile.Title);
                    var creationInfo = GetAttachmentsObjectCreationInfo(sourceFile, multipleAttachments);

                    var metadataCardResult = await Task.Run(() => vault.ObjectOperations.ShowPrefilledNewObjectWindow(ExternalDLLHelper.GetActiveWindow(), MFObjectWindowMode.MFObjectWindowModeCreateDetached, creationInfo, attachmentsProperties, null));

                    // A null card result leaves this file unfiled and goes on to the next one.
                    if (metadataCardResult == null)
                    {
                        continue;
                    }

                    switch (metadataCardResult.Result)
                    {
                        // Skips only the current file. The next file still gets its own card,
                        // because the flag is unchanged.
                        case MFObjectWindowResultCode.MFObjectWindowResultCodeSkipRemaining:
                            continue;
                        case MFObjectWindowResultCode.MFObjectWindowResultCodeCancel:
                            // cancel and bail
                            return attachmentsSaved;
                        // Uses the properties returned by the card for this file only. The next
                        // card is prefilled from the original set again.
                        case MFObjectWindowResultCode.MFObjectWindowResultCodeDefault:
                            if (await CreateSFDAttachmentAsync(metadataCardResult.Properties, sourceFile))
                            {
                                attachmentsSaved++;
                            }
                            break;
                        // Later files reuse the properties from this card, with only the title
                        // replaced per file by CreateSFDAttachmentAsync.
                        case MFObjectWindowResultCode.MFObjectWindowResultCodeOKToAll:
                            continueToShowMetadataCard = false;
                            attachmentsProperties = metadataCardResult.Properties;
                            if (await CreateSFDAttachmentAsync(attachmentsProperties, sourceFile))
                            {
                                attachmentsSaved++;
                            }
                            break;
                        default:
                            // can't happen
                            return attachmentsSaved;
                    }
                }
                else
                {
                    if (await CreateSFDAttachmentAsync(attachmentsProperties, sourceFile))
                    {
                        attachmentsSaved++;
                    }
                }
            }

            return attachmentsSaved;
        }

        /// <summary>
        /// Returns the IDs of the class's required properties that are absent from the given IDs.
        /// For example, with required {0, 100, 1020} and present {0, 100} it returns [1020]. A
        /// class that cannot be found throws.
        /// </summary>
        private async Task<List<int>> GetMissedRequiredProperties(int classId, List<int> propertiesDefIds)
        {
            var selectedClass = await ClassOperationsHelper.GetObjectClassAsync(vault, classId) ?? throw new Exception(string.Format(Resources.IxreDex.ClassNotFound_Notification, classId));
            await ClassOperationsHelper.GetAllPropertyDefsAsync(vault);

            return selectedClass.RequiredProperties.Where(x => !propertiesDefIds.Contains(x)).ToList();
        }

        /// <summary>
        /// Creates one single-file document from the given properties, with this file's title
        /// written into them first. Because the title is changed on the shared collection, the
        /// caller's properties keep the last file's title.
        /// </summary>
        private async Task<bool> CreateSFDAttachmentAsync(PropertyValues properties, SourceObjectFile file)
        {
            await UpdateNameAndTitleAsync(properties, file.Title);
            var fileCollection = new SourceObjectFiles();
            fileCollection.Add(-1, file);

            var createdSuccessfully = false;
            // createdSuccessfully turns true only when the creation call returns inside the retry.
            // That flag, not the retry, decides the returned value and the logged wording.
            await RetryHelper.RetryAsync("Creation of an attachment failed.", async () =>
            {
                // The document object type is passed, and the new object is created as single-file
                // and checked in.
                await Task.Run(() => vault.ObjectOperations.CreateNewObjectEx((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, properties, fileCollection, true, true, null));
                createdSuccessfully = true;
            });

            var successWording = createdSuccessfully ? "succeeded" : "failed";
            var messageId = await mailItem.GetMessageIdAsync();
            logger.Debug("Attachment filing {successWording} for email with ID = {messageId}", successWording, messageId);
            logger.Debug("Attachment data:\n{properties}", properties.FormatToString());

            return createdSuccessfully;
        }

        /// <summary>
        /// Creates the document with allProperties, which include defaults for missing required
        /// properties, and then replaces its properties with the base set. The object therefore
        /// ends up with the user-facing values while still passing the required-property check at
        /// creation.
        /// </summary>
        private async Task<bool> CreateSFDAttachmentAsync(PropertyValues properties, PropertyValues allProperties, SourceObjectFile file, IVault vault)
        {
            await UpdateNameAndTitleAsync(properties, file.Title);
            var fileCollection = new SourceObjectFiles();
            fileCollection.Add(-1, file);

            var createdSuccessfully = false;
            await RetryHelper.RetryAsync("Creation of an attachment with ignored required properties failed.", async () =>
            {
                logger.Trace("Creating new object version for attachment.");

                // allProperties still holds the placeholder name, because the title update above
                // changed only the base properties.
                var attachmentObjVer = await Task.Run(() => vault.ObjectOperations.CreateNewObjectEx((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, allProperties, fileCollection, true, true, null));

                logger.Trace("Object version created for attachment.");
                logger.Trace("Settings the properties for the attachment.");

                // Both flags passed here are true. The base properties, which carry the real
                // title, become the object's properties.
                await Task.Run(() => vault.ObjectPropertyOperations.SetAllPropertiesEx(attachmentObjVer.ObjVer, true, true, properties));

                logger.Trace("Properties set.");
                createdSuccessfully = true;
            });

            var successWording = createdSuccessfully ? "succeeded" : "failed";
            var messageId = await mailItem.GetMessageIdAsync();
            logger.Debug("Attachment filing {successWording} for email with ID = {messageId}", successWording, messageId);
            logger.Debug("Attachment data:\n{properties}", properties.FormatToString());

            return createdSuccessfully;
        }

        /// <summary>
        /// Adds a multi-select lookup from the attachment to the saved email, using the email
        /// type's default property definition. It adds nothing when no email has been saved on this
        /// instance.
        /// </summary>
        private async Task AddReferenceToEmailAsync(PropertyValues attachmentsProperties)
        {
            if (savedEmailInfo == null)
            {
                return;
            }
            var propertyDefinitionId = await VaultHelpers.GetObjectTypeDefaultPropertyDefinitionIdAsync(vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail);
            attachmentsProperties.Add(-1, await VaultHelpers.CreatePropertyValueAsync(vault, propertyDefinitionId, MFDataType.MFDatatypeMultiSelectLookup, new[] { savedEmailInfo.ObjVer.ID }));
        }

        /// <summary>
        /// Card setup for one attachment. The object type is the document type with its flag set to
        /// true, and the file is attached so it shows on the card.
        /// </summary>
        private ObjectCreationInfo GetAttachmentsObjectCreationInfo(SourceObjectFile sourceObjectFile, bool showOkToAll)
        {
            var title = new TypedValue();
            title.SetValue(MFDataType.MFDatatypeText, sourceObjectFile.Title);
            var sourceObjectFiles = new SourceObjectFiles();
            sourceObjectFiles.Add(-1, sourceObjectFile);
            var result = new ObjectCreationInfo();
            result.SetTitle(title, true);
            result.SetObjectType((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument, true);
            result.SetSourceFiles(sourceObjectFiles);
            // Both extra buttons are tied to the same flag, so they appear together only when
            // several attachments are filed.
            result.OkToAllButtonVisible = showOkToAll;
            result.SkipThisButtonVisible = showOkToAll;

            return result;
        }

        /// <summary>
        /// Card setup for a conversation object. It carries only a title and a type, with no source
        /// files, and neither extra button.
        /// </summary>
        private ObjectCreationInfo GetAttachmentsObjectCreationInfo(string title, MFBuiltInObjectType objectTypeId)
        {
            var titleValue = new TypedValue();
            titleValue.SetValue(MFDataType.MFDatatypeText, title);
            var result = new ObjectCreationInfo();
            result.SetTitle(titleValue, true);
            result.SetObjectType((int)objectTypeId, false);
            result.OkToAllButtonVisible = false;
            result.SkipThisButtonVisible = false;

            return result;
        }

        /// <summary>
        /// Card setup for the email object. The title is taken from the first source file.
        /// </summary>
        private ObjectCreationInfo GetAttachmentsObjectCreationInfo(MFBuiltInObjectType objectTypeId, SourceObjectFiles sourceObjectFiles)
        {
            var title = new TypedValue();
            // Index 1 is the first element of the 1-based COM collection, so at least one source
            // file is required.
            title.SetValue(MFDataType.MFDatatypeText, sourceObjectFiles[1].Title);
            var result = new ObjectCreationInfo();
            result.SetTitle(title, true);
            result.SetObjectType((int)objectTypeId, false);
            result.SetSourceFiles(sourceObjectFiles);
            result.OkToAllButtonVisible = false;
            result.SkipThisButtonVisible = false;

            return result;
        }

        /// <summary>
        /// Builds the email's full property set, shows a card when needed, and creates the email
        /// from the mail saved as an .msg file. It returns Failure without a conversation,
        /// Cancelled when the card is cancelled, and Success with the new object otherwise. Vault
        /// errors are logged and rethrown.
        /// </summary>
        private async Task<OperationResult<ObjectVersionAndProperties>> CreateEmailAsync(ObjectVersionAndProperties emailConversation)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            if (emailConversation == null)
            {
                return new OperationResult<ObjectVersionAndProperties>(null, OperationStatus.Failure);
            }
            // The clone keeps the shared timestamps unchanged for the attachments that are filed
            // later.
            var emailProperties = commonPropertyValues.Clone();
            var messageId = await mailItem.GetMessageIdAsync();
            // For example, subject "Budget" with emailNumber 3 gives the title "Budget (3)".
            var title = $"{mailItem.Subject} ({emailNumber})";

            await AddConversationLinkAsync(emailConversation, emailProperties);
            await UpdateNameAndTitleAsync(emailProperties, title);
            await AddDefaultClassAsync(emailProperties, filingOptions.DefaultEmailClass);
            // General and advanced properties are added before the filing objects. AddFilingObject
            // skips property IDs that are already present, so values set here win over values
            // copied from the filing object.
            await SetupGeneralPropertiesAsync(emailProperties);
            await SetupAdvancedPropertiesAsync(emailProperties);

            // When the mail has no message ID, its temporary ID stands in, and
            // UpdateEmailObjectAsync later replaces it with the real ID.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                var tempId = await UserPropertiesHelper.GetTempIdAsync(mailItem);
                if (tempId == null && !allowEmptyIds)
                {
                    throw new Exception("No id found on an email, cannot create item.");
                }
                // The empty string is reached only when allowEmptyIds is true and there is no
                // temporary ID.
                messageId = tempId?.ToString() ?? string.Empty;
            }

            // The ID property is added even when it is empty, so a later duplicate check by
            // message ID will not match this object.
            await AddIDPropertyAsync(emailProperties, MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID, messageId, vault);
            var conversationId = await mailItem.GetConversationIdAsync();
            if (!string.IsNullOrWhiteSpace(conversationId))
            {
                await AddIDPropertyAsync(emailProperties, MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID, conversationId, vault);
            }
            await AddFilingObjectsAsync(emailProperties, filingOptions.DefaultEmailClass);

            logger.Debug("Creating Email object with next properties:\n{properties}", emailProperties.FormatToString());
            // The mail is saved to disk before the try, so a save failure is not logged as a
            // creation failure.
            var sourceFiles = await GetEmailSourceObjectFilesAsync(title);

            try
            {
                // DefaultEmailClass must have a value here, because .Value on an empty nullable
                // throws.
                var missingProperties = await GetMissedRequiredProperties(filingOptions.DefaultEmailClass.Value, emailProperties.GetIds());
                var missingRequiredProperties = missingProperties.Count > 0;
                // The card is shown when the option asks for it or when required properties are
                // missing, so that the user can fill them in.
                if (filingOptions.ShowMetadataCardForEmail || missingRequiredProperties)
                {
                    var creationInfo = GetAttachmentsObjectCreationInfo(MFBuiltInObjectType.MFBuiltInObjectTypeEmail, sourceFiles);
                    var metadataCardResult = await Task.Run(() => vault.ObjectOperations.ShowPrefilledNewObjectWindow(ExternalDLLHelper.GetActiveWindow(), MFObjectWindowMode.MFObjectWindowModeCreateDetached, creationInfo, emailProperties, null));

                    // A null result does not stop creation; the prefilled properties are used
                    // unchanged.
                    if (metadataCardResult == null)
                    {
                        logger.Warn(@"Unexpected null results after displaying metadatacard for Email with 
								Message ID = {messageId}", messageId);
                    }
                    else
                    {
                        switch (metadataCardResult.Result)
                        {
                            case MFObjectWindowResultCode.MFObjectWindowResultCodeOKToAll:
                            //intentional fall through
                            case MFObjectWindowResultCode.MFObjectWindowResultCodeSkipRemaining:
                                //should never appear as we do not specify these button per the options set
                                break;
                            case MFObjectWindowResultCode.MFObjectWindowResultCodeDefault:
                                logger.Info(@"Showed the metadata card successfully for Email with Message ID = 
									{messageId}", messageId);
                                // The card's properties replace the built set entirely, including
                                // any changes the user made.
                                emailProperties = metadataCardResult.Properties;
                                break;
                            case MFObjectWindowResultCode.MFObjectWindowResultCodeCancel:
                                logger.Info("Creation of Email with Message ID = {messageId} has been canceled.", messageId);
                                return new OperationResult<ObjectVersionAndProperties>(null, OperationStatus.Cancelled);
                        }
                    }
                }

                // The email is created as a multi-file object (the flag is false) and checked in,
                // with the saved .msg as its file.
                var result = await Task.Run(() => vault.ObjectOperations.CreateNewObjectEx(
                    (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail, emailProperties, sourceFiles, false, true, null));

                return new OperationResult<ObjectVersionAndProperties>(result, OperationStatus.Success);
            }
            catch
            {
                logger.Debug("Creation of email object with Message ID = {messageId} failed.", messageId);
                throw;
            }
            finally
            {
                stopwatch.Stop();
                logger.Trace("Filing took {elapse}ms.", stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Adds a multi-select lookup from the email to the conversation object, using the
        /// conversation type's default property definition. The mail subject is used as the display
        /// value.
        /// </summary>
        private async Task AddConversationLinkAsync(ObjectVersionAndProperties emailConversation, PropertyValues emailProperties)
        {
            var conversationPropDefid = await VaultHelpers
                .GetObjectTypeDefaultPropertyDefinitionIdAsync(vault, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);

            var conversationLookup = new Lookup
            {
                DisplayValue = mailItem.Subject,
                Item = emailConversation.ObjVer.ID,
                Version = -1
            };

            var conversationLookups = new Lookups();
            conversationLookups.Add(-1, conversationLookup);
            emailProperties.Add(-1, await VaultHelpers
                .CreatePropertyValueAsync(
                    vault,
                    conversationPropDefid,
                    MFDataType.MFDatatypeMultiSelectLookup,
                    conversationLookups));
        }

        /// <summary>
        /// Applies the primary filing object and then the optional additional one. The additional
        /// one is used only when both its ID and its type are set, and it cannot overwrite
        /// properties already filled by the primary one.
        /// </summary>
        private async Task AddFilingObjectsAsync(PropertyValues properties, int? defaultClassId)
        {
            await AddFilingObject(
                 properties,
                 defaultClassId,
                 filingOptions.FileToObject.ObjectTypeId,
                 filingOptions.FileToObject.Name,
                 filingOptions.FileToObject.Id
                 );
            if (filingOptions.FileToObject.AdditionalFilingObjectId != null &&
                    filingOptions.FileToObject.AdditionalFilingObjectTypeId != null)
            {
                await AddFilingObject(
                    properties,
                    defaultClassId,
                    filingOptions.FileToObject.AdditionalFilingObjectTypeId.Value,
                    filingOptions.FileToObject.AdditionalFilingObjectName,
                    filingOptions.FileToObject.AdditionalFilingObjectId.Value
                    );
            }
        }

        /// <summary>
        /// Sets the email's properties that point to the filing object, then copies onto the email
        /// the related lookups the filing object itself holds, for other configured object types.
        /// Each value is added only when no value for that property exists yet and the target value
        /// list accepts it. Example: filing to an object of type 101 whose property 1100 points to
        /// type 102 makes the email take that 1100 value, if the email's class has 1100 and accepts
        /// it.
        /// </summary>
        private async Task AddFilingObject(PropertyValues emailProperties, int? defaultClassId, int objectTypeId, string filingObjectName, int filingObjectId)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var filingObjectLookup = new Lookup
            {
                DisplayValue = filingObjectName,
                Item = filingObjectId,
                Version = -1
            };

            var lookups = new Lookups();
            lookups.Add(-1, filingObjectLookup);

            //dict of value list with properties with this value as default lookup/mslookup
            var propertyIdsByDataType = await VaultHelpers.GetObjectTypePropertyDefinitionIdByClassAsync(vault, defaultClassId, objectTypeId);

            // An empty map is only logged. The second stage below still runs, because it works
            // from the filing object's own class.
            if (!propertyIdsByDataType.Any())
            {
                logger.Trace("Object type properties was empty. objectTypeId={objectTypeId}", objectTypeId);
            }

            // Only lookup and multi-select lookup properties are handled. Other data types in the
            // map are ignored.
            foreach (var property in propertyIdsByDataType) //lookup property definition foreign key of value list
            {
                // Multi-select properties get the one-item Lookups collection, while single
                // lookups below get the bare Lookup.
                if (property.Key == MFDataType.MFDatatypeMultiSelectLookup)
                {
                    foreach (var propertyId in property.Value)
                    {
                        //do not replace non-empty map properties with auto file rule
                        if (emailProperties.SearchForPropertyLocal(propertyId) != null)
                        {
                            continue;
                        }

                        //check if object with given object id and type is in value list
                        //for this property (perfom check per property)
                        if (!await searchService.IsValueInValueList(vault, filingObjectId, objectTypeId, propertyId))
                        {
                            continue;
                        }

                        // The same Lookups object is shared by every multi-select property added
                        // here.
                        emailProperties.Add(
                            -1,
                            await VaultHelpers.CreatePropertyValueAsync(vault, propertyId, property.Key, lookups));
                    }
                    continue;
                }
                if (property.Key == MFDataType.MFDatatypeLookup)
                {
                    foreach (var propertyId in property.Value)
                    {
                        //do not replace non-empty map properties with auto file rule
                        if (emailProperties.SearchForPropertyLocal(propertyId) != null)
                        {
                            continue;
                        }

                        //check if object with given object id and type is in value list
                        //for this property (perfom check per property)
                        if (!await searchService.IsValueInValueList(vault, filingObjectId, objectTypeId, propertyId))
                        {
                            continue;
                        }
                        emailProperties.Add(-1, await VaultHelpers
                            .CreatePropertyValueAsync(
                                vault,
                                propertyId,
                                property.Key,
                                filingObjectLookup));
                    }
                }
            }

            // get all filing object properties
            ObjID filingObjId = new ObjIDClass
            {
                ID = filingObjectId,
                Type = objectTypeId
            };

            // Loads the filing object's latest properties, because its class and lookup values
            // drive the second stage.
            var ovaps = await Task
                .Run(
                    () => vault.ObjectOperations
                        .GetLatestObjectVersionAndProperties(filingObjId, true, false));
            // The class property is read with Value and no null check, so the filing object must
            // have a class.
            var classId = ovaps.Properties.SearchForPropertyLocal((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass).Value.GetLookupID();
            var objectClass = await ClassOperationsHelper.GetObjectClassAsync(vault, classId);
            // The filing object's own type is removed, so only lookups to other configured object
            // types are copied.
            var objectTypeIdsLeft = filingSettings.AddIn.GetAllObjectTypes();
            objectTypeIdsLeft.Remove(objectTypeId);

            foreach (var classProperty in objectClass.ClassProperties)
            {
                // The class property must be normal-update, not already set on the email, and
                // point to one of the remaining configured types.
                if (classProperty.UpdateType != MFUpdateType.MFUpdateTypeNormal ||
                    emailProperties.SearchForPropertyLocal(classProperty.Id) != null ||
                    !objectTypeIdsLeft.Contains(classProperty.ValueListId))
                {
                    continue;
                }

                // Looks up which of the email class's properties point to the type this class
                // property refers to.
                var filingObjectPropertyToItemType = await VaultHelpers.GetObjectTypePropertyDefinitionIdByClassAsync(vault, defaultClassId, classProperty.ValueListId);
                if (!filingObjectPropertyToItemType.Any())
                {
                    logger.Trace("Object type properties was empty.");
                }

                foreach (var property in filingObjectPropertyToItemType)
                {
                    foreach (var propertyId in property.Value)
                    {
                        if (emailProperties.SearchForPropertyLocal(propertyId) != null)
                        {
                            continue;
                        }
                        PropertyValue filingObjectProperty = null;
                        // Searches the filing object's properties by the email property's ID, not
                        // by the class property's ID, so a value is copied only when both use the
                        // same property definition.
                        foreach (PropertyValue filingObjectPropertyInner in ovaps.Properties)
                        {
                            if (filingObjectPropertyInner.PropertyDef != propertyId)
                            {
                                continue;
                            }

                            filingObjectProperty = filingObjectPropertyInner;
                            break;
                        }
                        if (filingObjectProperty == null)
                        {
                            continue;
                        }
                        // Multi-select values are filtered item by item and then written as a new
                        // property value. A single lookup is copied as it stands once its item
                        // passes.
                        if (property.Key == MFDataType.MFDatatypeMultiSelectLookup)
                        {
                            if (!filingObjectProperty.TryGetValueAsLookups(out Lookups lookupsValue))
                            {
                                continue;
                            }

                            var lookupsAfterFilter = new Lookups();
                            foreach (Lookup lookupValue in lookupsValue)
                            {
                                // Only lookup values that the email's property can take are kept.
                                // When none pass, no property is added.
                                if (!await searchService.IsValueInValueList(vault, lookupValue.Item, classProperty.ValueListId, propertyId))
                                {
                                    continue;
                                }
                                lookupsAfterFilter.Add(-1, lookupValue);
                            }

                            // When no lookup item passes the value-list check, the property is
                            // left unset.
                            if (lookupsAfterFilter.Count <= 0)
                            {
                                continue;
                            }

                            var filteredPropertyValue = new PropertyValue
                            {
                                PropertyDef = filingObjectProperty.PropertyDef
                            };
                            filteredPropertyValue.TypedValue.SetValueToMultiSelectLookup(lookupsAfterFilter);

                            emailProperties.Add(-1, filteredPropertyValue);
                            continue;
                        }
                        //MFDatatypeLookup
                        if (property.Key != MFDataType.MFDatatypeLookup || !filingObjectProperty.TryGetValueAsLookup(out Lookup lookup))
                        {
                            continue;
                        }

                        if (!await searchService.IsValueInValueList(vault, lookup.Item, classProperty.ValueListId, propertyId))
                        {
                            continue;
                        }

                        // Adds the filing object's own PropertyValue instance instead of a copy.
                        emailProperties.Add(-1, filingObjectProperty);
                    }
                }
            }

            stopwatch.Stop();
            logger.Trace("Adding filing objects took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns the conversation object for the mail's conversation ID, creating it when none
        /// exists. The flag is true when the user cancels the card or when no conversation class
        /// exists. When the conversation exists, it also advances emailNumber.
        /// </summary>
        private async Task<(ObjectVersionAndProperties conversationOvap, bool cancelled)> FindOrCreateConversationAsync()
        {
            var conversationId = await mailItem.GetConversationIdAsync();
            try
            {
                logger.Debug("Searching for Email Conversation with ID = {conversationId}", conversationId);
                // A blank conversation ID yields no search conditions and empty results, so a new
                // conversation without a conversation ID is created each time.
                var results = await FindObjectsByIdAsync(conversationId, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID, (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);
                var searchResults = results.GetAsObjectVersions();
                if (searchResults.Count == 0)
                {
                    logger.Trace("Conversation object in the vault is not found");
                    var properties = commonPropertyValues.Clone();
                    logger.Trace("Set Subject as a Name for the object");
                    await UpdateNameAndTitleAsync(properties, mailItem.Subject);
                    logger.Trace("Search a class for EmailConversation object type");
                    var conversationClass = await ClassOperationsHelper
                        .GetObjectClassByObjectTypeAsync(
                            vault,
                            (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);
                    // A missing class is reported as cancelled rather than as an error, so
                    // CreateEmailObjectAsync returns null without throwing.
                    if (conversationClass == null)
                    {
                        logger.Error("Cannot create conversation. EmailConversation object type is not found.");
                        return (null, true);
                    }
                    logger.Debug("Add class to the object ClassId={classId}", conversationClass.Id);
                    await AddDefaultClassAsync(properties, conversationClass.Id);
                    logger.Trace("Add conversation Id if it's not null or empty");
                    if (!string.IsNullOrWhiteSpace(conversationId))
                    {
                        await AddIDPropertyAsync(
                            properties,
                            MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID,
                            conversationId,
                            vault);
                    }

                    // Filing objects are matched against the conversation class, so the
                    // conversation gets the same filing links as the email.
                    await AddFilingObjectsAsync(properties, conversationClass.Id);

                    logger.Trace("Get missing required properties");
                    var missingProperties = await GetMissedRequiredProperties(conversationClass.Id, properties.GetIds());
                    var missingRequiredProperties = missingProperties.Count > 0;
                    // Uses the email's card option for the conversation too, plus the
                    // missing-required-property rule.
                    if (filingOptions.ShowMetadataCardForEmail || missingRequiredProperties)
                    {
                        logger.Trace("Setup and display the card");
                        var creationInfo = GetAttachmentsObjectCreationInfo(
                            mailItem.Subject,
                            MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation);

                        var metadataCardResult = await Task.Run(() => vault.ObjectOperations.ShowPrefilledNewObjectWindow(ExternalDLLHelper.GetActiveWindow(), MFObjectWindowMode.MFObjectWindowModeCreateDetached, creationInfo, properties, null));

                        if (metadataCardResult == null)
                        {
                            logger.Warn("Unexpected null results after displaying metadatacard for Email Conversation with ID = {conversationId}", conversationId);
                        }
                        else
                        {
                            switch (metadataCardResult.Result)
                            {
                                case MFObjectWindowResultCode.MFObjectWindowResultCodeDefault:
                                    logger.Info(@"Showed the metadata card successfully for Email Conversation 
											with ID = {conversationId}", conversationId);
                                    // The user's edits replace the prefilled conversation
                                    // properties.
                                    properties = metadataCardResult.Properties;
                                    break;
                                case MFObjectWindowResultCode.MFObjectWindowResultCodeCancel:
                                    logger.Info(@"Creation of Email Conversation ID = {conversationId} and subsequent 
											email has been canceled.", conversationId);
                                    return (null, true);
                                case MFObjectWindowResultCode.MFObjectWindowResultCodeOKToAll:
                                //intentional fall through
                                case MFObjectWindowResultCode.MFObjectWindowResultCodeSkipRemaining:
                                // Any other result keeps the prefilled properties, and creation
                                // goes ahead.
                                default:
                                    logger.Warn("These results ideally should never happen but if they do then skip");
                                    break;
                            }
                        }
                    }

                    logger.Debug("Email Conversation with ID = {conversationId} not found.", conversationId);
                    logger.Debug("Creating Email Conversation objects with the next properties:\n{properties}", properties.FormatToString());
                    // The conversation has no files, so the multi-file flag is false, and it is
                    // checked in.
                    return (
                        await Task.Run(() => vault.ObjectOperations
                            .CreateNewObjectEx(
                                (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmailConversation,
                                properties,
                                null, false, true, null)), false);
                }

                logger.Trace("Setup email number to be used in the email name");
                var currentMailNumber = emailNumber;
                // Counts existing email objects with this conversation ID, because the lookup's
                // default object type is the email type.
                var searchResult = await FindObjectsByIdAsync(conversationId, (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefConversationID);
                // For example, with two emails already filed, 1 + 2 gives 3, and the new title
                // ends with "(3)". Calling this again on the same instance would add the count
                // again.
                emailNumber = currentMailNumber + searchResult.Count;

                logger.Debug("Email Conversation with ID = {conversationId} is found.", conversationId);
                // Index 1 is the first search result in the 1-based collection. Its latest version
                // and properties are loaded.
                return (await Task.Run(() => vault.ObjectOperations
                        .GetLatestObjectVersionAndProperties(
                            searchResults[1].ObjVer.ObjID,
                            true,
                            false)), false);
            }
            catch
            {
                logger.Warn("Creation of email conversation object with ID = {conversationId} failed.", conversationId ?? string.Empty);
                throw;
            }
        }

        /// <summary>
        /// Saves the mail as a Unicode .msg file under a new GUID name in the temp folder, and
        /// wraps it as the email's single source file titled with the email title.
        /// </summary>
        private async Task<SourceObjectFiles> GetEmailSourceObjectFilesAsync(string title)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var sourceObjectFiles = new SourceObjectFiles();
            var emailPath = $"{Path.GetTempPath()}{Guid.NewGuid()}.{SaveType}";

            await Task.Run(() => mailItem.SaveAs(emailPath, OutlookSaveType));

            // The extension passed here is SaveType, so the file in the vault gets the .msg
            // extension that matches its saved format.
            sourceObjectFiles.AddFile(title, SaveType, emailPath);
            stopwatch.Stop();
            logger.Trace("Creating source files took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
            return sourceObjectFiles;
        }

        /// <summary>
        /// Adds each value from the advanced mapping settings, but skips values that could not be
        /// built and property IDs that are already present. Earlier values are never replaced.
        /// </summary>
        private async Task SetupAdvancedPropertiesAsync(PropertyValues propertyValues)
        {
            var advancedPropertyList =
                await filingSettings.Advanced.GetDataForEmailPropertyValuesAsync(mailItem, vault);
            foreach (var advancedProperty in advancedPropertyList)
            {
                var propertyValue = await VaultHelpers
                    .CreatePropertyValueAsync(
                        vault,
                        advancedProperty.PropertyDefinitionId,
                        advancedProperty.DataType,
                        advancedProperty.Value);
                if (propertyValue != null && propertyValues.SearchForPropertyLocal(advancedProperty.PropertyDefinitionId) == null)
                {
                    propertyValues.Add(-1, propertyValue);
                }
            }
        }

        /// <summary>
        /// Creates a temporary search view that lists non-deleted objects of the given type whose
        /// message ID starts with the first 100 characters of the ID, and returns its location in
        /// the client. Any failure is logged and yields null.
        /// </summary>
        private static async Task<string> GetTemporarySearchViewUrlAsync(string messageId,
                                                                        IVault vault,
                                                                        MFBuiltInObjectType objectType)
        {
            try
            {
                // The current time plus a new GUID gives each view a unique name, so repeated
                // checks do not clash.
                View tempView = new ViewClass
                {
                    Name = $"{DateTime.Now}-{Guid.NewGuid()}"
                };

                SearchCriteria searchCriteria = new SearchCriteriaClass();

                searchCriteria.FirstCondition = VaultHelpers.CreateSearchConditionEx(MFConditionType.MFConditionTypeEqual,
                                                                                     MFStatusType.MFStatusTypeDeleted,
                                                                                     MFDataType.MFDatatypeBoolean,
                                                                                     false);

                // The same truncation as CreateSearchByIdConditionsAsync keeps the view consistent
                // with the search that found the duplicate.
                var lengthLimitedMessageId =
                    messageId.Length > MaxTextTypeLength ? messageId.Substring(0, MaxTextTypeLength) : messageId;
                searchCriteria.SecondCondition = VaultHelpers.CreateSearchConditionEx(MFConditionType.MFConditionTypeStartsWith,
                                                                                     (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID,
                                                                                     MFDataType.MFDatatypeText,
                                                                                     lengthLimitedMessageId);

                searchCriteria.ObjectTypeCondition = VaultHelpers.CreateSearchConditionEx(MFConditionType.MFConditionTypeEqual,
                                                                                      MFStatusType.MFStatusTypeObjectTypeID,
                                                                                      MFDataType.MFDatatypeLookup,
                                                                                      objectType);

                searchCriteria.ExpandUI = false;
                searchCriteria.SearchFlags = MFSearchFlags.MFSearchFlagNone;
                searchCriteria.FullTextSearchFlags = MFFullTextSearchFlags.MFFullTextSearchFlagAfterConfigureLastUsed |
                                                        MFFullTextSearchFlags.MFFullTextSearchFlagMetadata;

                var resultView = await Task.Run(() => vault.ViewOperations.AddTemporarySearchViewEx(tempView, searchCriteria, true));

                // The view's ID from the add call is turned into a client location. That location
                // is the duplicate path returned to the caller.
                return await Task.Run(() => vault.ViewOperations.GetViewLocationInClient(resultView.ID, true));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to resolve path of duplicate: {error}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs the ID search for the latest visible objects. When the ID is blank, it returns
        /// empty results rather than running a search with no conditions.
        /// </summary>
        private async Task<ObjectSearchResults> FindObjectsByIdAsync(string id, int definitionId = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefMessageID, int objectType = (int)MFBuiltInObjectType.MFBuiltInObjectTypeEmail)
        {
            var conditions = await CreateSearchByIdConditionsAsync(id, definitionId, vault, objectType);
            if (conditions.Count == 0)
            {
                return new ObjectSearchResults();
            }

            return await Task.Run(() => vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagReturnLatestVisibleObject, true));
        }

        /// <summary>
        /// Builds conditions for a StartsWith match on the first 100 characters of the ID,
        /// excluding deleted objects. A blank ID gives an empty collection.
        /// </summary>
        private static async Task<SearchConditions> CreateSearchByIdConditionsAsync(string id, int definitionId, IVault vault, int objectType)
        {
            var conditions = new SearchConditions();
            if (string.IsNullOrWhiteSpace(id))
            {
                return conditions;
            }

            var lengthLimitedId = id.Length > MaxTextTypeLength ? id.Substring(0, MaxTextTypeLength) : id;
            conditions.Add(0, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeStartsWith, definitionId, MFDataType.MFDatatypeText, lengthLimitedId));
            conditions.Add(1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, false));

            // The object type condition is added only when that type exists in the vault.
            // Otherwise the search runs across all types.
            if (await VaultHelpers.GetObjectTypeAsync(vault, objectType) != null)
            {
                conditions.Add(2, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeObjectTypeID, MFDataType.MFDatatypeLookup, objectType));
            }

            return conditions;
        }

        /// <summary>
        /// Finds non-deleted objects of one type that match the given domains. With a property
        /// definition, each domain adds a Contains condition on that property. Without one, a
        /// single full-text condition is built from the quoted domains.
        /// </summary>
        private async Task<ObjectSearchResults> SearchRelatedObjectsAsync(int? definitionId, int objectTypeId, IEnumerable<string> itemsForSearch)
        {
            var searchConditions = new SearchConditions();
            searchConditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeDeleted, MFDataType.MFDatatypeBoolean, false));
            searchConditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeEqual, MFStatusType.MFStatusTypeObjectTypeID, MFDataType.MFDatatypeLookup, objectTypeId));
            if (definitionId != null)
            {
                foreach (var domainName in itemsForSearch)
                {
                    searchConditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeContains, definitionId.Value, MFDataType.MFDatatypeText, domainName));
                }
            }
            else
            {
                // For example, ["example.com", "example.org"] becomes "\"example.com\"
                // \"example.org\"", so each domain is searched as a phrase.
                var searchString = string.Join(" ", itemsForSearch.Select(x => $"\"{x}\""));
                searchConditions.Add(-1, VaultHelpers.CreateSearchCondition(MFConditionType.MFConditionTypeContains, MFFullTextSearchFlags.MFFullTextSearchFlagContents | MFFullTextSearchFlags.MFFullTextSearchFlagKeywords, searchString));
            }

            // The search is capped at 500 results with a 60-second timeout. Both callers drop the
            // results when MoreResults is set.
            return await Task.Run(() => vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, MFSearchFlags.MFSearchFlagNone, false, 500, 60));
        }

        /// <summary>
        /// Sets the single-file flag to true, updating the existing value in place or adding it
        /// when absent, so repeated calls never add a duplicate.
        /// </summary>
        private async Task UpdateSaveAsSFDAsync(PropertyValues properties)
        {
            var localProperty = properties.SearchForPropertyLocal((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefIsSavedAsSFD);
            if (localProperty != null)
            {
                localProperty.Value.SetValue(MFDataType.MFDatatypeBoolean, true);
            }
            else
            {
                properties.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(vault, MFBuiltInPropertyDef.MFBuiltInPropertyDefIsSavedAsSFD, MFDataType.MFDatatypeBoolean, true));
            }
        }

        /// <summary>
        /// Overwrites an existing name in place or adds one. This is why the batch attachment path
        /// can retitle the same collection once per file.
        /// </summary>
        private async Task UpdateNameAndTitleAsync(PropertyValues properties, string nameValue)
        {
            var propertyValue = properties.SearchForPropertyLocal((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle);
            if (propertyValue == null)
            {
                await AddNamePropertyAsync(properties, nameValue);
            }
            else
            {
                propertyValue.Value.SetValue(MFDataType.MFDatatypeText, nameValue);
            }
        }

        /// <summary>
        /// Appends a class property without checking for an existing one. An empty class ID becomes
        /// 0 through GetValueOrDefault.
        /// </summary>
        private async Task AddDefaultClassAsync(PropertyValues propertyValues, int? defaultClass = null)
        {
            if (propertyValues == null)
            {
                propertyValues = new PropertyValues();
            }
            propertyValues.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(vault, MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, defaultClass.GetValueOrDefault()));
        }

        private async Task AddNamePropertyAsync(PropertyValues propertyValues, string name)
        {
            if (propertyValues == null)
            {
                propertyValues = new PropertyValues();
            }
            propertyValues.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(vault, MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, MFDataType.MFDatatypeText, name));
        }

        /// <summary>
        /// Appends a text property holding the given ID under the given built-in definition.
        /// Callers add message and conversation IDs this way.
        /// </summary>
        private static async Task AddIDPropertyAsync(PropertyValues properties, MFBuiltInPropertyDef propertyDefinitionId, string id, IVault vault)
        {
            if (properties == null)
            {
                properties = new PropertyValues();
            }
            properties.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(vault, propertyDefinitionId, MFDataType.MFDatatypeText, id));
        }

        /// <summary>
        /// The timestamps are taken from SentOn and ReceivedTime converted to UTC, and this runs
        /// through the dispatcher.
        /// </summary>
        private async Task SetupCommonPropertyValuesAsync()
        {
            commonPropertyValues = new PropertyValues();
            // Both values are read from the mail item inside the dispatcher call, and the times
            // are converted to UTC before storing.
            await DispatcherHelper.DispatchAsync(async () =>
            {
                commonPropertyValues.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(
                    vault,
                    MFBuiltInPropertyDef.MFBuiltInPropertyDefSentOn,
                    MFDataType.MFDatatypeTimestamp,
                    mailItem.SentOn.ToUniversalTime())
                );
                commonPropertyValues.Add(-1, await VaultHelpers.CreateBuiltInPropertyValueAsync(
                    vault,
                    MFBuiltInPropertyDef.MFBuiltInPropertyDefReceivedOn,
                    MFDataType.MFDatatypeTimestamp,
                    mailItem.ReceivedTime.ToUniversalTime()));
            });
        }

        /// <summary>
        /// Contact persons go first because their lookup returns contacts that are then merged into
        /// the customer property.
        /// </summary>
        private async Task SetupGeneralPropertiesAsync(PropertyValues propertyValues)
        {
            var customersFromContactPersons = await SetupContactPersonsAsync(propertyValues);
            await SetupCustomersAsync(propertyValues, customersFromContactPersons);
        }

        /// <summary>
        /// Builds the customer multi-select property from customers found by the recipients'
        /// domains, merged with the contacts returned by SetupContactPersonsAsync. Nothing is added
        /// when no customer type or property definition is configured, or when both sources are
        /// empty.
        /// </summary>
        private async Task SetupCustomersAsync(PropertyValues propertyValues, List<Lookup> customersFromContactPersons)
        {
            var customerPropertyDefinition = await filingSettings.General.GetCustomerPropertyDefinitionAsync(vault);
            // Both the customer object type and its property definition are needed before anything
            // can be added.
            if (!filingSettings.General.IsCustomerObjectTypeDefined() || !customerPropertyDefinition.HasValue)
            {
                return;
            }

            var customerLookupCollection = new List<Lookup>();
            if (filingSettings.General.IsDomainDefined())
            {
                // Reuses the addresses cached by the contact-person step, when there are any.
                if (allEmailAddresses.Count == 0)
                {
                    allEmailAddresses = await mailItem.GetAllRelatedEmailAddressesAsync();
                }

                // Domains are taken from every related address, made unique, and stripped of
                // blanks and configured ignored domains.
                var recipients = allEmailAddresses.Select(x => x.GetDomainName()).Distinct().Where(x => !string.IsNullOrEmpty(x) && !filingSettings.General.CustomersDomainsToIgnore.Contains(x)).ToList();
                if (recipients.Count > 0)
                {
                    var searchResults = await SearchRelatedObjectsAsync(filingSettings.General.Domain, filingSettings.General.Customer.Value, recipients);
                    // An overflowing result is dropped entirely rather than used partly, so a wide
                    // domain match adds no customers.
                    if (searchResults.Count > 0 && !searchResults.MoreResults)
                    {
                        customerLookupCollection = (from ObjectVersion x in searchResults select new Lookup { DisplayValue = x.Title, Item = x.ObjVer.ID, Version = -1 }).ToList();
                        //filter customers linked to found domain name
                        var propertyValuesOfMultipleObjects = await Task.Run(() => vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(searchResults.ObjectVersions.GetAsObjVers()));
                        // Indexes are collected in ascending order, which the removal loop below
                        // relies on.
                        var itemsIndexesForRemove = new List<int>();
                        // The property collections are 1-based and follow the order of the search
                        // results, so index i matches customerLookupCollection[i - 1].
                        for (int i = 1; i <= propertyValuesOfMultipleObjects.Count; i++)
                        {
                            // With a domain property configured, a customer stays only when that
                            // property's text equals one of the recipient domains, ignoring case.
                            if (filingSettings.General.Domain != null)
                            {
                                var domainProperty = propertyValuesOfMultipleObjects[i]
                                    .SearchForPropertyLocal(filingSettings.General.Domain.Value);
                                if (domainProperty == null || !recipients.Contains(domainProperty.GetValueAsLocalizedText(),
                                        StringComparer.OrdinalIgnoreCase))
                                {
                                    itemsIndexesForRemove.Add(i - 1);
                                    continue;
                                }
                            }
                            else
                            {
                                // Without a domain property, a customer stays when any of its
                                // properties has text equal to a recipient domain.
                                var domainProperties = propertyValuesOfMultipleObjects[i].Cast<PropertyValue>()
                                    .Where(x => recipients.Contains(x.GetValueAsLocalizedText(),
                                        StringComparer.OrdinalIgnoreCase));

                                if (domainProperties == null || !domainProperties.Any())
                                {
                                    itemsIndexesForRemove.Add(i - 1);
                                }
                            }
                        }

                        // Each earlier removal shifts later items down by one, so i is subtracted.
                        // Removing [1, 3] from [A, B, C, D, E] removes B, then D at index 2,
                        // leaving [A, C, E].
                        for (int i = 0; i < itemsIndexesForRemove.Count; i++)
                        {
                            customerLookupCollection.RemoveAt(itemsIndexesForRemove[i] - i);
                        }
                    }
                }
            }

            // Even with no domain matches, contacts from the contact-person step still produce the
            // property.
            if (customerLookupCollection.Count <= 0 && customersFromContactPersons.Count <= 0)
            {
                return;
            }

            // The two lists are merged, ordered by item ID and de-duplicated with LookupComparer,
            // so a customer found both ways appears once.
            customerLookupCollection = customerLookupCollection.Union(customersFromContactPersons).OrderBy(x => x.Item).Distinct(new LookupComparer()).ToList();
            var cLookups = new Lookups();
            customerLookupCollection.ForEach(x => cLookups.Add(-1, x));
            propertyValues.Add(-1, await VaultHelpers.CreatePropertyValueAsync(vault, customerPropertyDefinition.Value, MFDataType.MFDatatypeMultiSelectLookup, cLookups));
        }

        /// <summary>
        /// Adds the contact-person multi-select property for contacts found by the recipients'
        /// domains, and returns the contacts that carry the owner property for the customer step.
        /// It returns an empty list whenever a setting, a domain or a search result is missing.
        /// </summary>
        private async Task<List<Lookup>> SetupContactPersonsAsync(PropertyValues propertyValues)
        {
            var customersFromContactPersons = new List<Lookup>();
            // Skipping is allowed by a setting even when the contact type is defined.
            if (!filingSettings.General.IsContactObjectTypeDefined() || filingSettings.General.SkipAddingContactPersonProperty)
            {
                return customersFromContactPersons;
            }

            var contactPersonPropertyDefinition = await filingSettings.General.GetContactPersonPropertyDefinitionAsync(vault);
            var contactOwnerPropertyDefinition = await filingSettings.General.GetContactOwnerPropertyDefinitionAsync(vault);
            // A missing owner definition does not stop this step. It only means no contacts are
            // passed on to the customer step.
            if (contactPersonPropertyDefinition == null)
            {
                return customersFromContactPersons;
            }

            if (allEmailAddresses.Count == 0)
            {
                allEmailAddresses = await mailItem.GetAllRelatedEmailAddressesAsync();
            }

            // Same domain extraction as the customer step, but with the contact-specific ignore
            // list.
            var recipients = allEmailAddresses
                .Select(x => x.GetDomainName())
                .Distinct()
                .Where(x => !string.IsNullOrEmpty(x) && !filingSettings.General.ContactPersonsDomainsToIgnore.Contains(x))
                .ToList();
            if (recipients.Count == 0)
            {
                return customersFromContactPersons;
            }

            // A null definition makes SearchRelatedObjectsAsync use the full-text search over the
            // quoted domains.
            var searchResults = await SearchRelatedObjectsAsync(null, filingSettings.General.ContactPerson.Value, recipients);
            if (searchResults.Count <= 0 || searchResults.MoreResults)
            {
                return customersFromContactPersons;
            }

            var contactPersonsLookupCollection = (from ObjectVersion x in searchResults select new Lookup { DisplayValue = x.Title, Item = x.ObjVer.ID, Version = -1 }).ToList();
            // Contacts are filtered by their email address only when an email property is
            // configured. Otherwise every domain match is kept.
            if (filingSettings.General.Email.HasValue)
            {
                var itemsIndexesForRemove = new List<int>();
                var propertyValuesOfMultipleObjects = await Task.Run(() => vault.ObjectPropertyOperations.GetPropertiesOfMultipleObjects(searchResults.GetAsObjectVersions().GetAsObjVers()));
                // The collections are 1-based and follow the order of the search results, matching
                // contactPersonsLookupCollection[i - 1].
                for (int i = 1; i <= propertyValuesOfMultipleObjects.Count; i++)
                {
                    var emailIndex =
                        propertyValuesOfMultipleObjects[i].IndexOf(filingSettings.General.Email.Value);
                    // A contact without the email property is kept. Only a present address that is
                    // not one of the mail's addresses, ignoring case, marks it for removal.
                    if (emailIndex >= 0)
                    {
                        var emailProperty = propertyValuesOfMultipleObjects[i][emailIndex];
                        if (!allEmailAddresses.Contains(emailProperty.GetValueAsLocalizedText(),
                            StringComparer.OrdinalIgnoreCase))
                        {
                            itemsIndexesForRemove.Add(i - 1);
                        }
                    }

                    if (contactOwnerPropertyDefinition == null)
                    {
                        continue;
                    }

                    var contactOwnerIndex =
                            propertyValuesOfMultipleObjects[i].IndexOf(contactOwnerPropertyDefinition.Value);

                    if (contactOwnerIndex < 0)
                    {
                        continue;
                    }

                    // The contact's own lookup is passed on whenever it has the owner property,
                    // whether or not the email check above marked it for removal.
                    customersFromContactPersons.Add(contactPersonsLookupCollection[i - 1]);

                }

                // Subtracting i makes up for the shift caused by earlier removals, the same as in
                // the customer step.
                for (int i = 0; i < itemsIndexesForRemove.Count; i++)
                {
                    contactPersonsLookupCollection.RemoveAt(itemsIndexesForRemove[i] - i);
                }
            }

            if (contactPersonsLookupCollection.Count <= 0)
            {
                return customersFromContactPersons;
            }

            // Duplicates are removed after sorting by item ID, so each contact appears once in the
            // property.
            contactPersonsLookupCollection = contactPersonsLookupCollection
                .OrderBy(x => x.Item)
                .Distinct(new LookupComparer())
                .ToList();

            var cLookups = new Lookups();
            contactPersonsLookupCollection.ForEach(x => cLookups.Add(-1, x));
            propertyValues.Add(-1, await VaultHelpers.CreatePropertyValueAsync(vault, contactPersonPropertyDefinition.Value, MFDataType.MFDatatypeMultiSelectLookup, cLookups));

            return customersFromContactPersons;
        }

        private void SetupAccessControlList()
        {
            AccessControlList = new AccessControlList();
        }

        #endregion


        #region Private static fields

        /// <summary>
        /// Shared by the static duplicate and update helpers as well as by the instance methods.
        /// </summary>
        private static readonly Logger logger = LogHelper.Logger;
        #endregion

        /// <summary>
        /// Compared with the mail's SentOn in the constructor. A match causes SetSentOnValue to be
        /// called before the timestamps are built.
        /// </summary>
        private static readonly DateTime DefaultOnSent = new DateTime(year: 4501, month: 1, day: 1);
    }
}
