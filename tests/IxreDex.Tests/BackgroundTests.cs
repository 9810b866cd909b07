/*
 * Exercises the work the add-in does without the user: the mail send and delivery events, the
 * filing-queue timer, the delta-sync timer, suggestions, logger lookup, version checks and the
 * corrupt-settings toast. Most tests arrange state through the AddIn constructor's before
 * callback, the settings or the vault data file, so Outlook starts over that state. They then act
 * through Do, DeliverMail or a direct timer-handler call, and WaitForWork runs the add-in's posted
 * work before any assert. Results are read back from mail categories, mail user properties, the
 * saved settings JSON and the vault data file, where AddIn.Email finds an email object by the
 * Message-ID in property 83.
 */
using System;
using System.IO;
using System.Linq;
using IxreDex.Dto;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Services;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace IxreDex.Tests
{
    /// <summary>
    /// The work the add-in does by itself, on the events and timers that start-up joins.
    /// </summary>
    public class BackgroundTests
    {
        /// <summary>
        /// Message-ID of the reply delivered from offer-reply.eml; the asserts look up the vault
        /// email object the reply was filed as through this value.
        /// </summary>
        private const string ReplyId = "<offer-0002@contoso.com>";
        /// <summary>
        /// Email-object property that both the original and its reply must share when they belong
        /// to one filed conversation.
        /// </summary>
        private const int ConversationProperty = 1021;
        /// <summary>
        /// Per-vault sync settings for the sample vault with all three switches on; the delta-sync
        /// tests store it in VaultSettingsJson before start-up so the timer tick searches this
        /// vault.
        /// </summary>
        private const string SyncAll = "[{\"VaultId\":\"" + AddIn.VaultId + "\",\"SyncNew\":true,\"SyncExisting\":true,\"SyncDeletes\":true}]";

        /// <summary>
        /// The user files a mail with its replies: the "RE:" answer sent to it and the "RE:" reply
        /// that comes back follow it to the same destination and conversation.
        /// </summary>
        [Fact]
        public void RepliesToAMailFiledWithItsRepliesAreFiledToTheSameDestination()
        {
            using (var addIn = new AddIn())
            {
                // Filing with autoFileReplies set marks the original, so later mails of its thread
                // are filed with no user action.
                FilingTests.FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"), autoFileReplies: true);

                // Sending moves the draft into Sent Items, so the answer is fetched again from its
                // new path; Do waits for the add-in's send handler to finish.
                addIn.Do(() => addIn.Mail("Drafts/offer-answer.eml").Send());
                var answer = addIn.Mail("Sent Items/offer-answer.eml");
                // Delivery raises the new-mail event, and the explicit WaitForWork lets the
                // reply's filing finish before the asserts read the data file.
                var reply = addIn.Application.DeliverMail(AddIn.Incoming("offer-reply.eml"));
                addIn.WaitForWork();

                Assert.Equal("Filed to IxreDex Sample Vault", answer.Categories);
                // The answer carries its destination as a mail user property as well as the
                // category, and that property must name the sample customer.
                Assert.Equal(AddIn.Contoso, UserPropertiesHelper.GetFilingObjectAsync(answer).Result.Id);
                // The reply's email object points at exactly one customer, the same one the
                // original was filed to.
                Assert.Equal(new[] { AddIn.Contoso }, AddIn.Property(addIn.Email(ReplyId), AddIn.CustomerProperty).Values<int>());
                // Equal conversation values prove the reply joined the original's conversation
                // object rather than a new one.
                Assert.Equal(AddIn.Property(addIn.Email("<offer-0001@contoso.com>"), ConversationProperty), AddIn.Property(addIn.Email(ReplyId), ConversationProperty));
                Assert.Equal("Filed to IxreDex Sample Vault", reply.Categories);
            }
        }

        [Fact]
        public void WithoutAMarkedMailAnIncomingMailTakesTheCategoriesOfItsSentCopy()
        {
            // The sent copy and the incoming mail use the same headers and therefore the same
            // Message-ID; the note is addressed to the user themselves.
            const string Headers = "From: Outlook User <outlook.user@example.com>\nTo: Outlook User <outlook.user@example.com>\nSubject: Note to self\nDate: Mon, 02 Dec 2024 10:00:00 +0000\nMessage-ID: <note-0001@example.com>";
            // The sent copy is written in the before callback, so it is already in the mailbox
            // when Outlook starts.
            using (var addIn = new AddIn(a => a.WriteMail("mailbox/Sent Items/note.eml", Headers)))
            {
                var sent = addIn.Mail("Sent Items/note.eml");
                // The sent copy is marked by hand, with a category and a filing user property and
                // no vault call, so only these marks can pass the category on to the incoming
                // mail.
                sent.Categories = "Filed to IxreDex Sample Vault";
                UserPropertiesHelper.SetFilingObjectAsync(sent, new SerializableFilingObjectDto { VaultId = AddIn.VaultId, Id = AddIn.Contoso, ObjectTypeId = AddIn.CustomerType }).Wait();

                // The incoming copy is written outside the mailbox folder and then delivered,
                // which raises the new-mail event.
                var received = addIn.Application.DeliverMail(addIn.WriteMail("note.eml", Headers));
                addIn.WaitForWork();

                Assert.Equal("Filed to IxreDex Sample Vault", received.Categories);
            }
        }

        [Fact]
        public void AMailFiledBeforeItHadAMessageIdGetsItsRealOneWhenSent()
        {
            using (var addIn = new AddIn())
            {
                var draft = addIn.Mail("Drafts/offer-answer.eml");
                // The draft has no Message-ID yet, so a temporary GUID is stored on it and filing
                // records that GUID where a Message-ID would go.
                var tempId = Guid.NewGuid().ToString();
                UserPropertiesHelper.SetTempIdAsync(draft, Guid.Parse(tempId)).Wait();
                var setup = SettingsHelper.GetFileEmailSetupModelFromSettings();
                setup.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(addIn.ContosoRecent(), SourceType.Search);
                addIn.ThisAddIn.FilingService.FileEmailAsync(setup, draft, false, true).Wait();
                // Read before sending: property 83 of this object holds the temporary GUID.
                var filed = addIn.Email(tempId);

                // Sending gives the mail its real Message-ID, and the add-in's send handler
                // rewrites the stored value.
                addIn.Do(() => draft.Send());

                Assert.NotNull(filed);
                Assert.Null(addIn.Email(tempId));
                // The same object id under the real Message-ID shows the object was updated in
                // place rather than filed again.
                Assert.Equal((int)filed["id"], (int)addIn.Email(draft.GetMessageIdAsync().Result)["id"]);
            }
        }

        /// <summary>
        /// A reply queued for filing (as when its thread was locked) is filed by the timer once it
        /// is due, two minutes times its tries after the last one, and dropped past five tries.
        /// </summary>
        [Theory]
        [InlineData(2, 5, true, null)]
        [InlineData(2, 3, false, 2)]
        [InlineData(6, 60, false, null)]
        public void TheQueueFilesADueReplyWaitsForOneNotDueAndDropsOnePastFiveTries(int tries, int minutesAgo, bool filed, int? triesAfter)
        {
            // The reply is copied straight into the Inbox before start-up, so no new-mail event
            // files it and only the queue can.
            using (var addIn = new AddIn(a => File.Copy(AddIn.Incoming("offer-reply.eml"), Path.Combine(a.Mailbox, "Inbox", "offer-reply.eml"))))
            {
                // The sent answer, filed with auto-filing of replies, gives the queued reply a
                // destination.
                FileSentAnswer(addIn);
                // The entry holds tries so far and the time of the last try; with 2 tries it is
                // due 4 minutes after that try, so 5 minutes ago is due and 3 is not, while 6
                // tries is past the limit whatever the time.
                FilingQueueHelper.Enqueue(new SerializableQueueFilingObjectDto(AddIn.VaultId, ReplyId, (byte)tries, DateTime.UtcNow.AddMinutes(-minutesAgo)));

                // The timer handler is called directly instead of waiting for the timer.
                addIn.Do(addIn.ThisAddIn.FilingQueueTimer_Tick);

                // The queue as saved after the tick; SingleOrDefault gives null once the entry is
                // removed, whether it was filed or dropped.
                var queue = JsonConvert.DeserializeObject<SerializableQueueFilingObjectDto[]>(addIn.Settings.FilingQueueJson);
                Assert.Equal(filed, addIn.Email(ReplyId) != null);
                Assert.Equal(triesAfter, queue.SingleOrDefault()?.AttemptCount);
            }
        }

        [Fact]
        public void TheDeltaSyncTagsMailFiledInTheVaultAndUntagsMailDeletedThere()
        {
            // SyncAll is set in the before callback so the add-in reads it at start-up.
            using (var addIn = new AddIn(a => a.Settings.VaultSettingsJson = SyncAll))
            {
                var mail = addIn.Mail("Inbox/offer.eml");
                FilingTests.FileToContoso(addIn, mail);
                // With the category cleared and saved, the vault object is the only sign the mail
                // was filed, and the first tick must bring the tag back.
                mail.Categories = string.Empty;
                mail.Save();

                addIn.Do(addIn.ThisAddIn.DeltaSyncTimer_Tick);
                var tagged = addIn.Mail("Inbox/offer.eml").Categories;
                // The vault object is marked deleted and changed now, as another client would do,
                // so the second tick falls inside the search window.
                addIn.EditData(data => Change(data, "<offer-0001@contoso.com>", DateTime.UtcNow, deleted: true));
                addIn.Do(addIn.ThisAddIn.DeltaSyncTimer_Tick);

                Assert.Equal("Filed to IxreDex Sample Vault", tagged);
                Assert.Equal(string.Empty, addIn.Mail("Inbox/offer.eml").Categories);
            }
        }

        /// <summary>
        /// The search starts at the last sync less the tolerance of 30 seconds, and at most 365
        /// days back.
        /// </summary>
        [Theory]
        [InlineData(600, 620, true)]
        [InlineData(600, 660, false)]
        [InlineData(400 * 86400, 300 * 86400, true)]
        [InlineData(400 * 86400, 380 * 86400, false)]
        public void TheDeltaSyncSearchesFromTheLastSyncLessTheToleranceAndAtMostAYearBack(int lastSyncSecondsAgo, int changedSecondsAgo, bool tagged)
        {
            using (var addIn = new AddIn(a =>
            {
                a.Settings.VaultSettingsJson = SyncAll;
                // Trace: a last sync 600 s ago minus the 30 s tolerance starts the window 630 s
                // ago, so a change 620 s ago is found and one 660 s ago is not. A last sync 400
                // days ago is capped at 365 days, so a change 300 days ago is found and one 380
                // days ago is not.
                a.Settings.PreviousDeltaSearch = DateTime.UtcNow.AddSeconds(-lastSyncSecondsAgo);
                // The mail was never filed, so Change creates an email object with the mail's
                // Message-ID and the given change time.
                a.EditData(data => Change(data, "<offer-0001@contoso.com>", DateTime.UtcNow.AddSeconds(-changedSecondsAgo), deleted: false));
            }))
            {
                addIn.Do(addIn.ThisAddIn.DeltaSyncTimer_Tick);

                Assert.Equal(tagged, addIn.Mail("Inbox/offer.eml").Categories == "Filed to IxreDex Sample Vault");
            }
        }

        /// <summary>
        /// A vault that can't be searched doesn't stop the others, and the next run searches the
        /// same window again.
        /// </summary>
        [Fact]
        public void AVaultThatCannotBeSearchedKeepsTheDeltaSyncWindowForTheNextRun()
        {
            var lastSync = DateTime.UtcNow.AddMinutes(-10);
            using (var addIn = new AddIn(a =>
            {
                // A second vault entry with SyncExisting on is appended by replacing the closing
                // bracket; the test expects this vault's search to fail.
                a.Settings.VaultSettingsJson = SyncAll.Replace("]", ",{\"VaultId\":\"{00000000-0000-0000-0000-000000000001}\",\"SyncExisting\":true}]");
                a.Settings.PreviousDeltaSearch = lastSync;
                a.EditData(data => Change(data, "<offer-0001@contoso.com>", DateTime.UtcNow.AddSeconds(-20), deleted: false));
            }))
            {
                addIn.Do(addIn.ThisAddIn.DeltaSyncTimer_Tick);

                // The sample vault is still searched and tagged despite the failing vault.
                Assert.Equal("Filed to IxreDex Sample Vault", addIn.Mail("Inbox/offer.eml").Categories);
                // The stored start time stays unchanged, so the next tick searches the same window
                // again.
                Assert.Equal(lastSync, addIn.Settings.PreviousDeltaSearch);
            }
        }

        /// <summary>
        /// Without its target in the logging configuration, a logger is still given, and the user
        /// is told once.
        /// </summary>
        [Fact]
        public void ALogTargetMissingFromTheConfigurationStillGivesALogger()
        {
            var configuration = LogManager.Configuration;
            var target = configuration.FindTargetByName("DeltaSync");
            // The DeltaSync target is removed from NLog's shared configuration; the finally block
            // puts it back, because later tests use the same configuration.
            configuration.RemoveTarget("DeltaSync");
            try
            {
                using (var user = User.Answers(1))
                {
                    var logger = LogHelper.GetLogger(LoggerEnum.DeltaSync);

                    Assert.NotNull(logger);
                    // A recorded message shows the user was told of the missing target.
                    Assert.NotNull(user.LastMessage);
                }
            }
            finally
            {
                configuration.AddTarget(target);
            }
        }

        [Fact]
        public void ANewMailGetsASuggestionFromTheMailsFiledFromItsSender()
        {
            // Suggestions on new mail are switched on through the advanced settings JSON before
            // start-up.
            using (var addIn = new AddIn(a => a.Settings.AdvancedSuggestionSettings = "{\"EnableSearchSuggestionOnNewEmailEvent\":true}"))
            {
                // Filing a mail from the same sender gives the suggestion its source.
                FilingTests.FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));

                var reply = addIn.Application.DeliverMail(AddIn.Incoming("offer-reply.eml"));
                addIn.WaitForWork();

                // The suggestion is read from the delivered reply's user properties, where the
                // add-in's new-mail work stored it.
                var suggestion = UserPropertiesHelper.GetSuggestionAsync(reply).Result;
                Assert.Equal(AddIn.Contoso, suggestion.Id);
                Assert.Equal(AddIn.VaultId, suggestion.VaultId);
            }
        }

        [Fact]
        public void AFoundSuggestionIsReturnedAndOneOfAnotherVaultIsNot()
        {
            using (var addIn = new AddIn())
            {
                FilingTests.FileToContoso(addIn, addIn.Mail("Inbox/offer.eml"));
                // Asked for in the sample vault, the suggestion for the unfiled invoices mail
                // comes back as the sample customer, the destination already used for a mail from
                // its sender.
                var fromVault = addIn.ThisAddIn.SuggestionService.GetSuggestionAsync(AddIn.VaultId, addIn.Mail("Inbox/invoices.eml"), AddIn.EmailClass, default).Result;
                var other = addIn.Mail("Inbox/newsletter.eml");
                // The newsletter is marked as filed to a different vault, and vault suggestions
                // are then turned off.
                UserPropertiesHelper.SetFilingObjectAsync(other, new SerializableFilingObjectDto { VaultId = "{00000000-0000-0000-0000-000000000001}", Id = 7, ObjectTypeId = AddIn.CustomerType, Name = "Elsewhere" }).Wait();
                addIn.Settings.AdvancedSuggestionSettings = "{\"DisableVaultSuggestions\":true}";

                // A new service asked about the newsletter for the sample vault must ignore the
                // other vault's filing and return null.
                var local = new SuggestionService().GetSuggestionAsync(AddIn.VaultId, addIn.Mail("Inbox/newsletter.eml"), AddIn.EmailClass, default).Result;

                Assert.Equal(AddIn.Contoso, fromVault.Id);
                Assert.Null(local);
            }
        }

        [Theory]
        [InlineData("clientVersion", "M-Files client 22.1.11017.5 or later is required. The add-in has been disabled.")]
        [InlineData("serverVersion", "M-Files server 22.1.11017.5 or later is required. The add-in has been disabled.")]
        public void AnOldClientOrServerDisablesTheAddIn(string version, string message)
        {
            // Each clientVersion or serverVersion token anywhere in the data is set to an older
            // version before start-up.
            using (var addIn = new AddIn(a => a.EditData(data => data.SelectTokens("$.." + version).ToList().ForEach(v => v.Replace("20.1.0.0")))))
            {
                addIn.Select("Inbox/offer.eml");

                // Wait wraps the check's exception in an AggregateException, so the inner
                // exception carries the disabling message.
                var exception = Assert.Throws<AggregateException>(() => new MFilesClientService().GetVaultAsync(AddIn.VaultId).Wait());

                Assert.Equal(message, Assert.IsType<AddinDisablingException>(exception.InnerException).Message);
                // With the add-in disabled, the Home Show-in button is off while Options stays
                // enabled.
                Assert.False(RibbonTests.Enabled(addIn, "Home_ShowInMFilesButton"));
                Assert.True(RibbonTests.Enabled(addIn, "OptionsButton"));
            }
        }

        [Fact]
        public void ClickingTheCorruptSettingsToastQuitsOutlook()
        {
            using (var addIn = new AddIn())
            {
                var quit = false;
                ((Outlook.ApplicationEvents_11_Event)addIn.Application).Quit += () => quit = true;

                // Activating the toast with the corrupt-config argument must raise Outlook's Quit
                // event, which the handler above records.
                ToastNotificationManagerCompat.Activate("action=handleCorruptConfig");

                Assert.True(quit);
            }
        }

        /// <summary>
        /// The answer to the offer, sent, filed to Contoso and marked for filing its replies.
        /// </summary>
        private static Outlook.MailItem FileSentAnswer(AddIn addIn)
        {
            // The answer is sent first and then filed from Sent Items, so the filing mark sits on
            // the sent copy.
            addIn.Do(() => addIn.Mail("Drafts/offer-answer.eml").Send());
            var answer = addIn.Mail("Sent Items/offer-answer.eml");
            FilingTests.FileToContoso(addIn, answer, autoFileReplies: true);
            return answer;
        }

        /// <summary>
        /// The email object of the message ID, created when missing, changed or deleted at that time.
        /// </summary>
        private static void Change(JObject data, string messageId, DateTime whenUtc, bool deleted)
        {
            var objects = (JArray)data["vaults"][0]["objects"];
            // Finds the email object (type 20) that has any property whose value equals the
            // message ID.
            var email = objects.Cast<JObject>().SingleOrDefault(o => (int)o["type"] == 20 && o["properties"].Any(p => p["value"].ToString() == messageId));
            if (email == null)
            {
                // Created when missing, with a fixed id and guid, the email class and property 83
                // holding the message ID, so AddIn.Email and the sync find it.
                email = JObject.FromObject(new
                {
                    type = 20, id = 50, guid = "{50505050-5050-5050-5050-505050505050}", version = 1, checkedOut = false, singleFile = false,
                    properties = new object[]
                    {
                        new { def = 0, type = "MFDatatypeText", value = "Filed elsewhere" },
                        new { def = 100, type = "MFDatatypeLookup", value = AddIn.EmailClass },
                        new { def = 83, type = "MFDatatypeText", value = messageId }
                    },
                    files = new object[0]
                });
                objects.Add(email);
            }

            var time = whenUtc.ToString("o");
            // Properties 21 and 27 are removed first so each appears once, then both are set to
            // the same round-trip timestamp.
            email["deleted"] = deleted;
            ((JArray)email["properties"]).Where(p => (int)p["def"] == 21 || (int)p["def"] == 27).ToList().ForEach(p => p.Remove());
            ((JArray)email["properties"]).Add(JObject.FromObject(new { def = 21, type = "MFDatatypeTimestamp", value = time }));
            ((JArray)email["properties"]).Add(JObject.FromObject(new { def = 27, type = "MFDatatypeTimestamp", value = time }));
        }
    }
}
