/*
 * Carries per-vault settings for filing an email: the object to file it to, an optional default
 * class, and flags for which parts to file and which metadata cards to show.
 */
using System.Diagnostics.CodeAnalysis;
using IxreDex.Dto;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class FileEmailSetupModel
    {
        public string VaultId { get; set; }
        public ViewModelFilingObjectDto FileToObject { get; set; }
        public int? DefaultEmailClass { get; set; }
        public bool FileAttachmentsOnly { get; set; }
        public bool AutoFileAllReplies { get; set; }
        public bool FilePreviousMessages { get; set; }
        public bool FileAttachmentsAsAVersion { get; set; }
        public bool ShowMetadataCardForAttachments { get; set; }
        public bool ShowMetadataCardForEmail { get; set; }
    }
}
