using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxreDex.Services
{
	/// <summary>
	/// Manages the categories that mark mail as filed into a vault; the Task&lt;bool&gt; results
	/// report the outcome per call.
	/// </summary>
	public interface ICategoryService
	{
		Task<bool> SetMFilesCategoryAsync(MailItem mailItem, string vaultName);
		Task<bool> SetMFilesAttachmentsCategoryAsync(MailItem mailItem, string vaultName);
		Task<bool> RemoveMFilesCategoryAsync(MailItem mailItem, string vaultName);
		List<string> GetMFilesCategories(MailItem mailItem);
		/// <summary>
		/// Sets the category of the target mail item from the source mail item.
		/// </summary>
		Task SyncMFilesCategoriesAsync(MailItem sourceMailItem, MailItem targetMailItem);
	}
}
