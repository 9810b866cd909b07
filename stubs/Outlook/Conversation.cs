// Stand-in for Outlook's Conversation and SimpleItems (Microsoft.Office.Interop.Outlook PIA): the
// mails of Inbox, Sent Items and Drafts (with subfolders) that share a ConversationID, linked by
// their In-Reply-To headers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Conversation
    {
        private readonly Mailbox mailbox;
        private readonly string conversationId;

        internal Conversation(Mailbox mailbox, string conversationId)
        {
            this.mailbox = mailbox;
            this.conversationId = conversationId;
        }

        /// <summary>The mails of the conversation that answer no other mail of it.</summary>
        public SimpleItems GetRootItems()
        {
            var mails = this.GetMails();
            var ids = new HashSet<string>(mails.Select(m => m.Message.MessageId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
            return new SimpleItems(mails.Where(m => string.IsNullOrEmpty(m.Message.InReplyTo) || !ids.Contains(m.Message.InReplyTo)).Cast<object>().ToList());
        }

        /// <summary>The mails of the conversation that answer Item.</summary>
        public SimpleItems GetChildren(object Item)
        {
            var parentId = (Item as MailItem)?.Message.MessageId;
            var children = string.IsNullOrEmpty(parentId)
                ? new List<object>()
                : this.GetMails().Where(m => string.Equals(m.Message.InReplyTo, parentId, StringComparison.Ordinal)).Cast<object>().ToList();
            return new SimpleItems(children);
        }

        private List<MailItem> GetMails()
        {
            return new[] { Mailbox.InboxName, Mailbox.SentItemsName, Mailbox.DraftsName }
                .Select(name => this.mailbox.GetFolder(name))
                .Where(folder => folder != null)
                .SelectMany(folder => folder.GetAllMails())
                .Where(mail => mail.ConversationID == this.conversationId)
                .OrderBy(mail => mail.SentOn)
                .ToList();
        }
    }

    public class SimpleItems : IEnumerable
    {
        private readonly List<object> items;

        internal SimpleItems(List<object> items)
        {
            this.items = items;
        }

        public int Count => this.items.Count;

        /// <summary>1-based, as in Outlook.</summary>
        public object this[object Index] => this.items[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }
    }
}
