/*
 * Converts the vault sync settings held in an ObservableCollection to and from a JSON array of
 * SerializableVaultSettings, and checks whether a collection matches a stored JSON array.
 * Serialize and CompareSettings both collapse entries that share a VaultId down to the last one
 * before converting. Parse failures come back as null after an Error log.
 */
using IxreDex.Models;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace IxreDex.Helpers
{
    public static class VaultSettingsHelper
    {
        public static string Serialize(ObservableCollection<VaultSettingsModel> observableCollection)
        {
            if (observableCollection == null)
            {
                return null;
            }

            // GroupBy keeps groups in order of first appearance and items in source order, so for
            // vaults A, B, A the output is [A (the second A entry), B].
            var serializable = observableCollection.GroupBy(a => a.VaultId)
                                                   .Select(a => a.Last())
                                                   .Select(Convert)
                                                   .ToArray();

            return JsonConvert.SerializeObject(serializable);
        }

        public static SerializableVaultSettings[] Deserialize(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<SerializableVaultSettings[]>(json);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Settings: Parsing vault sync settings failed.");
                return null;
            }
        }

        public static bool CompareSettings(this ObservableCollection<VaultSettingsModel> observableCollection, string json)
        {
            // As in Serialize, duplicate vault ids collapse to the last entry, so the collection is
            // compared with what it saves.
            var current = observableCollection.GroupBy(a => a.VaultId).Select(a => a.Last()).Select(Convert).ToArray();
            var model = Deserialize(json);

            // JSON that cannot be parsed counts as a mismatch.
            if (model == null)
            {
                return false;
            }

            if (model.Length != current.Length)
            {
                return false;
            }

            // With equal lengths, any stored entry that has no equal current entry under the
            // comparer makes this false.
            return model.Except(current, new SerializableVaultSettingsEqualityComparer()).Count() == 0;
        }

        private static SerializableVaultSettings Convert(VaultSettingsModel vaultSettings)
        {
            return new SerializableVaultSettings
            {
                SyncDeletes = vaultSettings.SyncDeletes,
                SyncExisting = vaultSettings.SyncExisting,
                SyncNew = vaultSettings.SyncNew,
                VaultId = vaultSettings.VaultId,
                TimeZoneOffset = vaultSettings.TimeZoneOffset
            };
        }

        private static readonly Logger logger = LogHelper.Logger;
    }
}
