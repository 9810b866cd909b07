/*
 * Finds a suggested filing object for an Outlook mail in a given vault and stores it on the mail's
 * user properties. SetSuggestionAsync, GetSuggestionAsync and SearchSuggestion all go through
 * SearchSuggestionAsync. It first checks a process-wide MemoryCache keyed by vault and mail
 * EntryID, then searches already filed local Inbox and Sent mails, and then runs several vault
 * searches at once and takes the first non-null result. Local matching moves from narrow to broad
 * criteria: conversation, sender address, sender domain, on-behalf-of name, attachment names, and
 * finally any mail with the same subject. Found suggestions are cached for ten minutes, and
 * SetSuggestionAsync also records when the check ran, which GetSuggestionAsync later passes to the
 * vault searches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using MFilesAPI;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Settings.VaultSettings;
using Microsoft.Office.Interop.Outlook;

namespace IxreDex.Services
{
	/// <summary>
	/// Excluded from code coverage since it requires dispatches to threads that MSTest does not do.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class SuggestionService : ISuggestionService
	{
		#region Fields

		private static readonly NLog.Logger logger = LogHelper.Logger;

		/// <summary>
		/// Assigned once in the constructor and used only by SearchMFiles for the vault-side
		/// searches.
		/// </summary>
		private readonly ISearchService searchService;

		/// <summary>
		/// MemoryCache.Default is shared by the whole process, so every instance sees the same
		/// entries, keyed as vaultId + "_" + EntryID.
		/// </summary>
		private static MemoryCache suggestionData = MemoryCache.Default;


		#endregion

		#region Constructors

		/// <summary>
		/// Settings are deserialized once here, so later changes to the stored settings string are
		/// not seen by this instance.
		/// </summary>
		public SuggestionService() {
			this.searchService = new SearchService();
			this.AdvancedSuggestionSettings = AdvancedSuggestionSettings.Deserialize(Properties.Settings.Default.AdvancedSuggestionSettings);
		}

		#endregion

		#region Properties

		private AdvancedSuggestionSettings AdvancedSuggestionSettings { get; }

		#endregion

		#region Methods
		/// <summary>
		/// Runs only when the new-email setting is on, and it cannot be cancelled. The timestamp is
		/// written even when nothing is found, so a later GetSuggestionAsync for the same vault has
		/// a previous check time.
		/// </summary>
		public async Task SetSuggestionAsync(string vaultId, MailItem mailItem, int? defaultEmailClass)
		{
			if (!this.AdvancedSuggestionSettings.EnableSearchSuggestionOnNewEmailEvent)
			{
				return;
			}

			// Captured before the search starts, so the stored time marks the start of the check
			// rather than its end.
			var timestamp = DateTime.UtcNow;
			var suggestion = await SearchSuggestionAsync(vaultId, mailItem, defaultEmailClass, CancellationToken.None);
			if (suggestion != null)
			{
				await UserPropertiesHelper.SetSuggestionAsync(mailItem, Convert(vaultId, suggestion));
			}

			var timestampDto = new SerializableSuggestionTimestampDto
			{
				TimestampUtc = timestamp,
				VaultId = vaultId
			};

			await UserPropertiesHelper.SetSuggestionTimestampAsync(mailItem, timestampDto);
		}

		/// <summary>
		/// A stored suggestion for the same vault is returned without searching. When nothing is
		/// stored, a new search runs, using the stored check time only if it belongs to this vault,
		/// and any result is saved on the mail. Cancellation surfaces as
		/// OperationCanceledException, not as null.
		/// </summary>
		public async Task<FilingObjectDto> GetSuggestionAsync(string vaultId, MailItem mailItem, int? defaultEmailClass, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var suggestion = await UserPropertiesHelper.GetSuggestionAsync(mailItem);
			if (suggestion != null && suggestion.VaultId == vaultId)
			{
				return suggestion;
			}

			cancellationToken.ThrowIfCancellationRequested();
			// A stored suggestion that belongs to another vault does not lead to a new search; the
			// method falls through to return null.
			if (suggestion == null)
			{
				DateTime? previousCheckTimeUtc = null;
				var timestamp = await UserPropertiesHelper.GetSuggestionTimestampAsync(mailItem);
				if (timestamp != null && timestamp.VaultId == vaultId)
				{
					previousCheckTimeUtc = timestamp.TimestampUtc;
				}

				var filingObject = await SearchSuggestionAsync(vaultId, mailItem, defaultEmailClass, cancellationToken, previousCheckTimeUtc);
				if (filingObject != null)
				{
					await UserPropertiesHelper.SetSuggestionAsync(mailItem, Convert(vaultId, filingObject));
				}

				return filingObject;
			}

			return null;
		}

		/// <summary>
		/// Runs without cancellation and without a previous check time, and does not write the
		/// result to the mail, although SearchSuggestionAsync still caches any hit.
		/// </summary>
		public async Task<FilingObjectDto> SearchSuggestion(string vaultId, MailItem mailItem, int? defaultEmailClass)
		{
			return await SearchSuggestionAsync(vaultId, mailItem, defaultEmailClass, CancellationToken.None);
		}
		

		

		/// <summary>
		/// Returns null when both suggestion sources are disabled, when the mail is null, or when
		/// any resolved recipient is an Exchange distribution list. Otherwise it tries the cache,
		/// then local folders, then the vault. Only non-null results are cached, so a search that
		/// finds nothing runs again on the next call.
		/// </summary>
		private async Task<FilingObjectDto> SearchSuggestionAsync(
			string vaultId,
			MailItem mailItem,
			int? defaultEmailClass,
			CancellationToken cancellationToken,
			DateTime? previousCheckTimeUtc = null)
		{
			if (this.AdvancedSuggestionSettings.DisableVaultSuggestions && 
			    this.AdvancedSuggestionSettings.DisableLocalSuggestions)
			{
				return null;
			}

			if (mailItem == null)
			{
				return null;
			}

			// Only resolved recipients are checked, and a recipient without an AddressEntry does
			// not match.
			if (mailItem.Recipients.OfType<Recipient>().Where(a => a.Resolved)
			    .Any(a => a.AddressEntry?.AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry))
			{
				logger.Debug("Email was sent to delivery list. We can skip suggestion search.");
				return null;
			}

			// For vault "A" and EntryID "B" the key is "A_B"; the same mail in another vault gets
			// a separate entry.
			var cacheKey = vaultId + "_" + mailItem.EntryID;
			logger.Debug(
				@"Checking cache for suggestions for email with EntryID {entryId} in vault
						with ID = {vaultId}",
				mailItem.EntryID,
				vaultId);

			if (suggestionData.Contains(cacheKey)) {
				logger.Debug(
					"Cached item found!");
				var existingItem = suggestionData.Get(cacheKey) as FilingObjectDto;
				// A cached entry whose Name is null is treated as no suggestion.
				return existingItem?.Name != null ? existingItem : null;
			}

			logger.Debug("No match in suggestion cache.");

			var stopwatch = Stopwatch.StartNew();
			logger.Trace(
				"Started searching suggestions for email with EntryID {entryId} in vault with ID = {vaultId}",
				mailItem.EntryID,
				vaultId);

			FilingObjectDto suggestion = null;

			// When local suggestions are disabled, suggestion stays null and the vault search
			// below decides the result.
			if (!this.AdvancedSuggestionSettings.DisableLocalSuggestions)
			{
				suggestion = await SearchLocalFoldersAsync(vaultId, mailItem, this.AdvancedSuggestionSettings, cancellationToken);
			}

			// A cancelled token throws here, so the caller never gets a partial null result after
			// cancellation.
			cancellationToken.ThrowIfCancellationRequested();

			stopwatch.Stop();
			var localSearchMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

			// Restarting resets the elapsed time, so vaultSuggestionMilliseconds covers only the
			// vault phase. When a local hit skips the vault, that value is close to zero, and it
			// is also the elapsed time reported in the Info log below.
			stopwatch.Restart();
			if (suggestion == null)
			{
				logger.Debug(
					@"No suggestions found in local folders or cache for email with EntryID {entryId} in vault
						with ID = {vaultId}. Search took {elapsed} ms. Searching in M-Files.",
					mailItem.EntryID,
					vaultId,
					localSearchMilliseconds);

				// This slow-search warning is only checked when the local search found nothing.
				if (localSearchMilliseconds > 1500)
				{
					logger.Warn($"Local suggestion retrieval took {localSearchMilliseconds}ms.");
				}

				// Returning here skips the Info log, the 5000 ms warning and caching.
				if (this.AdvancedSuggestionSettings.DisableVaultSuggestions)
				{
					return null;
				}

				suggestion = await SearchMFiles(vaultId, mailItem, defaultEmailClass, cancellationToken, previousCheckTimeUtc);
			}

			stopwatch.Stop();
			var vaultSuggestionMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

			if (suggestion == null)
			{
				logger.Debug(
					@"No suggestions found in M-Files for email with EntryID {entryId} in vault with 
						ID = {vaultId} after {elapsed} ms.",
					mailItem.EntryID,
					vaultId,
					vaultSuggestionMilliseconds);
			}

			logger.Info(
				@"Finished searching suggestions for email with entry id {entryId} in vault {vaultId}.
					{suggestionCount} suggestions found in {elapsed} ms.",
				mailItem.EntryID,
				vaultId,
				suggestion != null ? 1 : 0,
				vaultSuggestionMilliseconds);

			if (vaultSuggestionMilliseconds > 5000)
			{
				logger.Warn($"Vault suggestions retrieval took {vaultSuggestionMilliseconds}ms.");
			}

			if (suggestion != null)
			{
				// MemoryCache.Add leaves an existing entry in place and returns false. If two
				// searches for the same mail overlap, the first one to finish fills the cache,
				// while each caller still receives its own result. Entries expire ten minutes
				// after being added.
				suggestionData.Add(cacheKey, suggestion, DateTimeOffset.UtcNow.AddMinutes(10));
			}

			return suggestion;
		}
		
		/// <summary>
		/// Each stage hands a candidate list to SearchForSuggestionAsync, which returns the first
		/// mail in that list that carries a filing object for this vault. The candidates are filed
		/// Inbox and Sent mails with the same cleaned subject. Attachment matching uses its own
		/// broader search, and a final stage accepts any subject match. Cancellation is checked
		/// between stages.
		/// </summary>
		private static async Task<FilingObjectDto> SearchLocalFoldersAsync(string vaultId, MailItem mailItem, AdvancedSuggestionSettings suggestionSettings, CancellationToken cancellationToken)
		{
			// Perform searches
			var emailsWithSameSubject = await SearchEmailsWithSameSubjectAsync(mailItem);
			cancellationToken.ThrowIfCancellationRequested();

			var conversationId = MailItemHelper.GetConversationIdFromMailItem(mailItem);
			// Sorted by SentOn ascending, so the oldest filed mail in the conversation wins; the
			// other stages keep the order returned by the folder search.
			var emailsWithSameConversationId = emailsWithSameSubject
				.Where(x => x.ConversationID == conversationId)
				.OrderBy(a => a.SentOn)
				.ToArray();

			// Match from conversation
			logger.Trace("Checking local suggestions - existing suggestion.");
			var existingFilingObject = await SearchForSuggestionAsync(vaultId, emailsWithSameConversationId, cancellationToken);
			if (existingFilingObject != null)
			{
				logger.Trace("Existing suggestion found locally.");
				return existingFilingObject;
			}
			else
			{
				logger.Trace("No existing suggestion found locally.");
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Match emails with sender's email addresses
			logger.Trace("Checking local suggestions - address + subject.");
			// Addresses are compared case-insensitively, and each candidate's address is fetched
			// one after another. The stage is skipped when the mail has no sender address.
			var senderEmailAddress = await MailItemHelper.GetSenderEmailAddressAsync(mailItem);
			if (!string.IsNullOrWhiteSpace(senderEmailAddress))
			{
				var filteredEmails = new List<MailItem>();
				foreach (var email in emailsWithSameSubject)
				{
					if (senderEmailAddress.Equals(await MailItemHelper.GetSenderEmailAddressAsync(email), StringComparison.OrdinalIgnoreCase))
					{
						filteredEmails.Add(email);
					}
				}

				existingFilingObject = await SearchForSuggestionAsync(vaultId, filteredEmails.ToArray(), cancellationToken);
				if (existingFilingObject != null)
				{
					logger.Trace("Suggestion found locally - address + subject.");
					return existingFilingObject;
				}
				else
				{
					logger.Trace("No suggestion found locally - address + subject.");
				}
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Match emails with sender's email domain
			var domain = await MailItemHelper.GetSenderDomainNameAsync(mailItem);
			logger.Trace("Checking local suggestions - domain + subject.");
			if (!string.IsNullOrWhiteSpace(domain))
			{
				var filteredEmails = new List<MailItem>();
				foreach (var email in emailsWithSameSubject)
				{
					if (domain.Equals(await MailItemHelper.GetSenderDomainNameAsync(email), StringComparison.OrdinalIgnoreCase))
					{
						filteredEmails.Add(email);
					}
				}

				existingFilingObject = await SearchForSuggestionAsync(vaultId, filteredEmails.ToArray(), cancellationToken);
				if (existingFilingObject != null)
				{
					logger.Trace("Suggestion found locally - domain + subject.");
					return existingFilingObject;
				}
				else
				{
					logger.Trace("No suggestion found locally - domain + subject.");
				}
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Match emails with sender's behalf of alias
			logger.Trace("Checking local suggestions - behalf of + subject.");
			if (!string.IsNullOrWhiteSpace(mailItem.SentOnBehalfOfName))
			{
				// A candidate whose SentOnBehalfOfName is null never matches, because Equals with
				// null returns false.
				var filteredEmails = emailsWithSameSubject
					.Where(a => mailItem.SentOnBehalfOfName.Equals(a.SentOnBehalfOfName, StringComparison.OrdinalIgnoreCase))
					.ToArray();

				existingFilingObject = await SearchForSuggestionAsync(vaultId, filteredEmails, cancellationToken);
				if (existingFilingObject != null)
				{
					logger.Trace("Suggestion found locally - behalf of + subject.");
					return existingFilingObject;
				}
				else
				{
					logger.Trace("No suggestion found locally - behalf of + subject.");
				}
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Attachment names
			if (!suggestionSettings.DisableAttachmentBasedSuggestions)
			{
				// Only real attachments count here, and a mail with none skips this stage without
				// loading the attachment candidate list.
				var attachments = await MailItemHelper.GetRealAttachmentsAsync(mailItem);
				if (attachments.Count > 0)
				{
					// Perform searches
					var emailsWithAttachments = await GetAllEmailsWithAttachmentsAsync();

					existingFilingObject = await SearchLocalFoldersByAttachmentsAsync(
						vaultId,
						mailItem,
						emailsWithAttachments,
						attachments,
						cancellationToken);

					if (existingFilingObject != null)
					{
						logger.Trace("Suggestion found locally - domain + attachment names.");
						return existingFilingObject;
					}
					else
					{
						logger.Trace("No suggestion found locally - domain + attachment names.");
					}

					cancellationToken.ThrowIfCancellationRequested();
				}
			}

			logger.Trace("Checking local suggestions - From Address.");
			// As a last resort, any same-subject mail filed to this vault is used, whoever sent
			// it.
			return await SearchForSuggestionAsync(vaultId, emailsWithSameSubject, cancellationToken);
		}
		

		/// <summary>
		/// Loads the vault, its email integration settings and property definitions, then collects
		/// up to four kinds of search tasks: conversation, subject plus address, subject plus
		/// domain, address only, and one per attachment name. Results are read in completion order,
		/// not in the order the tasks were added, and the first non-null one is returned without
		/// waiting for the others.
		/// </summary>
		private async Task<FilingObjectDto> SearchMFiles(
			string vaultId,
			MailItem mailItem,
			int? defaultEmailClass,
			CancellationToken cancellationToken,
			DateTime? previousCheckTimeUtc)
		{
			var vault = await VaultHelpers.GetVaultAsync(vaultId);
			var emailIntegrationSettings = new EmailIntegrationSettings(vault);
			await emailIntegrationSettings.InitAsync();

			var propDefs = await ClassOperationsHelper.GetAllPropertyDefsAsync(vault);

			// The stored check time is shifted by the vault's configured time zone offset before
			// being passed to every search.
			if (previousCheckTimeUtc != null)
			{
				// M-Files LastUpdate properties are in LocalTime :(
				previousCheckTimeUtc = CorrectLastSearchDateUtc(vaultId, previousCheckTimeUtc.Value);
			}
			
			var suggestionTasks = new List<Task<FilingObjectDto>>();
			// The conversation search is added only when the mail has a ConversationID.
			if (!string.IsNullOrWhiteSpace(mailItem.ConversationID))
			{
				// By conversation
				suggestionTasks.Add(
					this.searchService.SearchFilingObjectByConversationId(
						vaultId,
						mailItem.ConversationID,
						defaultEmailClass,
						previousCheckTimeUtc));
			}

			if (emailIntegrationSettings.Advanced.Subject != null &&
				emailIntegrationSettings.Advanced.From != null)
			{
				var cleanedSubject = MailItemHelper.GetCleanedSubject(mailItem);
				var email = await MailItemHelper.GetSenderEmailAddressAsync(mailItem);
				// Both the cleaned subject and the sender address must be non-blank, or this
				// search is not added.
				if (!string.IsNullOrWhiteSpace(cleanedSubject) && !string.IsNullOrWhiteSpace(email))
				{
					// By subject + From address
					propDefs.TryGetValue((int)emailIntegrationSettings.Advanced.Subject, out var subjectPropDef);
					propDefs.TryGetValue((int)emailIntegrationSettings.Advanced.From, out var senderPropDef);
					// Both property definitions must be in the vault for this search.
					if (subjectPropDef != null && senderPropDef != null)
					{
						var emailPropSearches = new List<PropertySearchModel>
						{
							new PropertySearchModel()
							{
								Property = new ClassPropertyModel(subjectPropDef.Id, subjectPropDef.DataType),
								SearchText = cleanedSubject
							},
							new PropertySearchModel()
							{
								Property = new ClassPropertyModel(senderPropDef.Id, senderPropDef.DataType),
								SearchText = email
							}
						};

						suggestionTasks.Add(
							this.searchService.SearchFilingObjectPropertiesByKeywords(
								vaultId,
								emailPropSearches,
								previousCheckTimeUtc));
					}
				}
			}

			// Unlike the search above, this one also runs when only one of the two property
			// definitions exists. For example, if only the From definition is found, it searches
			// on the sender domain alone.
			if (emailIntegrationSettings.Advanced.Subject != null &&
				emailIntegrationSettings.Advanced.From != null)
			{
				var cleanedSubject = MailItemHelper.GetCleanedSubject(mailItem);
				var email = await MailItemHelper.GetSenderEmailAddressAsync(mailItem);
				// The domain comes from the sender address fetched just above, so a mail without a
				// sender address yields no domain and skips this search.
				var senderDomain = MailItemHelper.GetDomainName(email);
				if (!string.IsNullOrWhiteSpace(senderDomain) && !string.IsNullOrWhiteSpace(cleanedSubject))
				{
					// By subject + From domain
					propDefs.TryGetValue((int)emailIntegrationSettings.Advanced.Subject, out var subjectPropDef);
					propDefs.TryGetValue((int)emailIntegrationSettings.Advanced.From, out var senderPropDef);
					var emailDomainPropSearches = new List<PropertySearchModel>();
					if (subjectPropDef != null)
					{
						emailDomainPropSearches.Add(new PropertySearchModel()
						{
							Property = new ClassPropertyModel(subjectPropDef.Id, subjectPropDef.DataType),
							SearchText = cleanedSubject
						});
					}

					if (senderPropDef != null)
					{
						emailDomainPropSearches.Add(new PropertySearchModel()
						{
							Property = new ClassPropertyModel(senderPropDef.Id, senderPropDef.DataType),
							SearchText = senderDomain
						});
					}

					// Without either property definition in the vault, the search would match any
					// mail.
					if (emailDomainPropSearches.Count > 0)
					{
						suggestionTasks.Add(
							this.searchService.SearchFilingObjectPropertiesByKeywords(
								vaultId,
								emailDomainPropSearches,
								previousCheckTimeUtc));
					}
				}
			}

			if (emailIntegrationSettings.Advanced.From != null)
			{
				// By From address
				var email = await MailItemHelper.GetSenderEmailAddressAsync(mailItem);
				propDefs.TryGetValue((int)emailIntegrationSettings.Advanced.From, out var senderPropDef);
				// The property definition must be in the vault, else the search would match any mail.
				if (senderPropDef != null)
				{
					var senderPropSearches = new List<PropertySearchModel>
					{
						new PropertySearchModel()
						{
							Property = new ClassPropertyModel(senderPropDef.Id, senderPropDef.DataType),
							SearchText = email
						}
					};

					suggestionTasks.Add(
						this.searchService.SearchFilingObjectPropertiesByKeywords(
							vaultId,
							senderPropSearches,
							previousCheckTimeUtc));
				}
			}

			if (mailItem.Attachments != null)
			{
				// By Attachment filenames
				var fileNames = (await MailItemHelper.GetRealAttachmentsAsync(mailItem)).Select(a => a.FileName).ToArray();
				foreach (var fileName in fileNames)
				{
					// Name or title can be anything. Make sure to not use this property for anything else.
					const int placeholderPropId = 0;
					var propertySearches = new List<PropertySearchModel>
					{
						new PropertySearchModel
						{
							Property = new ClassPropertyModel(placeholderPropId, MFDataType.MFDatatypeText),
							SearchText = fileName
						}
					};

					suggestionTasks.Add(
						this.searchService.SearchFilingObjectAttachmentPropertiesByKeywords(
							vaultId,
							propertySearches,
							previousCheckTimeUtc));
				}
			}

			// The count is captured first because the list shrinks inside the loop. With four
			// tasks the loop runs four times, removing one finished task each pass.
			var suggestionTaskCount = suggestionTasks.Count;
			for (var i = 0; i < suggestionTaskCount; ++i)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// WhenAny returns the first task to finish, and removing it keeps it from being
				// picked again on the next pass.
				var completedTask = await Task.WhenAny(suggestionTasks);
				suggestionTasks.Remove(completedTask);

				// Awaiting a faulted task rethrows its exception, which ends the whole vault
				// search instead of trying the remaining tasks.
				var filingObject = await completedTask;
				cancellationToken.ThrowIfCancellationRequested();

				if (filingObject != null)
				{
					logger.Trace("Vault suggestion found.");
					return filingObject;
				}
			}

			return null;
		}
		

		/// <summary>
		/// Runs on the dispatcher and keeps the filed mails whose sender domain matches this mail's
		/// domain, ignoring case, and that share at least one attachment file name. The name set
		/// uses the default string comparer, so file names must match exactly, case included. The
		/// kept mails then go through SearchForSuggestionAsync.
		/// </summary>
		private static async Task<FilingObjectDto> SearchLocalFoldersByAttachmentsAsync(
			string vaultId,
			MailItem mailItem,
			MailItem[] emailsWithAttachments,
			List<Attachment> attachments,
			CancellationToken cancellationToken)
		{
			var filteredEmailsWithAttachments = new List<MailItem>();

			await DispatcherHelper.DispatchAsync(async () =>
			{
				logger.Trace("Getting attachments for local suggestions.");

				var attachmentNames =
					attachments.Select(a => a.FileName).ToHashSet();

				logger.Trace($"{attachmentNames.Count} attachments retrieved for local suggestions.");

				// MatchAttachmentNames
				if (attachmentNames.Count > 0)
				{
					var senderDomain = await MailItemHelper.GetSenderDomainNameAsync(mailItem);
					if (!string.IsNullOrWhiteSpace(senderDomain))
					{
						logger.Trace(
							"Checking local suggestions with domain {Domain} and {AttachmentCount} attachments",
							senderDomain,
							attachmentNames.Count);

						// All candidate domains are fetched concurrently and awaited together
						// before filtering.
						var emailDomainCheckTasks = emailsWithAttachments
							.Select(async a => await MailItemHelper.GetSenderDomainNameAsync(a)).ToList();
						
						await Task.WhenAll(emailDomainCheckTasks);

						// The index lines up with emailDomainCheckTasks because both come from
						// emailsWithAttachments in the same order, and Result does not block after
						// WhenAll.
						var emailsWithMatchingSenderDomain = emailsWithAttachments
							.Where((item, index) => string.Equals(senderDomain, emailDomainCheckTasks[index].Result, StringComparison.OrdinalIgnoreCase))
							.ToList();
						
						foreach (var email in emailsWithMatchingSenderDomain)
						{
							var emailAttachments = await MailItemHelper.GetRealAttachmentsAsync(email);
							// Candidates whose attachments cannot be read are skipped rather than
							// failing the stage.
							if (emailAttachments == null)
							{
								continue;
							}

							if (emailAttachments.Any(a => attachmentNames.Contains(a.FileName)))
							{
								filteredEmailsWithAttachments.Add(email);
							}
						}
					}
				}
			});

			// With no matching mails, null is returned without dispatching the suggestion search.
			return filteredEmailsWithAttachments.Count > 0
				? await SearchForSuggestionAsync(vaultId, filteredEmailsWithAttachments.ToArray(), cancellationToken)
				: null;
			
		}
		

		/// <summary>
		/// The vault id comes from the argument, not from the filing object, so the stored
		/// suggestion is tied to the vault that was searched.
		/// </summary>
		private static SerializableSuggestionFilingObjectDto Convert(string vaultId, FilingObjectDto filingObject)
		{
			return new SerializableSuggestionFilingObjectDto
			{
				Id = filingObject.Id,
				VaultId = vaultId,
				Name = filingObject.Name,
				ObjectTypeName = filingObject.ObjectTypeName,
				ObjectTypeId = filingObject.ObjectTypeId,
				AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId,
				AdditionalFilingObjectName = filingObject.AdditionalFilingObjectName,
				AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId
			};
		}

		/// <summary>
		/// Walks the mails in the given order on the dispatcher and keeps the first stored filing
		/// object whose VaultId matches, ignoring case. Null or empty input returns null.
		/// Cancellation is checked after each non-matching mail and once more after dispatching.
		/// </summary>
		private static async Task<FilingObjectDto> SearchForSuggestionAsync(
			string vaultId,
			MailItem[] mailItems,
			CancellationToken cancellationToken)
		{
			var stopwatch = Stopwatch.StartNew();
			SerializableFilingObjectDto savedFilingObject = null;
			await DispatcherHelper.DispatchAsync(async () =>
			{
				if (mailItems == null || mailItems.Length == 0)
				{
					return;
				}

				foreach (var mailItem in mailItems)
				{
					var filingObject = await UserPropertiesHelper.GetFilingObjectAsync(mailItem);
					if (filingObject != null
						&& !string.IsNullOrWhiteSpace(filingObject.VaultId)
						&& filingObject.VaultId.Equals(vaultId, StringComparison.OrdinalIgnoreCase))
					{
						savedFilingObject = filingObject;
						stopwatch.Stop();
						// Elapsed time is logged only when a match is found.
						logger.Trace("Search took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
						break;
					}

					cancellationToken.ThrowIfCancellationRequested();
				}
			});

			cancellationToken.ThrowIfCancellationRequested();
			return savedFilingObject;
		}

		/// <summary>
		/// Single quotes in the subject are doubled for the filter, so O'Neil becomes '[Subject] =
		/// 'O''Neil''. A null subject gives an empty quoted value. Any failure is logged and an
		/// empty array is returned, so the local stages run with no candidates instead of throwing.
		/// </summary>
		private static async Task<MailItem[]> SearchEmailsWithSameSubjectAsync(MailItem mailItem)
		{
			try
			{
				var cleanedSubject = MailItemHelper.GetCleanedSubject(mailItem);
				return await MailItemHelper.SearchEmailsInInboxAndSentFoldersAsync(
					"[Subject] = '" +
					cleanedSubject?.Replace("'", "''") +
					"'",
					"@SQL=NOT(\"http://schemas.microsoft.com/mapi/string/{53efc30d-5e81-4b0b-b439-0454de7c5ba1}/filing/0000001f\" IS NULL)");
			}
			catch (System.Exception e)
			{
				logger.Error(e, "Searching emails with the same subject failed. Returning empty list.");
				return new List<MailItem>().ToArray();
			}
		}

		/// <summary>
		/// Failures are logged and turned into an empty array, which makes the attachment stage
		/// find nothing.
		/// </summary>
		private static async Task<MailItem[]> GetAllEmailsWithAttachmentsAsync()
		{
			try
			{
				return await MailItemHelper.SearchEmailsInInboxAndSentFoldersAsync(
					"[Attachment] > 0",
					"@SQL=NOT(\"http://schemas.microsoft.com/mapi/string/{53efc30d-5e81-4b0b-b439-0454de7c5ba1}/filing/0000001f\" IS NULL)");
			}
			catch (System.Exception e)
			{
				logger.Error(e, "Get emails with attachments failed. Returning empty list.");
				return new List<MailItem>().ToArray();
			}
		}

		/// <summary>
		/// Reads the stored vault settings and groups them by vault id, ignoring case; the last
		/// entry for a vault wins. That vault's TimeZoneOffset is then added, so with a +02:00
		/// offset a stored 10:00 becomes 12:00. Without settings or a matching vault, the time is
		/// returned unchanged.
		/// </summary>
		private static DateTime? CorrectLastSearchDateUtc(string vaultId, DateTime lastSearchDateUtc)
		{
			var vaultSettings = VaultSettingsHelper
				.Deserialize(Properties.Settings.Default.VaultSettingsJson)?
				.GroupBy(p => p.VaultId, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(a => a.Key, a => a.Last(), StringComparer.OrdinalIgnoreCase);

			if (vaultSettings != null && vaultSettings.TryGetValue(vaultId, out var vaultSetting) && vaultSetting != null)
			{
				var tzdiff = vaultSetting.TimeZoneOffset;
				return tzdiff == TimeSpan.Zero ? lastSearchDateUtc : lastSearchDateUtc.Add(tzdiff);
			}

			return lastSearchDateUtc;
		}
		#endregion
	}
}
