/*
 * Checks Save Attachments end to end. The offer mail is first filed to a customer, which gives its
 * sender a filing location. The invoices mail is then filed through the button. A scripted user
 * answer, set by User.Answers, handles any prompt, and its LastMessage records what the user was
 * finally told.
 */
using System;
using System.Linq;
using System.Text;
using OutlookHost;
using Xunit;

namespace IxreDex.Tests
{
    public class SaveAttachmentsTests
    {
        [Fact]
        public void SaveAttachmentsFilesEachAttachmentToWhereTheSendersMailWasFiled()
        {
            using (var addIn = new AddIn())
            using (var user = User.Answers(1))
            {
                // Filing the sender's earlier mail is what gives the attachments a place to go.
                FilingTests.FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));
                var mail = addIn.Select("Inbox/invoices.eml");

                addIn.Click("SaveAttachmentsButton_ClickCallback", "SaveAttachmentsButton");

                // Only objects whose property 100 is 1 are kept as the attachment documents.
                var documents = addIn.Objects(0).Where(d => (int)AddIn.Property(d, 100) == 1).ToList();
                Assert.Equal("Files were filed. First M-Files URL - IxreDex Sample Vault", user.LastMessage);
                // Each document's single file is Base64 text decoded as UTF-8 and sorted, so the
                // filing order does not matter.
                Assert.Equal(new[] { "Invoice 1001: design work, 4 200 EUR", "Invoice 1002: hosting, 300 EUR" },
                    documents.Select(d => Encoding.UTF8.GetString(Convert.FromBase64String((string)d["files"].Single()["content"]))).OrderBy(t => t));
                // Each document must carry exactly one customer, the one the offer mail was filed
                // to.
                Assert.All(documents, d => Assert.Equal(new[] { AddIn.Contoso }, AddIn.Property(d, AddIn.CustomerProperty).Values<int>()));
                Assert.Equal("Attachments filed to IxreDex Sample Vault", mail.Categories);
            }
        }

        [Fact]
        public void AMailWithoutAttachmentsReportsFilingFailed()
        {
            using (var addIn = new AddIn())
            using (var user = User.Answers(1))
            {
                FilingTests.FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));
                addIn.Select("Inbox/offer.eml");

                addIn.Click("SaveAttachmentsButton_ClickCallback", "SaveAttachmentsButton");

                Assert.Equal("Filing to M-Files failed.", user.LastMessage);
                // Only the object from the earlier offer filing exists, so a mail without
                // attachments creates nothing.
                Assert.Single(addIn.Objects(0));
            }
        }
    }
}
