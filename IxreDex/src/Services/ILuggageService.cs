/*
 * A contract for filing an Outlook mail item asynchronously, either from a default folder or as a
 * new sent item.
 */
using Microsoft.Office.Interop.Outlook;
using System.Threading.Tasks;

namespace IxreDex.Services
{
    public interface ILuggageService
    {
        Task FileEmailAsync(MailItem item, OlDefaultFolders folder);
        Task FileNewSentItemAsync(MailItem replyBeingSent);
    }
}
