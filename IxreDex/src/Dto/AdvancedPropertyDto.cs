/*
 * Carries one property value together with its definition id and its data type. All three are set
 * only through the constructor. UpdateDataType is the one way to change the type afterwards, and
 * it leaves the value as it is.
 */
using System.Diagnostics.CodeAnalysis;
using MFilesAPI;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class AdvancedPropertyDto
	{
		public int PropertyDefinitionId
		{
			get;
			private set;
		}

		public MFDataType DataType
		{
			get;
			private set;
		}

		public object Value
		{
			get;
			private set;
		}

		public AdvancedPropertyDto()
		{
		}

		public AdvancedPropertyDto(int propertyDefinitionId, MFDataType dataType, object value)
		{
			PropertyDefinitionId = propertyDefinitionId;
			DataType = dataType;
			Value = value;
		}

		public void UpdateDataType(MFDataType dataType)
		{
			DataType = dataType;
		}
	}
}
