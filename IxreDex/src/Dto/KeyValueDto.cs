/*
 * Pairs an integer id with a string value; both stay settable after construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class KeyValueDto
    {
		public int Id { get; set; }
		public string Value { get; set; }

		public KeyValueDto(int id, string value)
		{
			Id = id;
			Value = value;
		}
	}
}
