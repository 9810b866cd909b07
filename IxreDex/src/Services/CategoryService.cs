/*
 * Adds, removes and reads per-vault filing labels in an Outlook mail item's Categories string,
 * which is handled as a list of entries joined by ", ". The add and sync methods wait on a
 * one-permit semaphore keyed by the item's EntryID in a static dictionary, so calls for the same
 * message from any instance run one at a time. The semaphore is dropped from the dictionary when
 * each call ends. Adding goes through SetCategoryAsync, which registers the label in the session's
 * category list before writing it. All writes to the item go through MailItemHelper.SafeSaveAsync.
 */
using Microsoft.Office.Interop.Outlook;
using IxreDex.Helpers;
using IxreDex.Resources;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxreDex.Services
{
	public class CategoryService : ICategoryService
	{
		private static readonly Logger logger = LogHelper.Logger;
		/// <summary>
		/// Used both to split and to join, so only entries separated by exactly comma-space are
		/// told apart: "A, B" gives "A" and "B".
		/// </summary>
		private const string CategorySeparator = ", ";

		/// <summary>
		/// Static, so instances share it; each semaphore allows one holder at a time.
		/// </summary>
		private static readonly ConcurrentDictionary<string, SemaphoreSlim> lockObjects =
			new ConcurrentDictionary<string, SemaphoreSlim>();

		public async Task<bool> SetMFilesCategoryAsync(MailItem mailItem, string vaultName)
		{
			string categoryLabel = IxreDex.Resources.IxreDex.FiledTo + " " + vaultName;
			// GetOrAdd hands back the semaphore already stored for this EntryID, so a second
			// caller waits on the same one.
			var lockObject = lockObjects.GetOrAdd(mailItem.EntryID, new SemaphoreSlim(1, 1));
			await lockObject.WaitAsync();
			try
			{
				return await SetCategoryAsync(mailItem, categoryLabel);
			}
			finally
			{
				lockObject.Release();
				// Removing the entry keeps the dictionary from holding a semaphore for every
				// message ever tagged.
				lockObjects.TryRemove(mailItem.EntryID, out _);
			}
		}

		public async Task<bool> SetMFilesAttachmentsCategoryAsync(MailItem mailItem, string vaultName)
		{
			// Same steps as SetMFilesCategoryAsync, with the attachments label instead.
			string categoryLabel = IxreDex.Resources.IxreDex.AttachmentsFiledTo + " " + vaultName;
			var lockObject = lockObjects.GetOrAdd(mailItem.EntryID, new SemaphoreSlim(1, 1));
			await lockObject.WaitAsync();
			try
			{
				return await SetCategoryAsync(mailItem, categoryLabel);
			}
			finally
			{
				lockObject.Release();
				lockObjects.TryRemove(mailItem.EntryID, out _);
			}
		}

		public async Task<bool> RemoveMFilesCategoryAsync(MailItem mailItem, string vaultName)
		{
			logger.Trace("Removing category.");
			// An item with no categories has nothing to remove, so false comes back without a
			// save.
			if (string.IsNullOrWhiteSpace(mailItem.Categories))
			{
				return false;
			}

			string categoryLabel = IxreDex.Resources.IxreDex.FiledTo + " " + vaultName;
			string autoCategoryLabel = IxreDex.Resources.IxreDex.AutoFiledTo + " " + vaultName;
			// A cheap substring test decides whether to rebuild at all; the exact,
			// case-insensitive match on trimmed entries happens in the filter below.
			if (mailItem.Categories.IndexOf(categoryLabel, StringComparison.OrdinalIgnoreCase) > -1 ||
			    mailItem.Categories.IndexOf(autoCategoryLabel, StringComparison.OrdinalIgnoreCase) > -1)
			{
				// Drops both the manual and the automatic label for this vault and keeps the rest
				// in order; with label L, "Red, L, Blue" becomes "Red, Blue".
				string resultCategories = string.Join(CategorySeparator,
					mailItem.Categories.Split(new[] { CategorySeparator }, StringSplitOptions.RemoveEmptyEntries)
						.Select(x => x.Trim())
						.Where(x => !x.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase) && 
						            !x.Equals(autoCategoryLabel, StringComparison.OrdinalIgnoreCase)));

				await MailItemHelper.SafeSaveAsync(mailItem, x => x.Categories = resultCategories);
				// True means a save was made, once the substring test matched.
				return true;
			}

			return false;
		}

		public List<string> GetMFilesCategories(MailItem mailItem)
		{
			string categories = mailItem.Categories;
			if (string.IsNullOrWhiteSpace(categories))
			{
				return new List<string>();
			}

			// The trailing space is part of the prefix, so only the vault name is left after it is
			// cut off.
			string tagPrefix = IxreDex.Resources.IxreDex.FiledTo + " ";
			return GetMFilesCategories(categories, tagPrefix);
		}

		public async Task SyncMFilesCategoriesAsync(MailItem sourceMailItem, MailItem targetMailItem)
		{
			// Only the target's EntryID is locked, as only the target is written; its categories
			// are replaced wholesale, not merged.
			var lockObject = lockObjects.GetOrAdd(targetMailItem.EntryID, new SemaphoreSlim(1, 1));
			await lockObject.WaitAsync();
			try
			{
				string categories = sourceMailItem.Categories;
				await MailItemHelper.SafeSaveAsync(targetMailItem, x => x.Categories = categories);
				logger.Debug(
					"Sync email with EntryID = {entryId} set {categories} taken from source email with EntryID = {entryId}.",
					targetMailItem.EntryID, categories, sourceMailItem.EntryID);
			}
			finally
			{
				lockObject.Release();
				lockObjects.TryRemove(targetMailItem.EntryID, out _);
			}
		}

		/// <summary>
		/// Returns true when the label was written or appended and false when the item already
		/// carries it (compared case-insensitively).
		/// </summary>
		private async Task<bool> SetCategoryAsync(MailItem mailItem, string categoryLabel)
		{
			logger.Trace("Adding category.");
			// The label is registered in the session's category list before the item is touched.
			UpdateOutlookCategories(categoryLabel);
			string messageId = await MailItemHelper.GetMessageIdAsync(mailItem);

			logger.Trace("MailItem.Categories = {categories}", mailItem.Categories);
			if (string.IsNullOrWhiteSpace(mailItem.Categories))
			{
				await MailItemHelper.SafeSaveAsync(mailItem, x => x.Categories = categoryLabel);
				logger.Info("Email with MessageID = {messageId} tagged with {categoryLabel}.", messageId, categoryLabel);
				return true;
			}

			// Entries are split but not trimmed here, so an existing entry is only found when it
			// matches the label exactly apart from case.
			if (!mailItem.Categories
				    .Split(new[] { CategorySeparator }, StringSplitOptions.RemoveEmptyEntries)
				    .Any(a => a.Equals(categoryLabel, StringComparison.OrdinalIgnoreCase)))
			{
				// The separator goes first so the result stays a valid list: "Red" plus this gives
				// "Red, L".
				categoryLabel = CategorySeparator + categoryLabel;
				await MailItemHelper.SafeSaveAsync(mailItem, x => x.Categories += categoryLabel);
				logger.Info("Email with MessageID = {messageId} appended tag of {categoryLabel}.", messageId,
					categoryLabel);
				return true;
			}

			logger.Info("Email with MessageID = {messageId} already tagged.", messageId);
			return false;
		}

		/// <summary>
		/// StartsWith here is case-sensitive, and an entry must be longer than the prefix, so a
		/// bare prefix yields no empty vault name.
		/// </summary>
		private List<string> GetMFilesCategories(string emailCategories, string tagPrefix)
		{
			logger.Trace("Getting categories with categories: {emailCategories}, prefix: {tagPrefix}", emailCategories, tagPrefix);
			return emailCategories.Split(new[] { CategorySeparator }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Trim())
				.Where(a => a.StartsWith(tagPrefix) && a.Length > tagPrefix.Length)
				.Select(a => a.Substring(tagPrefix.Length)).ToList();
		}

		/// <summary>
		/// Errors are logged and swallowed, so failing to register a category does not stop the
		/// item from being tagged.
		/// </summary>
		private void UpdateOutlookCategories(string categoryName)
		{
			try
			{
				OlCategoryColor categoryColor = OlCategoryColor.olCategoryColorBlue;
				// A null from the indexer is taken to mean the name is not yet in the list; new
				// names get the blue colour.
				if (Globals.ThisAddIn.Application.Session.Categories[categoryName] == null)
				{
					Globals.ThisAddIn.Application.Session.Categories.Add(categoryName, categoryColor);
				}
			}
			catch (System.Exception ex)
			{
				logger.Error(ex, "Categories: Updating Outlook categories failed.");
			}
		}
	}
}
