/*
 * An immutable result of a duplicate check: a flag and a duplicate path, both fixed at
 * construction.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class DuplicateResultDto
	{
		public bool HasDuplicate
		{
			get;
		}

		public string DuplicatePath
		{
			get;
		}

		public DuplicateResultDto(bool hasDuplicate, string path)
		{
			this.HasDuplicate = hasDuplicate;
			this.DuplicatePath = path;
		}
	}
}
