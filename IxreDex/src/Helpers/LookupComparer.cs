/*
 * Treats two MFiles Lookup values as equal when their Item numbers match, whatever else they hold,
 * and uses Item as the hash so equal lookups hash alike; two nulls count as equal.
 */
using MFilesAPI;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public class LookupComparer : IEqualityComparer<Lookup>
    {
        public bool Equals(Lookup x, Lookup y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Item == y.Item;
        }

        public int GetHashCode(Lookup obj) => obj.Item;
    }
}
