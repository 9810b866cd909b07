/*
 * An immutable count of the attachments available and the attachments filed for one named vault,
 * set once through the constructor.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class FileAttachmentsResultDto
	{
		public string VaultName { get; }
		public int AttachmentsAvailable { get; }
		public int AttachmentsFiled { get; }

		public FileAttachmentsResultDto(string vaultName, int available, int filed)
		{
			VaultName = vaultName;
			AttachmentsAvailable = available;
			AttachmentsFiled = filed;
		}
	}
}
