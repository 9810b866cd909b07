using IxreDex.Models;
using System;
using System.Collections.Generic;

namespace IxreDex.Helpers
{
    public class SerializableVaultSettingsEqualityComparer : IEqualityComparer<SerializableVaultSettings>
    {
        /// <summary>
        /// Two settings whose VaultId is null are equal whatever their sync flags are, and
        /// GetHashCode gives them all the same hash.
        /// </summary>
        public bool Equals(SerializableVaultSettings x, SerializableVaultSettings y)
        {
            if (x is null && y is null)
            {
                return true;
            }
            if (x is null || y is null)
            {
                return false;
            }
            if (x.VaultId is null && y.VaultId is null)
            {
                return true;
            }
            if (x.VaultId is null || y.VaultId is null)
            {
                return false;
            }

            // VaultId is compared case-sensitively through string Equals.
            return x.VaultId.Equals(y.VaultId) &&
                   x.SyncExisting == y.SyncExisting &&
                   x.SyncDeletes == y.SyncDeletes &&
                   x.SyncNew == y.SyncNew;
        }

        public int GetHashCode(SerializableVaultSettings obj)
        {
            // A null setting or VaultId hashes to 0, consistent with such pairs being equal.
            if (obj?.VaultId is not null)
            {
                var tuple = Tuple.Create(obj.VaultId, obj.SyncExisting, obj.SyncDeletes, obj.SyncNew);
                return tuple.GetHashCode();
            }
            return 0;
        }
    }
}
