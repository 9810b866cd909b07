/*
 * The persisted form of a recent filing object: the ids of the object, its type and its optional
 * additional object, plus the vault and the UTC time added, with no names.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class SerializableRecentFilingObjectDto
	{
		public int Id { get; set; }
		public int ObjectTypeId { get; set; }
		public int? AdditionalFilingObjectId { get; set; }
		public int? AdditionalFilingObjectTypeId { get; set; }
		public string VaultId { get; set; }
		public DateTime TimeAddedUtc { get; set; }
	}
}
