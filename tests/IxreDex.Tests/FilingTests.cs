using System.Linq;
using System.Threading;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Services;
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

                var menu = (string)addIn.Click("SaveToMFiles_ContentCallback", "SaveToMFilesContextMenuButton");
                addIn.Click("SaveToMFilesButton_ClickCallback", "recentId1", "101_1");

                Assert.Contains("<button id=\"recentId1\" tag=\"101_1\" label=\"Customer: Contoso Ltd\"", menu);
                Assert.Contains("onAction=\"OpenSaveToMFilesDialogButton_ClickCallback\"", menu);
                var email = addIn.Email("<offer-0001@contoso.com>");
                Assert.NotNull(email);
                Assert.Equal(new[] { AddIn.Contoso }, AddIn.Property(email, AddIn.CustomerProperty).Values<int>());
                Assert.Equal(new[] { 1 }, AddIn.Property(email, 1021).Values<int>());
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
                FileToContoso(addIn, filed);

                var shown = addIn.ThisAddIn.FilingService.TryShowInMFilesAsync(filed, AddIn.VaultId).Result;
                addIn.Select("Inbox/newsletter.eml");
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
                addIn.Do(() => addIn.Mail("Inbox/newsletter.eml").Display());

                addIn.Select("Inbox/offer.eml");
                addIn.Click("ShowInMFilesButton_ClickCallback", "Home_ShowInMFilesButton");
                var messageForTheSelectedMail = user.LastMessage;
                addIn.Do(() => addIn.Mail("Inbox/newsletter.eml").Display());
                addIn.Click("ShowInMFilesButton_ClickCallback", "ShowInMFilesButton");

                Assert.Null(messageForTheSelectedMail);
                Assert.Equal("The email \"Fabrikam newsletter\" was not found in M-Files.", user.LastMessage);
            }
        }

        [Fact]
        public void AMailFoundAsADocumentIsShownAndTaggedAgain()
        {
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
                    addIn.ThisAddIn.RecentService.UpdateRecentListAsync(AddIn.VaultId, new FilingObjectDto { Id = id, ObjectTypeId = AddIn.CustomerType, Name = "Customer " + id });
                    addIn.WaitForWork();
                }

                var recents = addIn.ThisAddIn.RecentService.GetRecentListAsync(AddIn.VaultId, CancellationToken.None).Result;

                Assert.Equal(Enumerable.Range(2, 10).Reverse(), recents.Select(r => r.Id));
                Assert.Equal(10, JArray.Parse(addIn.Settings.RecentFilingObjectListJson).Count);
            }
        }

        [Fact]
        public void EarlierMailsOfTheConversationAreFiledOnce()
        {
            using (var addIn = new AddIn())
            {
                addIn.Application.DeliverMail(AddIn.Incoming("offer-reply.eml"));
                addIn.Do(() => addIn.Mail("Drafts/offer-answer.eml").Send());
                var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
                setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
                setup.FilePreviousMessages = true;

                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Sent Items/offer-answer.eml")).Wait();
                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, addIn.Mail("Sent Items/offer-answer.eml")).Wait();

                Assert.Single(addIn.Objects(20), o => (string)AddIn.Property(o, 83) == "<offer-0002@contoso.com>");
            }
        }

        internal static void FileToContoso(AddIn addIn, Microsoft.Office.Interop.Outlook.MailItem mail, bool autoFileReplies = false)
        {
            var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
            setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
            setup.AutoFileAllReplies = autoFileReplies;
            addIn.ThisAddIn.FilingService.FileEmailAsync(setup, mail).Wait();
            addIn.WaitForWork();
        }
    }
}
