/*
 * Drives filing the way the user starts it, through ribbon callbacks called by name as Office
 * would, and also calls FilingService, RecentService, CategoryService and the vault helpers
 * directly. Each test runs in a fresh AddIn over copies of the mailbox and the vault data file.
 * Results are read from email objects found by Message-ID in the data file, from mail categories
 * and from the settings JSON. FileToContoso files a mail to the recent customer destination and is
 * shared with BackgroundTests.
 */
using System;
using System.Linq;
using System.Threading;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OutlookHost;
using Xunit;

namespace IxreDex.Tests
{
    /// <summary>
    /// Save to M-Files from the mail's context menu, Show in M-Files, and the filing under them.
    /// </summary>
    public class FilingTests
    {
        [Fact]
        public void SaveToMFilesFromTheContextMenuFilesTheMailToItsRecentDestination()
        {
            using (var addIn = new AddIn())
            {
                var mail = addIn.Select("Inbox/offer.eml");

                // The dynamic menu's XML lists the recent destination; its button id and tag,
                // customer type 101 and id 1, are what the next click passes back.
                var menu = (string)addIn.Click("SaveToMFiles_ContentCallback", "SaveToMFilesContextMenuButton");
                addIn.Click("SaveToMFilesButton_ClickCallback", "recentId1", "101_1");

                Assert.Contains("<button id=\"recentId1\" tag=\"101_1\" label=\"Customer: Contoso Ltd\"", menu);
                Assert.Contains("onAction=\"OpenSaveToMFilesDialogButton_ClickCallback\"", menu);
                var email = addIn.Email("<offer-0001@contoso.com>");
                Assert.NotNull(email);
                Assert.Equal(new[] { AddIn.Contoso }, AddIn.Property(email, AddIn.CustomerProperty).Values<int>());
                // Property 1021 points at conversation object 1; the single type-21 object has the
                // mail's subject in property 0.
                Assert.Equal(new[] { 1 }, AddIn.Property(email, 1021).Values<int>());
                // The mail is stored as one file with the msg extension.
                Assert.Equal("msg", (string)email["files"].Single()["extension"]);
                Assert.Equal("Offer for the website relaunch", (string)AddIn.Property(addIn.Objects(21).Single(), 0));
                Assert.Equal("Filed to IxreDex Sample Vault", mail.Categories);
            }
        }

        [Fact]
        public void ShowInMFilesFindsAFiledMailAndTellsTheUserOfOneNeverFiled()
        {
            using (var addIn = new AddIn())
            using (var user = User.Answers(1))
            {
                var filed = addIn.Mail("Inbox/offer.eml");
                // The offer is filed first, so it is found through its category.
                FileToContoso(addIn, filed);

                var shown = addIn.ThisAddIn.FilingService.TryShowInMFilesAsync(filed, AddIn.VaultId).Result;
                addIn.Select("Inbox/newsletter.eml");
                // The newsletter was never filed, so the button must tell the user it was not
                // found.
                addIn.Click("ShowInMFilesButton_ClickCallback", "ShowInMFilesButton");

                Assert.True(shown.Shown);
                Assert.True(shown.FoundInCategories);
                Assert.Equal("The email \"Fabrikam newsletter\" was not found in M-Files.", user.LastMessage);
            }
        }

        /// <summary>
        /// The buttons act on the mail of the window in front: the one selected in the explorer
        /// while another mail is open in a window, and the open mail in its own window.
        /// </summary>
        [Fact]
        public void ShowInMFilesActsOnTheMailOfTheWindowInFront()
        {
            using (var addIn = new AddIn())
            using (var user = User.Answers(1))
            {
                FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));
                // Opening the newsletter in its own window; Do waits for the work its window
                // events start.
                addIn.Do(() => addIn.Mail("Inbox/newsletter.eml").Display());

                addIn.Select("Inbox/offer.eml");
                // Select brings the explorer to the front, so the Home button acts on the filed
                // offer and no message is shown.
                addIn.Click("ShowInMFilesButton_ClickCallback", "Home_ShowInMFilesButton");
                var messageForTheSelectedMail = user.LastMessage;
                // Displaying the newsletter again brings its window to the front, so the inspector
                // button acts on the newsletter.
                addIn.Do(() => addIn.Mail("Inbox/newsletter.eml").Display());
                addIn.Click("ShowInMFilesButton_ClickCallback", "ShowInMFilesButton");

