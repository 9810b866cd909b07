/*
 * Extension helpers over Outlook interop mail items: they save an item with one reload-and-retry,
 * read MAPI properties, find conversation ids and earlier messages by searching the Inbox and Sent
 * Items folder trees, pick out attachments that are not inline, and turn recipients and senders
 * into SMTP address strings. Much of the COM work runs inside DispatcherHelper.DispatchAsync. The
 * search path builds a DASL query, hands it to SearchEmailsAsync, which walks a folder and its
 * subfolders, and each folder is filtered by FilterFolderByQueryAsync or
 * SearchEmailsByQueriesAsync. Mail items placed in result lists are not released here; only
 * intermediate Items collections and non-mail entries are.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Office = Microsoft.Office.Interop.Outlook;

namespace IxreDex.Helpers
{
	[ExcludeFromCodeCoverage]
	public static class MailItemHelper
	{
		private static readonly Logger logger = LogHelper.Logger;

		/// <summary>
		/// The optional action runs before each Save, so on a retry the same changes are applied
		/// again to the freshly loaded copy. A COMException triggers one reload by EntryID from the
		/// MAPI namespace and a single second attempt. That retry writes only to the reloaded copy,
		/// and the stopwatch then covers both attempts.
		/// </summary>
		public static async Task SafeSaveAsync(this Office.MailItem item, Action<Office.MailItem> action = null)
		{
			var stopwatch = Stopwatch.StartNew();
			await DispatcherHelper.DispatchAsync(() =>
			{
				try
				{
					action?.Invoke(item);
					item.Save();
					stopwatch.Stop();
					logger.Info("Save took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
				}
				catch (COMException ex)
				{
					logger.Info(ex, "An email object saving failed, presumably due to updates from Exchange \n\t\t\t\t\t\t\tServer. Releasing and reposessing the item.");
					var id = item.EntryID;
					var reloadedItem = Globals.ThisAddIn.Application.GetNamespace("MAPI").GetItemFromID(id) as Office.MailItem;
					if (reloadedItem is null)
					{
						// Rethrows the original COMException with its stack trace when the EntryID
						// no longer yields a MailItem.
						throw;
					}

					try
					{
						action?.Invoke(reloadedItem);
						reloadedItem.Save();
						stopwatch.Stop();
						logger.Info("Initial save failed, retry took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
					}
					finally
					{
						// Only the reloaded copy is released, also when its save fails; the caller
						// keeps ownership of the item passed in.
						Marshal.ReleaseComObject(reloadedItem);
					}
				}
			});
		}

		/// <summary>
		/// The dispatched delegate returns nothing, so the value travels out through the
		/// closed-over local. The cast is an unboxing cast: asking for T as int when the property
		/// holds another numeric type throws InvalidCastException.
		/// </summary>
		public static async Task<T> GetAsync<T>(this Office.MailItem item, string schema)
		{
			var returnValue = default(T);
			await DispatcherHelper.DispatchAsync(() =>
			{
				returnValue = (T)item.PropertyAccessor.GetProperty(schema);
			});

			return returnValue;
		}

		/// <summary>
		/// Uses the item's own ConversationID when it is set. Otherwise it reads the value named by
		/// PropertySchemas.InReplyTo, looks in both folder trees for the message whose
		/// PropertySchemas.Id equals it, and returns that message's ConversationID. Any exception
		/// along the way produces null with a warning.
		/// </summary>
		public static async Task<string> GetConversationIdAsync(this Office.MailItem item)
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(item.ConversationID))
				{
					return item.ConversationID;
				}

				var messageId = await item.GetAsync<string>(PropertySchemas.InReplyTo);

				if (string.IsNullOrWhiteSpace(messageId))
				{
					return null;
				}

				// Single quotes are doubled for the DASL literal, so a value a'b ends up in the
				// filter as 'a''b'.
				var query = "@SQL=(\"" + PropertySchemas.Id + "\" = '" + messageId.Replace("'", "''") + "')";

				var searchTasks = new List<Task<List<Office.MailItem>>>();
				var searchResults = new List<Office.MailItem>();

				using (var cancellationTokenSource = new CancellationTokenSource())
				{
					searchTasks.Add(SearchEmailsAsync(query, GetOutlookInboxFolder(), cancellationTokenSource.Token));
					searchTasks.Add(SearchEmailsAsync(query, GetOutlookSentFolder(), cancellationTokenSource.Token));

					var searchTasksCount = searchTasks.Count;
					for (var i = 0; i < searchTasksCount; i++)
					{
						// Both folder searches run at once; the first one that finds the message
						// wins and cancels the other, which is then no longer awaited.
						var first = await Task.WhenAny(searchTasks);
						searchTasks.Remove(first);
						// Awaiting the finished task rethrows any exception it ended with, and the
						// outer catch turns that into null.
						var result = await first;
						// A search that found nothing leaves searchResults empty, so the next
						// finished search may still supply the answer.
						if (result.Count == 0)
						{
							continue;
						}

						searchResults = result;
						cancellationTokenSource.Cancel();
						break;
					}
				}

				// The winning list holds that folder's own hits first, followed by subfolder hits,
				// so its first entry supplies the id.
				return !searchResults.Any() ? null : searchResults.FirstOrDefault()?.ConversationID;
			}
			catch (Exception)
			{
				logger.Warn("Mail item doesn't have conversation ID.");
				return null;
			}
		}

		public static async Task<string> GetMessageIdAsync(this Office.MailItem item)
		{
			try
			{
				return await item.GetAsync<string>(PropertySchemas.Id);
			}
			catch (Exception ex)
			{
				logger.Debug(ex);
				return null;
			}
		}

		/// <summary>
		/// Gives a materialized List of related messages with the oldest SentOn first. A match can
		/// include the item itself when it sits in Inbox or Sent Items.
		/// </summary>
		public static async Task<List<Office.MailItem>> GetPreviousEmailsFromInboxAndSentFoldersAsync(this Office.MailItem item)
		{
			var relatedItems = await item.GetPreviousEmailsFromInboxAndSentFoldersUsingQueryAsync();
			var conversationId = item.GetConversationIdFromMailItem();

			return relatedItems.Where(x => x.ConversationID == conversationId).OrderBy(a => a.SentOn).ToList();
		}

		private static async Task<IEnumerable<Office.MailItem>> GetPreviousEmailsFromInboxAndSentFoldersUsingQueryAsync(this Office.MailItem item)
		{
			var stopwatch = Stopwatch.StartNew();

			var inbox = GetOutlookInboxFolder();
			var sent = GetOutlookSentFolder();
			// The pattern only has a leading wildcard, so it matches subjects that end with the
			// topic. For a topic Budget, both RE: Budget and Annual Budget match, and the
			// conversation id filter below drops the unrelated one.
			var query = "@SQL=\"urn:schemas:mailheader:subject\" LIKE '%" + EscapeCharacters(GetCleanedSubject(item)) + "'";

			var searchTasks = new List<Task<List<Office.MailItem>>>();
			searchTasks.Add(SearchEmailsAsync(query, inbox, CancellationToken.None));
			searchTasks.Add(SearchEmailsAsync(query, sent, CancellationToken.None));

			var relatedItems = new List<Office.MailItem>();

			// Both folder trees are searched at the same time without cancellation, and every hit
			// from both is kept.
			foreach (var result in await Task.WhenAll(searchTasks))
			{
				relatedItems.AddRange(result);
			}

			var conversationId = item.GetConversationIdFromMailItem();

			// The Where and OrderBy are deferred, so they run when the caller enumerates the
			// result and the logged time covers only the searches.
			var mailItems = relatedItems.Where(x => x.ConversationID == conversationId).OrderBy(a => a.SentOn);
			stopwatch.Stop();
			logger.Trace("Getting previous emails using Conversation API took {elapsed}ms.", stopwatch.ElapsedMilliseconds);

			return mailItems;
		}

		/// <summary>
		/// Walks the Outlook conversation tree depth first, starting from every root item. Entry
		/// ids seen before are skipped, so a message reachable by two paths is added once. A null
		/// conversation gives an empty sequence. The result is ordered by SentOn ascending.
		/// </summary>
		private static IEnumerable<Office.MailItem> GetPreviousEmailsUsingConversationAPI(this Office.MailItem item)
		{
			var stopwatch = Stopwatch.StartNew();

			var mailItems = new List<Office.MailItem>();

			var conversation = item.GetConversation();

			var processedItemIds = new HashSet<string>();

			if (conversation != null)
			{
				foreach (var rootItem in conversation.GetRootItems())
				{
					if (rootItem != null && rootItem is Office.MailItem rootMailItem && processedItemIds.Add(rootMailItem.EntryID))
					{
						mailItems.Add(rootMailItem);
						ProcessChildMailItemsInConversation(rootMailItem, processedItemIds, mailItems);
					}
				}
			}

			stopwatch.Stop();
			logger.Trace("Getting previous emails using Conversation API took {elapsed}ms.", stopwatch.ElapsedMilliseconds);
			return mailItems.OrderBy(a => a.SentOn);
		}

		/// <summary>
		/// Fetches the conversation again from each child and recurses into it. HashSet.Add returns
		/// false for an id already collected, which stops both duplicates and repeated descent.
		/// </summary>
		private static void ProcessChildMailItemsInConversation(Office.MailItem mailItem, HashSet<string> processedItemIds, List<Office.MailItem> results)
		{
			var children = mailItem.GetConversation().GetChildren(mailItem);

			foreach (var child in children)
			{
				if (child != null && child is Office.MailItem childMailItem && processedItemIds.Add(childMailItem.EntryID))
				{
					results.Add(childMailItem);
					ProcessChildMailItemsInConversation(childMailItem, processedItemIds, results);
				}
			}
		}

		public static string GetConversationIdFromMailItem(this Office.MailItem item)
		{
			// When ConversationID is null, it takes 32 characters of ConversationIndex starting at
			// index 12. An index string shorter than 44 characters throws
			// ArgumentOutOfRangeException.
			return item.ConversationID ?? item.ConversationIndex.Substring(12, 32);
		}

		/// <summary>
		/// Filters this folder first, then starts searches for all child folders at once and waits
		/// for every one of them. The folder's own hits keep their filter order, and each child's
		/// results are sorted by LastModificationTime before they are appended.
		/// </summary>
		public async static Task<List<Office.MailItem>> SearchEmailsAsync(string query, Office.MAPIFolder folder, CancellationToken cancellationToken)
		{
			List<Office.MailItem> results = new List<Office.MailItem>();
			List<Task<List<Office.MailItem>>> searchTasks = new List<Task<List<Office.MailItem>>>();

			results.AddRange(await FilterFolderByQueryAsync(folder, query));

			// Cancellation is checked only after this folder's own filtering, before any subfolder
			// search starts. A cancelled token therefore throws OperationCanceledException and
			// stops the descent.
			cancellationToken.ThrowIfCancellationRequested();

			if (folder.Folders.Count > 0)
			{
				foreach (Office.MAPIFolder childFolder in folder.Folders)
				{
					searchTasks.Add(SearchEmailsAsync(query, childFolder, cancellationToken));
				}
			}

			foreach (var result in await Task.WhenAll(searchTasks))
			{
				results.AddRange(result.OrderBy(x => x.LastModificationTime));
			}

			return results;
		}

		/// <summary>
		/// Runs the Inbox tree and then the Sent Items tree one after the other. Every query has to
		/// match, and the combined result comes back newest SentOn first.
		/// </summary>
		public static async Task<Office.MailItem[]> SearchEmailsInInboxAndSentFoldersAsync(params string[] queries)
		{
			var inbox = GetOutlookInboxFolder();
			var sent = GetOutlookSentFolder();

			var emails = await SearchEmailsAsync(queries, inbox);
			emails.AddRange(await SearchEmailsAsync(queries, sent));

			return emails.OrderByDescending(x => x.SentOn).ToArray();
		}

		/// <summary>
		/// The sequential, uncancellable counterpart of the single-query search: subfolders are
		/// visited one at a time, in collection order.
		/// </summary>
		public static async Task<List<Office.MailItem>> SearchEmailsAsync(string[] queries, Office.MAPIFolder folder)
		{
			var searchResults = new List<Office.MailItem>();

			searchResults.AddRange(await SearchEmailsByQueriesAsync(queries, folder));

			if (folder.Folders.Count > 0)
			{
				foreach (Office.MAPIFolder childFolder in folder.Folders)
				{
					searchResults.AddRange(await SearchEmailsAsync(queries, childFolder));
				}
			}

			return searchResults;
		}

		/// <summary>
		/// Exceptions are logged rather than thrown. The list returned holds whatever items were
		/// gathered before the failure, possibly none.
		/// </summary>
		private static async Task<List<Office.MailItem>> SearchEmailsByQueriesAsync(string[] queries, Office.MAPIFolder folder)
		{
			var results = new List<Office.MailItem>();
			Office.Items items = null;
			var stopwatch = Stopwatch.StartNew();

			await DispatcherHelper.DispatchAsync(() =>
			{
				try
				{
					items = folder.Items;
					foreach (var query in queries)
					{
						// Each query narrows the previous result, so all queries must match; an
						// empty array returns every item in the folder. Each collection that is
						// narrowed further is released.
						var restricted = items.Restrict(query);
						Marshal.ReleaseComObject(items);
						items = restricted;
					}

					// Capacity is the restricted count; entries that are not MailItem are released
					// and leave the list shorter.
					results = new List<Office.MailItem>(items.Count);
					foreach (var item in items)
					{
						if (item is Office.MailItem mailItem)
						{
							results.Add(mailItem);
						}
						else
						{
							Marshal.ReleaseComObject(item);
						}
					}
				}
				catch (Exception ex)
				{
					if (folder != null)
					{
						logger.Error(ex, $"Failed to process folder {folder.Name}.");
					}
					else
					{
						logger.Error(ex);
					}
				}
				finally
				{
					// Releases the last restricted collection, or folder.Items itself when the
					// queries array was empty.
					if (items != null)
					{
						Marshal.ReleaseComObject(items);
					}
				}
			});
			stopwatch.Stop();
			logger.Trace("Local search took {0}ms", stopwatch.ElapsedMilliseconds);

			return results;
		}

		/// <summary>
		/// Walks the restricted items with GetFirst and GetNext, keeping MailItem entries and
		/// releasing the rest. As with the multi-query variant, a failure is logged and the items
		/// collected before it are returned.
		/// </summary>
		public static async Task<List<Office.MailItem>> FilterFolderByQueryAsync(Office.MAPIFolder folder, string query)
		{
			var results = new List<Office.MailItem>();
			Office.Items items = null;
			var stopwatch = Stopwatch.StartNew();

			await DispatcherHelper.DispatchAsync(() =>
			{
				try
				{
					items = folder.Items.Restrict(query);

					// Iterate through items using GetFirst() and GetNext()
					var item = items.GetFirst();
					while (item != null)
					{
						if (item is Office.MailItem mailItem)
						{
							results.Add(mailItem); // Add to the List
						}
						else
						{
							// Release the item if it's not a MailItem
							Marshal.ReleaseComObject(item);
						}

						// Move to the next item
						item = items.GetNext();
					}
				}
				catch (Exception ex)
				{
					if (folder != null)
					{
						logger.Error(ex, "Failed to process folder {name}.", folder.Name);
					}
					else
					{
						logger.Error(ex);
					}
				}
				finally
				{
					if (items != null)
					{
						Marshal.ReleaseComObject(items);
					}
				}
			});

			stopwatch.Stop();
			logger.Trace("Local search took {elapsed}ms and found {count} items.", stopwatch.ElapsedMilliseconds, results.Count);

			return results;
		}

		/// <summary>
		/// Returns an empty list for a null item, a null Attachments collection, or a rich-text
		/// body. Attachments with zero size or no file name are dropped before any property is
		/// read. The three properties are read concurrently for each attachment, and
		/// IsRealAttachment makes the final decision.
		/// </summary>
		public static async Task<List<Office.Attachment>> GetRealAttachmentsAsync(this Office.MailItem item)
		{
			var result = new List<Office.Attachment>();
			if (item is null || item.Attachments is null)
			{
				return result;
			}

			if (item.BodyFormat == Office.OlBodyFormat.olFormatRichText)
			{
				return result;
			}

			var stopwatch = Stopwatch.StartNew();

			var attachments = item.Attachments
						.OfType<Office.Attachment>()
						.Where(attachment => attachment.Size != 0 && !string.IsNullOrEmpty(attachment.FileName))
						.ToList();

			foreach (var attachment in attachments)
			{
				var flagsTask = attachment.TryGetAsync<int>(PropertySchemas.Flags);
				var contentIdTask = attachment.TryGetAsync<string>(PropertySchemas.ContentId);
				var hiddenTask = attachment.TryGetAsync<bool>(PropertySchemas.Hidden);

				await Task.WhenAll(flagsTask, contentIdTask, hiddenTask);

				var flags = -1;
				var contentId = string.Empty;
				var isHidden = false;
				try
				{
					// Item2 of each TryGetAsync tuple is the value that was read. If any read
					// throws here, that attachment is skipped instead of being judged with the
					// defaults above.
					flags = flagsTask.Result.Item2;
					contentId = contentIdTask.Result.Item2;
					isHidden = hiddenTask.Result.Item2;
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Failed to get attachment properties");
					continue;
				}

				if (IsRealAttachment(item, flags, attachment.FileName, contentId, isHidden))
				{
					result.Add(attachment);
				}
			}

			stopwatch.Stop();
			logger.Trace("Attachments found in {elapsed}ms.", stopwatch.ElapsedMilliseconds);

			return result;
		}

		/// <summary>
		/// Only resolved recipients contribute addresses; unresolved ones are skipped entirely.
		/// Duplicates are kept, and a distribution list adds all of its expanded members.
		/// </summary>
		public async static Task<List<string>> GetAllRecipientEmailAddressesAsync(this Office.Recipients recipients)
		{
			var recipientsListResolved = new List<string>();

			if (recipients is null)
			{
				return new List<string>();
			}

			foreach (Office.Recipient recipient in recipients)
			{
				if (recipient.Resolved)
				{
					recipientsListResolved.AddRange(await GetEmailAddressAsync(recipient.AddressEntry));
				}
			}

			return recipientsListResolved;
		}

		/// <summary>
		/// An unresolved recipient yields its raw Address string as it stands, with no SMTP lookup.
		/// </summary>
		public static async Task<List<string>> GetEmailAddressesAsync(this Office.Recipient recipient)
		{
			if (recipient is null)
			{
				return new List<string>();
			}

			if (!recipient.Resolved)
			{
				return new List<string> { recipient.Address };
			}

			return await GetEmailAddressAsync(recipient.AddressEntry);
		}

		/// <summary>
		/// Tries three sources in order: the Sender entry, then the sending account's SmtpAddress,
		/// then the session's current user. A Sender entry that resolves to no address gives null,
		/// and the later sources are not tried.
		/// </summary>
		public static async Task<string> GetSenderEmailAddressAsync(this Office.MailItem mailItem)
		{
			if (mailItem.Sender != null)
			{
				return (await GetEmailAddressAsync(mailItem.Sender)).FirstOrDefault();
			}

			if (mailItem.SendUsingAccount != null)
			{
				return mailItem.SendUsingAccount.SmtpAddress;
			}

			return (await mailItem.Session?.CurrentUser?.GetEmailAddressesAsync())?.FirstOrDefault();
		}

		/// <summary>
		/// In a plain-text message every attachment counts. Otherwise an attachment is excluded
		/// when the HTML body contains cid: plus its file name or its content id, when flags equal
		/// 4, or when it is hidden. For example, a content id img1 with cid:img1 present in the
		/// body is excluded.
		/// </summary>
		private static bool IsRealAttachment(Office.MailItem item, int flags, string fileName, string contentId, bool isHidden)
		{
			var flagIsHidden = flags == 4;
			var isInBody = item.HTMLBody?.Contains("cid:" + fileName) == true;
			var isInBodyById = string.IsNullOrEmpty(contentId) == false && item.HTMLBody?.Contains("cid:" + contentId) == true;

			return item.BodyFormat == Office.OlBodyFormat.olFormatPlain || !(isInBody || isInBodyById || flagIsHidden || isHidden);
		}

		/// <summary>
		/// Maps the entry's user type to addresses. Exchange users give PrimarySmtpAddress,
		/// distribution lists are expanded member by member through recursion, and SMTP or contact
		/// entries give Address. Any other type, or an Exchange user that cannot be loaded, gives
		/// an empty list, and errors are logged with partial results kept.
		/// </summary>
		private static async Task<List<string>> GetEmailAddressAsync(Office.AddressEntry addressEntry)
		{
			var result = new List<string>();
			if (addressEntry is null)
			{
				return result;
			}

			var stopwatch = Stopwatch.StartNew();
			await DispatcherHelper.DispatchAsync(() =>
			{
				var addressType = addressEntry.AddressEntryUserType;
				try
				{
					switch (addressType)
					{
						case Office.OlAddressEntryUserType.olExchangeUserAddressEntry:
						case Office.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry:
							var exchangeUser = addressEntry.GetExchangeUser();
							if (exchangeUser is null)
							{
								break;
							}

							result.Add(exchangeUser.PrimarySmtpAddress);
							break;
						case Office.OlAddressEntryUserType.olExchangeDistributionListAddressEntry:
							var members = addressEntry.GetExchangeDistributionList().Members;

							foreach (var member in members)
							{
								if (member is Office.AddressEntry entry)
								{
									// A member that is itself a list is expanded by the same
									// method, so nested lists flatten into one address list.
									result.AddRange(GetEmailAddressAsync(entry).Result);
								}
							}

							break;

						case Office.OlAddressEntryUserType.olSmtpAddressEntry:
						case Office.OlAddressEntryUserType.olOutlookContactAddressEntry:

							result.Add(addressEntry.Address);
							break;
						default:
							break;
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Filing: Parsing email address(-es) failed.");
				}
			});
			stopwatch.Stop();
			logger.Trace("Address resolved in {elapsed}ms.", stopwatch.ElapsedMilliseconds);
			return result;
		}

		public static string GetDomainName(this string emailAddress)
		{
			if (string.IsNullOrWhiteSpace(emailAddress))
			{
				return string.Empty;
			}

			var emailAddressParts = emailAddress.Split('@');
			if (emailAddressParts.Length != 2)
			{
				return string.Empty;
			}

			return emailAddressParts[1];
		}

		/// <summary>
		/// Returns null when no sender address can be found, and an empty string when the address
		/// has no single @.
		/// </summary>
		public static async Task<string> GetSenderDomainNameAsync(this Office.MailItem mailItem)
		{
			var senderEmailAddress = await GetSenderEmailAddressAsync(mailItem);
			return senderEmailAddress?.GetDomainName();
		}

		public static async Task<List<string>> GetAllRelatedEmailAddressesAsync(this Office.MailItem item)
		{
			var recipientList = item.Recipients.Cast<Office.Recipient>();
			var allAddresses = new List<string>();

			foreach (var recipient in recipientList)
			{
				var addresses = await recipient.GetEmailAddressesAsync();
				allAddresses.AddRange(addresses);
			}

			var emailFrom = await item.GetSenderEmailAddressAsync();
			if (!string.IsNullOrWhiteSpace(emailFrom) && !allAddresses.Contains(emailFrom))
			{
				allAddresses.Add(emailFrom);
			}

			return allAddresses.Distinct().ToList();
		}

		/// <summary>
		/// Recipient.Type is an int, so the enum is cast before comparing. Only recipients of the
		/// requested kind, such as To or Cc, are expanded, and the result is made distinct.
		/// </summary>
		public static async Task<List<string>> GetEmailAddressesAsync(this Office.MailItem item, Office.OlMailRecipientType addressType)
		{
			if (item is null)
			{
				return new List<string>();
			}

			var recipientList = item.Recipients.OfType<Office.Recipient>();

			var returnList = new List<string>();

			foreach (var recipient in recipientList)
			{
				if (recipient.Type != (int)addressType)
				{
					continue;
				}

				var emailAddresses = await recipient.GetEmailAddressesAsync();
				returnList.AddRange(emailAddresses);
			}

			return returnList.Distinct().ToList();
		}

		/// <summary>
		/// Returns ConversationTopic rather than Subject, but only when Subject is non-blank.
		/// </summary>
		public static string GetCleanedSubject(Office.MailItem mailItem)
		{
			if (!string.IsNullOrWhiteSpace(mailItem.Subject))
			{
				// A blank or whitespace subject gives an empty string, so the LIKE pattern becomes
				// '%' and matches every subject. The topic is returned as it is: each query escapes
				// it for its own syntax.
				return mailItem.ConversationTopic;
			}

			return string.Empty;
		}

		/// <summary>
		/// Each call looks up the MAPI namespace of the add-in's Application again and returns the
		/// default store's Inbox.
		/// </summary>
		public static Office.MAPIFolder GetOutlookInboxFolder()
		{
			return Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(Office.OlDefaultFolders.olFolderInbox);
		}

		public static Office.MAPIFolder GetOutlookSentFolder()
		{
			return Globals.ThisAddIn.Application.GetNamespace("MAPI").GetDefaultFolder(Office.OlDefaultFolders.olFolderSentMail);
		}

		/// <summary>
		/// Writes the current UTC time to the property tag in the constant, saves, and returns the
		/// same item so calls can chain. The two trace lines log only the date part of SentOn
		/// before and after the change.
		/// </summary>
		public static Office.MailItem SetSentOnValue(this Office.MailItem mailItem)
		{
			logger.Trace("SentOn value before changes is: {Timestamp}", mailItem.SentOn.ToLongDateString());

			const string PR_MESSAGE_DELIVERY_TIME = @"http://schemas.microsoft.com/mapi/proptag/0x00390040";
			DateTime dtTime = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
			mailItem.PropertyAccessor.SetProperty(PR_MESSAGE_DELIVERY_TIME, dtTime);
			mailItem.Save();

			logger.Trace("SentOn value after changes is: {Timestamp}", mailItem.SentOn.ToLongDateString());
			return mailItem;
		}

		/// <summary>
		/// Single quotes are doubled for the DASL string; double quotes need no escaping inside it.
		/// </summary>
		private static string EscapeCharacters(string text) => text?.Replace("'", "''");
	}
}
