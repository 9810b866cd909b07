/*
 * An internal exception with a fixed message stating that Lookup and Multi-select Lookup data
 * types are unsupported.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Exceptions
{
    [ExcludeFromCodeCoverage]
    internal class LookupsNotSupportedException : System.Exception
    {
        public LookupsNotSupportedException() : base("Lookup and Multi-select Lookup data types are not supported.")
        {
        }
    }
}
