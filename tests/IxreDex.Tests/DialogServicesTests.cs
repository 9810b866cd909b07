/*
 * Tests the services that the dialogs call, without the dialogs: filing a mail attachment as a new
 * version of an existing vault document, and serializing and comparing the per-vault sync
 * settings. Agreement reads document 5 afresh from the data file on each call, so each assert sees
 * what the service wrote.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using IxreDex.Helpers;
using IxreDex.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxreDex.Tests
{
    /// <summary>
    /// The services under the WPF dialogs, which don't run on Mono.
    /// </summary>
    public class DialogServicesTests
    {
        [Fact]
        public void FilingAnAttachmentAsAVersionReplacesTheDocumentsFile()
        {
            using (var addIn = new AddIn())
            {
                var mail = addIn.Mail("Inbox/invoices.eml");
                var attachment = MailItemHelper.GetRealAttachmentsAsync(mail).Result.First();
                // The guid of document 5 tells the service which document the attachment replaces.
                var guid = (string)Agreement(addIn)["guid"];

                addIn.ThisAddIn.FilingService.FileAttachmentAsync(Setup(), mail, attachment, guid).Wait();

                var agreement = Agreement(addIn);
                // The document's single file now holds the attachment's text, its version went
                // from 1 to 2, and it is checked in again.
                Assert.Equal("Invoice 1001: design work, 4 200 EUR", Encoding.UTF8.GetString(Convert.FromBase64String((string)agreement["files"].Single()["content"])));
                Assert.Equal(2, (int)agreement["version"]);
                Assert.False((bool)agreement["checkedOut"]);
            }
        }

        [Fact]
        public void ADocumentWithTwoFilesIsNotChanged()
        {
            using (var addIn = new AddIn(a => a.EditData(data =>
            {
                // The first type-0 object in the data gets a second copy of its first file before
                // start-up.
                var files = (JArray)data["vaults"][0]["objects"].First(o => (int)o["type"] == 0)["files"];
                files.Add(files[0].DeepClone());
            })))
            {
                var mail = addIn.Mail("Inbox/invoices.eml");
                var attachment = MailItemHelper.GetRealAttachmentsAsync(mail).Result.First();
                var before = Agreement(addIn)["files"].ToString();

                addIn.ThisAddIn.FilingService.FileAttachmentAsync(Setup(), mail, attachment, (string)Agreement(addIn)["guid"]).Wait();

                // A document with two files keeps its files as they were and is not left checked
                // out.
                Assert.Equal(before, Agreement(addIn)["files"].ToString());
                Assert.False((bool)Agreement(addIn)["checkedOut"]);
            }
        }

        [Fact]
        public void ThePerVaultSyncSettingsRoundTrip()
        {
            var models = new ObservableCollection<VaultSettingsModel>
            {
                new VaultSettingsModel { VaultId = AddIn.VaultId, VaultName = AddIn.VaultName, SyncNew = true, SyncDeletes = true, TimeZoneOffset = TimeSpan.FromHours(-5) },
                new VaultSettingsModel { VaultId = "{00000000-0000-0000-0000-000000000001}", VaultName = "Other", SyncExisting = true }
            };

            var json = VaultSettingsHelper.Serialize(models);
            var stored = VaultSettingsHelper.Deserialize(json);
            // Changed after json was taken, so the comparison with the old json must be false and
            // the one with a fresh serialization true.
            models[1].SyncExisting = false;

            Assert.Equal(TimeSpan.FromHours(-5), stored.Single(s => s.VaultId == AddIn.VaultId).TimeZoneOffset);
            Assert.True(stored.Single(s => s.VaultId == AddIn.VaultId).SyncDeletes);
            Assert.False(models.CompareSettings(json));
            Assert.True(models.CompareSettings(VaultSettingsHelper.Serialize(models)));
        }

        private static FileEmailSetupModel Setup() => SettingsHelper.GetFileEmailSetupModelFromSettings();

        private static JObject Agreement(AddIn addIn) => addIn.Objects(0).Single(d => (int)d["id"] == 5);
    }
}
