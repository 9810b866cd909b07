/*
 * Holds one vault's flags for syncing new, existing and deleted items, plus a time zone offset
 * that defaults to zero.
 */
using System;

namespace IxreDex.Models
{
    public class SerializableVaultSettings
    {
        public string VaultId { get; set; }
        public bool SyncNew { get; set; }
        public bool SyncExisting { get; set; }
        public bool SyncDeletes { get; set; }
        public TimeSpan TimeZoneOffset { get; set; } = TimeSpan.Zero;
    }
}
