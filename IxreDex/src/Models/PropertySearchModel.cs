/*
 * Describes a search on one class property: the text to match and whether the search uses
 * wildcards.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class PropertySearchModel
    {
        public ClassPropertyModel Property { get; set; }
        public string SearchText { get; set; }
        public bool IsWildcardSearch { get; set; }
    }
}
