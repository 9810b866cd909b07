/*
 * Holds the same sync flags and time zone offset as SerializableVaultSettings, plus the vault's
 * display name. The offset starts at zero.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class VaultSettingsModel
    {
        public string VaultId { get; set; }
        public string VaultName { get; set; }
        public bool SyncNew { get; set; }
        public bool SyncExisting { get; set; }
        public bool SyncDeletes { get; set; }
        public TimeSpan TimeZoneOffset { get; set; } = TimeSpan.Zero;
    }
}
