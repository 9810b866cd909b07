/*
 * Holds one property's name and value for display.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class MetadataPropertyModel
    {
        public string Name { get; set; }
        public bool Mandatory { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Marks mandatory properties with an asterisk, so Title becomes Title*.
        /// </summary>
        public string NameFormatted => Name + (Mandatory ? "*" : "");
    }
}
