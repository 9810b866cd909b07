/*
 * Names the sources a filing object can come from, and defines a view-model form of it that
 * carries that source and a display order.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	public enum SourceType : byte
	{
		Search,
		Suggestion,
		Recent,
		AutoFiling,
		QuickFiling,
		AutoFilingQueue
	}

	[ExcludeFromCodeCoverage]
	public class ViewModelFilingObjectDto:RecentFilingObjectDto
	{
		public int Order { get; set; } = -1;
		public SourceType SourceType { get; set; }

		public static ViewModelFilingObjectDto CreateFromFilingObject(FilingObjectDto filingObject, SourceType sourceType)
		{
			// Only the id, type and name fields are copied, so SortOrder, VaultId and TimeAddedUtc
			// keep their defaults and Order stays at -1.
			return new ViewModelFilingObjectDto()
			{
				SourceType = sourceType,
				AdditionalFilingObjectId = filingObject.AdditionalFilingObjectId,
				AdditionalFilingObjectName = filingObject.AdditionalFilingObjectName,
				AdditionalFilingObjectTypeId = filingObject.AdditionalFilingObjectTypeId,
				Id = filingObject.Id,
				Name = filingObject.Name,
				ObjectTypeId = filingObject.ObjectTypeId,
				ObjectTypeName = filingObject.ObjectTypeName
			};
		}
	}
}
