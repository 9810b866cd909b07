using MFilesAPI;
using IxreDex.Dto;
using IxreDex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxreDex.Services
{
    /// <summary>
    /// Vault searches for documents, filing objects and changed emails.
    /// </summary>
    public interface ISearchService
    {
        Task<List<MetadataModel>> SearchDocumentsAsync(string vaultId, string searchText, int topCount);

        Task<List<FilingObjectDto>> SearchFilingObjectsAsync(string vaultId, string searchText, int topCount);

        /// <summary>
        /// Finds emails changed since the given UTC time, deleted ones when searchDeleted is true.
        /// </summary>
        Task<List<EmailDataDto>> SearchLastChangedObjectsAsync(string vaultId, bool searchDeleted, DateTime sinceModifiedDateUtc);

        /// <summary>
        /// A null since-date means no time limit; the result is the object a
        /// conversation was filed to.
        /// </summary>
        Task<FilingObjectDto> SearchFilingObjectByConversationId(string vaultId, string conversationId, int? defaultEmailClass, DateTime? sinceModifiedDateUtc);

		Task<FilingObjectDto> SearchFilingObjectPropertiesByKeywords(string vaultId, List<PropertySearchModel> propertySearchModels, DateTime? sinceModifiedDateUtc);

		Task<FilingObjectDto> SearchFilingObjectAttachmentPropertiesByKeywords(string vaultId, List<PropertySearchModel> propertySearchModels, DateTime? sinceModifiedDateUtc);

        /// <summary>
        /// looks to see if a given lookup item is included in a valuelist
        /// used in conjunction with Default Class properties that using
        /// filter value lists available to the Outlook Add-in
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="lookupItem"></param>
        /// <param name="valueListId"></param>
        /// <returns>True/false indicating inclusion in a valuelist</returns>
        Task<bool> IsValueInValueList(IVault vault, int lookupItem, int valueListId, int propertyDefId);
    }
}