                Assert.Null(messageForTheSelectedMail);
                Assert.Equal("The email \"Fabrikam newsletter\" was not found in M-Files.", user.LastMessage);
            }
        }

        [Fact]
        public void AMailFoundAsADocumentIsShownAndTaggedAgain()
        {
            // The first type-0 object gets the newsletter's Message-ID in property 83, so the mail
            // is found as a document even though it has no category.
            using (var addIn = new AddIn(a => a.EditData(data =>
                ((JArray)data["vaults"][0]["objects"].First(o => (int)o["type"] == 0)["properties"]).Add(JObject.FromObject(new { def = 83, type = "MFDatatypeText", value = "<newsletter-0042@fabrikam.com>" })))))
            {
                var mail = addIn.Mail("Inbox/newsletter.eml");

                var shown = addIn.ThisAddIn.FilingService.TryShowInMFilesAsync(mail, AddIn.VaultId).Result;

                Assert.True(shown.Shown);
                Assert.False(shown.FoundInCategories);
                Assert.Equal(AddIn.VaultName, shown.FoundInVaultName);
                Assert.Equal("Filed to IxreDex Sample Vault", mail.Categories);
            }
        }

        [Fact]
        public void OnlyTheFiledToCategoriesNameVaults()
        {
            using (var addIn = new AddIn())
            {
                var mail = addIn.Mail("Inbox/offer.eml");
                mail.Categories = "Filed to Vault A, Attachments filed to Vault B, Important, Filed to Vault C";

                // Only categories that start with "Filed to " count: the attachments category and
                // "Important" are skipped and the order is kept.
                Assert.Equal(new[] { "Vault A", "Vault C" }, new CategoryService().GetMFilesCategories(mail));
            }
        }

        [Fact]
        public void TheRecentListKeepsTheTenNewestDestinationsNewestFirst()
        {
            using (var addIn = new AddIn())
            {
                for (int id = 1; id <= 11; id++)
                {
                    // The update isn't awaited; WaitForWork after each call keeps the eleven
                    // additions in order.
                    addIn.ThisAddIn.RecentService.UpdateRecentListAsync(AddIn.VaultId, new FilingObjectDto { Id = id, ObjectTypeId = AddIn.CustomerType, Name = "Customer " + id });
                    addIn.WaitForWork();
                }

                var recents = addIn.ThisAddIn.RecentService.GetRecentListAsync(AddIn.VaultId, CancellationToken.None).Result;

                // Id 1 matches the preset recent entry and is the oldest of eleven, so it is
                // pushed out: the list holds ids 11 down to 2.
                Assert.Equal(Enumerable.Range(2, 10).Reverse(), recents.Select(r => r.Id));
                Assert.Equal(10, JArray.Parse(addIn.Settings.RecentFilingObjectListJson).Count);
            }
        }

        /// <summary>
        /// Filed to a project, the mail also gets the project's customer, which its sender's domain
        /// doesn't give.
        /// </summary>
        [Fact]
        public void AMailFiledToAProjectAlsoGetsTheProjectsCustomer()
        {
            const string Headers = "From: Someone <someone@northwind.test>\nTo: Outlook User <outlook.user@example.com>\nSubject: Relaunch schedule\nDate: Mon, 02 Dec 2024 10:00:00 +0000\nMessage-ID: <schedule-0001@northwind.test>";
            using (var addIn = new AddIn(a => a.WriteMail("mailbox/Inbox/schedule.eml", Headers)))
            {
                var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
                // The destination is project 3 of type 102, named as if found by search.
                setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(new FilingObjectDto { Id = 3, ObjectTypeId = 102, Name = "Contoso website relaunch" }, SourceType.Search);

                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Inbox/schedule.eml")).Wait();

                var email = addIn.Email("<schedule-0001@northwind.test>");
                // Property 1031 holds the project, and the customer property gets the project's
                // customer, which the sender's domain does not give.
                Assert.Equal(new[] { 3 }, AddIn.Property(email, 1031).Values<int>());
                Assert.Equal(new[] { AddIn.Contoso }, AddIn.Property(email, AddIn.CustomerProperty).Values<int>());
            }
        }

        /// <summary>
        /// A property that the vault's email settings map, and the vault doesn't have, is left out.
        /// </summary>
        [Fact]
        public void AMailIsFiledWhenAMappedPropertyIsNotInTheVault()
        {
            // The data's SubjectPD mapping is set to 9999, a definition the test expects the vault
            // not to have.
            using (var addIn = new AddIn(a => a.EditData(data => data.SelectToken("$..SubjectPD").Replace(9999))))
            {
                FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));

                Assert.NotNull(addIn.Email("<offer-0001@contoso.com>"));
            }
        }

        /// <summary>
        /// IDs are unique only within an object type; an entry of a type the vault doesn't have is
        /// left out.
        /// </summary>
        [Fact]
        public void TheRecentListNamesEachDestinationByTypeAndId()
        {
            using (var addIn = new AddIn(a =>
            {
                // The type-102 object gets id 1, so the customer and the project share an id.
                a.EditData(data => data["vaults"][0]["objects"].First(o => (int)o["type"] == 102)["id"] = 1);
                // Trace: the entries for types 101, 102 and 999 were added 101, 102 and 999
                // minutes ago, so the newest-first list is customer then project, and type 999 is
                // left out.
                a.Settings.RecentFilingObjectListJson = JsonConvert.SerializeObject(new[] { AddIn.CustomerType, 102, 999 }.Select(type =>
                    new SerializableRecentFilingObjectDto { Id = 1, ObjectTypeId = type, VaultId = AddIn.VaultId, TimeAddedUtc = DateTime.UtcNow.AddMinutes(-type) }));
            }))
            {
                var recents = addIn.ThisAddIn.RecentService.GetRecentListAsync(AddIn.VaultId, CancellationToken.None).Result;

                Assert.Equal(new[] { "Contoso Ltd", "Contoso website relaunch" }, recents.Select(r => r.Name));
            }
        }

        /// <summary>
        /// Filing to a vault that can't be opened now leaves its recent destinations as they were.
        /// </summary>
        [Fact]
        public void TheRecentListOfAVaultThatCannotBeOpenedIsKept()
        {
            const string OtherVault = "{00000000-0000-0000-0000-000000000001}";
            using (var addIn = new AddIn(a => a.Settings.RecentFilingObjectListJson = JsonConvert.SerializeObject(new[]
                { new SerializableRecentFilingObjectDto { Id = 7, ObjectTypeId = AddIn.CustomerType, VaultId = OtherVault, TimeAddedUtc = DateTime.UtcNow } })))
            {
                // The other vault's recent JSON before the update, which must come back unchanged.
                var stored = addIn.Settings.RecentFilingObjectListJson;

                addIn.ThisAddIn.RecentService.UpdateRecentListAsync(OtherVault, new FilingObjectDto { Id = 8, ObjectTypeId = AddIn.CustomerType, Name = "Customer 8" });
                addIn.WaitForWork();

                Assert.Equal(stored, addIn.Settings.RecentFilingObjectListJson);
            }
        }

        [Fact]
        public void EarlierMailsOfTheConversationAreFiledOnce()
        {
            using (var addIn = new AddIn())
            {
                // The reply is delivered and the answer sent, so the answer's conversation has
                // earlier mails to file.
                addIn.Application.DeliverMail(AddIn.Incoming("offer-reply.eml"));
                addIn.Do(() => addIn.Mail("Drafts/offer-answer.eml").Send());
                var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
                setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
                setup.FilePreviousMessages = true;

                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Sent Items/offer-answer.eml")).Wait();
                // The second filing runs with the same setup and must not create a second object
                // for offer-0002.
                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Sent Items/offer-answer.eml")).Wait();

                Assert.Single(addIn.Objects(20), o => (string)AddIn.Property(o, 83) == "<offer-0002@contoso.com>");
            }
        }

        /// <summary>
        /// Quotes in the subject don't keep the earlier mails of the conversation from being found.
        /// </summary>
        [Fact]
        public void EarlierMailsOfAConversationWithQuotesInItsSubjectAreFiled()
        {
            // The subject holds an apostrophe and double quotes; the answer points at the original
            // through In-Reply-To and References.
            const string Original = "From: Jane Smith <jane.smith@contoso.com>\nTo: Outlook User <outlook.user@example.com>\nSubject: Jane's \"express\" offer\nDate: Mon, 02 Dec 2024 10:00:00 +0000\nMessage-ID: <express-0001@contoso.com>";
            const string Answer = "From: Outlook User <outlook.user@example.com>\nTo: Jane Smith <jane.smith@contoso.com>\nSubject: RE: Jane's \"express\" offer\nDate: Mon, 02 Dec 2024 11:00:00 +0000\nMessage-ID: <express-0002@example.com>\nIn-Reply-To: <express-0001@contoso.com>\nReferences: <express-0001@contoso.com>";
            using (var addIn = new AddIn(a =>
            {
                a.WriteMail("mailbox/Inbox/express.eml", Original);
                a.WriteMail("mailbox/Sent Items/express-answer.eml", Answer);
            }))
            {
                var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
                setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
                setup.FilePreviousMessages = true;

                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Sent Items/express-answer.eml")).Wait();

                // The original was filed as an earlier mail of the answer's conversation.
                Assert.NotNull(addIn.Email("<express-0001@contoso.com>"));
            }
        }

        /// <summary>
        /// A class looked up by its ID doesn't stand for all the classes of its object type.
        /// </summary>
        [Fact]
        public void AClassLookedUpByIdLeavesTheClassesOfItsTypeWhole()
        {
            using (var addIn = new AddIn())
            {
                var vault = VaultHelpers.GetVaultAsync(AddIn.VaultId).Result;

                // Class 1 is looked up alone before the whole class list of type 0 is read.
                vault.GetObjectClassAsync(1).Wait();

                // The type-0 list still holds both classes 0 and 1, not only the one looked up.
                Assert.Equal(new[] { 0, 1 }, vault.GetClassesByObjectTypeIdAsync(0).Result.Select(c => c.Id).OrderBy(id => id));
            }
        }

        internal static void FileToContoso(AddIn addIn, Microsoft.Office.Interop.Outlook.MailItem mail, bool autoFileReplies = false)
        {
            var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
            // The filing setup comes from the settings, with the recent customer entry as the
            // destination.
            setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
            setup.AutoFileAllReplies = autoFileReplies;
            addIn.ThisAddIn.FilingService.FileEmailAsync(setup, mail).Wait();
            // Filing can post further work, such as category and recent-list updates, which
            // WaitForWork runs before the caller's asserts.
            addIn.WaitForWork();
        }
    }
}
