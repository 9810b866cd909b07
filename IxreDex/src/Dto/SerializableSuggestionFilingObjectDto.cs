/*
 * A filing object tagged with a vault id; it adds nothing else.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class SerializableSuggestionFilingObjectDto:FilingObjectDto
	{
		public string VaultId { get; set; }
	}
}
