/*
 * The base shape for a filing object: its id, object type, name, an optional additional object and
 * a sort order, plus a display name built from them.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
    [ExcludeFromCodeCoverage]
    public class FilingObjectDto
    {
        #region Public Members

        public int Id { get; set; }

        public int ObjectTypeId { get; set; }

        public string ObjectTypeName { get; set; }

        public string Name { get; set; }

        public int? AdditionalFilingObjectId { get; set; }

        public int? AdditionalFilingObjectTypeId { get; set; }

        public string AdditionalFilingObjectName { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// The suffix is added only when both additional ids are set. For example, type "Customer",
        /// name "A" and additional name "B" give "Customer: A (B)"; if either id is null the result
        /// is "Customer: A".
        /// </summary>
        public string FormattedName => AdditionalFilingObjectId == null || AdditionalFilingObjectTypeId == null
                ? $"{ObjectTypeName}: {Name}"
                : $"{ObjectTypeName}: {Name} ({AdditionalFilingObjectName})";
        #endregion

    }
}
