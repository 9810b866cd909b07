/*
 * A filing object that also carries a vault id and an optional default email class id. It can be
 * created empty or by copying a view-model filing object.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class SerializableFilingObjectDto:FilingObjectDto
	{
		public SerializableFilingObjectDto() { }
		/// <summary>
		/// Copies only the seven id, type and name fields; SortOrder, VaultId, DefaultEmailClassId
		/// and the source's TimeAddedUtc keep their defaults.
		/// </summary>
		public SerializableFilingObjectDto(ViewModelFilingObjectDto filingObject)
		{
			AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId;
			AdditionalFilingObjectName = filingObject.AdditionalFilingObjectName;
			AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId;
			Id = filingObject.Id;
			Name = filingObject.Name;
			ObjectTypeId = filingObject.ObjectTypeId;
			ObjectTypeName = filingObject.ObjectTypeName;
		}

		public string VaultId { get; set; }
		public int? DefaultEmailClassId { get; set; }
	}
}
