// Stand-in for Outlook's MailItem (Microsoft.Office.Interop.Outlook PIA): one .eml file of the
// mailbox folder, read with MimeKit. What the add-in writes on it (Categories, UnRead, properties
// set through PropertyAccessor) is kept in memory and written by Save() to "<mail>.eml.json"
// beside the .eml (see Mailbox.cs), so a later run sees it.
// SaveAs writes MIME (the .eml's content), not MSG, whatever type it is asked for (olMSGUnicode).
//
// Dates: a mail in Drafts, or without a Date header, is unsent and its SentOn and ReceivedTime are
// Outlook's "none" date, 4501-01-01. Conversations: ConversationIndex is the Thread-Index header
// when there is one; otherwise it is made from the thread's root Message-ID (the first of
// References, else In-Reply-To, else the mail's own Message-ID), so a reply gets the same
// ConversationID (characters 12-43 of the index) as its original.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem : IPropertySource
    {
        /// <summary>Outlook's "none" date, used for the dates of an unsent mail.</summary>
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        private readonly Mailbox mailbox;
        private MimeMessage message;
        private List<Attachment> attachments;
        private MailState state;

        internal MailItem(Mailbox mailbox, string entryId)
        {
            this.mailbox = mailbox;
            this.EntryID = entryId;
        }

        /// <summary>The mail's path relative to the mailbox folder, e.g. "Inbox/a.eml".</summary>
        public string EntryID { get; private set; }

        public string Subject => this.Message.Subject ?? string.Empty;

        /// <summary>The Thread-Topic header, else the subject without its reply or forward prefixes ("RE: ", "FW: ").</summary>
        public string ConversationTopic => this.Message.Headers["Thread-Topic"] ?? Regex.Replace(this.Subject, @"^(\s*(re|fw|fwd)\s*:\s*)+", string.Empty, RegexOptions.IgnoreCase);

        /// <summary>The first From address, or null when the mail has none (a new draft).</summary>
        public AddressEntry Sender
        {
            get
            {
                var from = this.Message.From.Mailboxes.FirstOrDefault();
                return from == null ? null : new AddressEntry(from.Name, from.Address);
            }
        }

        public string SentOnBehalfOfName
        {
            get
            {
                var from = this.Message.From.Mailboxes.FirstOrDefault();
                return from == null ? string.Empty : string.IsNullOrEmpty(from.Name) ? from.Address : from.Name;
            }
        }

        /// <summary>The mailbox owner's account (account.txt in the mailbox folder).</summary>
        public Account SendUsingAccount => new Account(this.mailbox.Account.Address);

        public NameSpace Session => this.mailbox.Application.Session;

        /// <summary>To (Type olTo), Cc (olCC) and Bcc (olBCC) addresses, in that order.</summary>
        public Recipients Recipients
        {
            get
            {
                var message = this.Message;
                var recipients = new List<Recipient>();
                recipients.AddRange(message.To.Mailboxes.Select(a => new Recipient(a.Name, a.Address, OlMailRecipientType.olTo)));
                recipients.AddRange(message.Cc.Mailboxes.Select(a => new Recipient(a.Name, a.Address, OlMailRecipientType.olCC)));
                recipients.AddRange(message.Bcc.Mailboxes.Select(a => new Recipient(a.Name, a.Address, OlMailRecipientType.olBCC)));
                return new Recipients(recipients);
            }
        }

        /// <summary>
        /// The submit time set through PropertyAccessor (0x00390040) if any; else 4501-01-01 for an
        /// unsent mail; else the Date header. Local time, as Outlook gives it.
        /// </summary>
        public DateTime SentOn
        {
            get
            {
                lock (this)
                {
                    if (this.State.TryGetValue(PropertySchema.ClientSubmitTime, out var stored) && stored is DateTime submitted)
                    {
                        return ToOutlookTime(submitted);
                    }

                    return this.IsUnsent ? NoDate : ToOutlookTime(this.Message.Date.UtcDateTime);
                }
            }
        }

        /// <summary>
        /// The delivery time (set by Application.DeliverMail) if any; else 4501-01-01 for an unsent
        /// mail; SentOn for a mail in Sent Items; else the date of the newest Received header, or the
        /// Date header.
        /// </summary>
        public DateTime ReceivedTime
        {
            get
            {
                lock (this)
                {
                    if (this.State.TryGetValue(PropertySchema.MessageDeliveryTime, out var stored) && stored is DateTime delivered)
                    {
                        return ToOutlookTime(delivered);
                    }

                    if (this.IsUnsent)
                    {
                        return NoDate;
                    }

                    if (this.TopFolderName == Mailbox.SentItemsName)
                    {
                        return this.SentOn;
                    }

                    var received = this.Message.Headers.FirstOrDefault(h => h.Id == HeaderId.Received)?.Value;
                    var semicolon = received?.LastIndexOf(';') ?? -1;
                    if (semicolon >= 0 && DateUtils.TryParse(received.Substring(semicolon + 1).Trim(), out var date))
                    {
                        return ToOutlookTime(date.UtcDateTime);
                    }

                    return ToOutlookTime(this.Message.Date.UtcDateTime);
                }
            }
        }

        /// <summary>The last write of the .eml or of its saved state.</summary>
        public DateTime LastModificationTime
        {
            get
            {
                var time = File.GetLastWriteTime(this.FilePath);
                if (File.Exists(this.SidecarPath))
                {
                    var saved = File.GetLastWriteTime(this.SidecarPath);
                    time = saved > time ? saved : time;
                }

                return DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            }
        }

        /// <summary>32 upper case hex characters: the GUID part of ConversationIndex.</summary>
        public string ConversationID => ToHex(this.GetConversationIndex(), 6, 16);

        /// <summary>Upper case hex, at least 44 characters; characters 12-43 are the conversation's GUID.</summary>
        public string ConversationIndex
        {
            get
            {
                var index = this.GetConversationIndex();
                return ToHex(index, 0, index.Length);
            }
        }

        /// <summary>
        /// Comma-separated category names. Until the add-in sets them, the .eml's Keywords header
        /// (how categories travel in MIME).
        /// </summary>
        public string Categories
        {
            get
            {
                lock (this)
                {
                    if (this.State.Categories != null)
                    {
                        return this.State.Categories;
                    }

                    var keywords = this.Message.Headers[HeaderId.Keywords];
                    return string.IsNullOrWhiteSpace(keywords)
                        ? string.Empty
                        : string.Join(", ", keywords.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0));
                }
            }

            set
            {
                lock (this)
                {
                    this.State.Categories = value ?? string.Empty;
                }
            }
        }

        /// <summary>Unread: a mail that Application.DeliverMail delivered, until it is displayed or set read.</summary>
        public bool UnRead
        {
            get
            {
                lock (this)
                {
                    return this.State.UnRead ?? false;
                }
            }

            set
            {
                lock (this)
                {
                    this.State.UnRead = value;
                }
            }
        }

        /// <summary>
        /// Every part that is not the text or HTML body: files, inline images, attached mails.
        /// </summary>
        public Attachments Attachments
        {
            get
            {
                lock (this)
                {
                    if (this.attachments == null)
                    {
                        this.attachments = this.ReadAttachments();
                    }

                    return new Attachments(this.attachments);
                }
            }
        }

        public OlBodyFormat BodyFormat
        {
            get
            {
                var message = this.Message;
                if (message.BodyParts.OfType<MimePart>().Any(p => p.ContentType.IsMimeType("application", "ms-tnef")))
                {
                    return OlBodyFormat.olFormatRichText;
                }

                return message.HtmlBody != null ? OlBodyFormat.olFormatHTML : OlBodyFormat.olFormatPlain;
            }
        }

        /// <summary>The HTML body; for a plain text mail, its text in a &lt;pre&gt; block, as Outlook renders it.</summary>
        public string HTMLBody
        {
            get
            {
                var message = this.Message;
                if (message.HtmlBody != null)
                {
                    return message.HtmlBody;
                }

                return "<html><body><pre>" + WebUtility.HtmlEncode(message.TextBody ?? string.Empty) + "</pre></body></html>";
            }
        }

        /// <summary>From the Importance header, else X-Priority.</summary>
        public OlImportance Importance
        {
            get
            {
                var message = this.Message;
                if (message.Headers.Contains(HeaderId.Importance))
                {
                    switch (message.Importance)
                    {
                        case MessageImportance.High:
                            return OlImportance.olImportanceHigh;
                        case MessageImportance.Low:
                            return OlImportance.olImportanceLow;
                        default:
                            return OlImportance.olImportanceNormal;
                    }
                }

                if (message.Headers.Contains(HeaderId.XPriority))
                {
                    switch (message.XPriority)
                    {
                        case XMessagePriority.Highest:
                        case XMessagePriority.High:
                            return OlImportance.olImportanceHigh;
                        case XMessagePriority.Low:
                        case XMessagePriority.Lowest:
                            return OlImportance.olImportanceLow;
                    }
                }

                return OlImportance.olImportanceNormal;
            }
        }

        /// <summary>From the Sensitivity header (Personal, Private, Company-Confidential).</summary>
        public OlSensitivity Sensitivity
        {
            get
            {
                switch (this.Message.Headers["Sensitivity"]?.Trim().ToLowerInvariant())
                {
                    case "personal":
                        return OlSensitivity.olPersonal;
                    case "private":
                        return OlSensitivity.olPrivate;
                    case "company-confidential":
                        return OlSensitivity.olConfidential;
                    default:
                        return OlSensitivity.olNormal;
                }
            }
        }

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);

        internal string FilePath => this.mailbox.FullPath(this.EntryID);

        internal string SidecarPath => this.FilePath + Mailbox.SidecarExtension;

        internal string TopFolderName => this.EntryID.Substring(0, this.EntryID.IndexOf('/'));

        internal bool IsUnsent => this.TopFolderName == Mailbox.DraftsName || !this.Message.Headers.Contains(HeaderId.Date);

        internal MimeMessage Message
        {
            get
            {
                lock (this)
                {
                    return this.message ?? (this.message = this.LoadMessage());
                }
            }
        }

        private MailState State => this.state ?? (this.state = MailState.Load(this.SidecarPath));

        /// <summary>Writes what was set on the mail (categories, read state, properties) beside it.</summary>
        public void Save()
        {
            lock (this)
            {
                if (!File.Exists(this.FilePath))
                {
                    throw ComErrors.ItemMoved();
                }

                this.State.Save(this.SidecarPath);
            }
        }

        /// <summary>
        /// Writes the mail's MIME content (what the .eml holds, with its categories as Keywords) to
        /// Path. The stand-in writes MIME whatever Type asks for (olMSGUnicode included), not MSG.
        /// </summary>
        public void SaveAs(string Path, [Optional] object Type)
        {
            lock (this)
            {
                var copy = this.LoadMessage();
                var categories = this.Categories;
                if (!string.IsNullOrWhiteSpace(categories))
                {
                    copy.Headers[HeaderId.Keywords] = categories;
                }

                copy.WriteTo(Path);
            }
        }

        /// <summary>
        /// Raises Application.ItemSend (which may cancel); then gives the mail a From (the account),
        /// a Message-ID and a Date, moves it into Sent Items (this object follows it: its EntryID
        /// changes), closes its inspectors and raises Sent Items' Items.ItemAdd.
        /// </summary>
        public void Send()
        {
            if (!this.IsUnsent)
            {
                throw new COMException("This item has already been sent.", ComErrors.Failed);
            }

            var application = this.mailbox.Application;
            if (!application.RaiseItemSend(this))
            {
                return;
            }

            lock (this.mailbox.Sync)
            {
                lock (this)
                {
                    var sent = this.LoadMessage();
                    if (sent.From.Count == 0)
                    {
                        sent.From.Add(this.mailbox.Account);
                    }

                    if (string.IsNullOrEmpty(sent.MessageId))
                    {
                        var address = this.mailbox.Account.Address;
                        sent.MessageId = MimeUtils.GenerateMessageId(address.Substring(address.IndexOf('@') + 1));
                    }

                    sent.Date = DateTimeOffset.Now;

                    var oldEntryId = this.EntryID;
                    var oldPath = this.FilePath;
                    var oldSidecar = this.SidecarPath;
                    var name = this.mailbox.GetFreeFileName(Mailbox.SentItemsName, System.IO.Path.GetFileName(oldPath));
                    var newEntryId = Mailbox.SentItemsName + "/" + name;
                    sent.WriteTo(this.mailbox.FullPath(newEntryId));
                    var state = this.State;
                    File.Delete(oldPath);
                    if (File.Exists(oldSidecar))
                    {
                        File.Delete(oldSidecar);
                    }

                    this.mailbox.Rekey(this, oldEntryId, newEntryId);
                    this.EntryID = newEntryId;
                    this.message = sent;
                    this.attachments = null;

                    // Sending stamps its own submit time, and a sent mail is read.
                    state.Remove(PropertySchema.ClientSubmitTime);
                    state.UnRead = null;
                    if (!state.IsEmpty)
                    {
                        state.Save(this.SidecarPath);
                    }
                }
            }

            application.Inspectors.CloseItem(this);
            var sentItems = this.mailbox.GetFolder(Mailbox.SentItemsName).Items;
            application.RaiseLater(() => sentItems.RaiseItemAdd(this));
        }

        /// <summary>
        /// The mails of this mail's conversation (same ConversationID) in Inbox, Sent Items and
        /// Drafts, linked by In-Reply-To.
        /// </summary>
        public Conversation GetConversation()
        {
            return new Conversation(this.mailbox, this.ConversationID);
        }

        /// <summary>
        /// Opens the mail in an inspector, which becomes the active inspector and the window in front; a new inspector raises
        /// Inspectors.NewInspector. Opening an unread mail marks it read.
        /// </summary>
        public void Display([Optional] object Modal)
        {
            lock (this)
            {
                if (this.State.UnRead == true)
                {
                    this.State.UnRead = false;
                    this.State.Save(this.SidecarPath);
                }
            }

            this.mailbox.Application.FrontWindow = this.mailbox.Application.Inspectors.Show(this);
        }

        bool IPropertySource.TryGetProperty(string key, out object value)
        {
            lock (this)
            {
                if (this.State.TryGetValue(key, out value))
                {
                    return true;
                }

                var message = this.Message;
                switch (key)
                {
                    case PropertySchema.MessageId:
                        value = string.IsNullOrEmpty(message.MessageId) ? null : "<" + message.MessageId + ">";
                        break;
                    case PropertySchema.InReplyTo:
                        value = string.IsNullOrEmpty(message.InReplyTo) ? null : "<" + message.InReplyTo + ">";
                        break;
                    case PropertySchema.ClientSubmitTime:
                        value = this.IsUnsent ? (object)null : this.SentOn.ToUniversalTime();
                        break;
                    case PropertySchema.MessageDeliveryTime:
                        value = this.IsUnsent ? (object)null : this.ReceivedTime.ToUniversalTime();
                        break;
                    default:
                        value = null;
                        break;
                }

                return value != null;
            }
        }

        void IPropertySource.SetProperty(string key, string schemaName, object value)
        {
            lock (this)
            {
                this.State.Set(key, schemaName, value);
            }
        }

        /// <summary>The value of a property for a filter, or null when the mail does not have it.</summary>
        internal object GetPropertyOrNull(string key)
        {
            return ((IPropertySource)this).TryGetProperty(key, out var value) ? value : null;
        }

        /// <summary>Sets a property and saves at once (host deliveries).</summary>
        internal void SaveProperty(string key, string schemaName, object value, bool? unread)
        {
            lock (this)
            {
                this.State.Set(key, schemaName, value);
                if (unread.HasValue)
                {
                    this.State.UnRead = unread;
                }

                this.State.Save(this.SidecarPath);
            }
        }

        private static DateTime ToOutlookTime(DateTime utc)
        {
            return DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified);
        }

        private static string ToHex(byte[] bytes, int start, int count)
        {
            var builder = new StringBuilder(count * 2);
            for (var i = start; i < start + count; i++)
            {
                builder.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        private static byte[] Hash(string text)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private MimeMessage LoadMessage()
        {
            try
            {
                return MimeMessage.Load(this.FilePath);
            }
            catch (FileNotFoundException)
            {
                throw ComErrors.ItemMoved();
            }
            catch (DirectoryNotFoundException)
            {
                throw ComErrors.ItemMoved();
            }
        }

        /// <summary>
        /// The Thread-Index header decoded, or else: 0x01, five zero bytes, the MD5 of the thread's
        /// root Message-ID, then five bytes (of an MD5) for each reply level down to this mail.
        /// </summary>
        private byte[] GetConversationIndex()
        {
            var message = this.Message;
            var threadIndex = message.Headers["Thread-Index"];
            if (!string.IsNullOrWhiteSpace(threadIndex))
            {
                try
                {
                    var decoded = Convert.FromBase64String(threadIndex.Trim());
                    if (decoded.Length >= 22)
                    {
                        return decoded;
                    }
                }
                catch (FormatException)
                {
                    // Not base64: fall back to the thread headers.
                }
            }

            var ownId = string.IsNullOrEmpty(message.MessageId) ? this.EntryID : message.MessageId;
            var levels = new List<string>();
            string root;
            if (message.References.Count > 0)
            {
                root = message.References[0];
                levels.AddRange(message.References.Skip(1));
                levels.Add(ownId);
            }
            else if (!string.IsNullOrEmpty(message.InReplyTo))
            {
                root = message.InReplyTo;
                levels.Add(ownId);
            }
            else
            {
                root = ownId;
            }

            var index = new List<byte> { 0x01, 0, 0, 0, 0, 0 };
            index.AddRange(Hash(root));
            foreach (var level in levels)
            {
                index.AddRange(Hash(level).Take(5));
            }

            return index.ToArray();
        }

        private List<Attachment> ReadAttachments()
        {
            var result = new List<Attachment>();
            foreach (var entity in this.Message.BodyParts)
            {
                if (entity is TextPart text && !text.IsAttachment && text.FileName == null && (text.IsPlain || text.IsHtml))
                {
                    continue;
                }

                if (entity is MimePart || entity is MessagePart)
                {
                    result.Add(new Attachment(this, entity, result.Count + 1));
                }
            }

            return result;
        }
    }

    /// <summary>
    /// What the stand-in keeps on a mail beside its .eml, in "&lt;mail&gt;.eml.json":
    /// { "categories": "A, B", "unread": true,
    ///   "properties": [ { "schema": "http://...", "type": "string|datetime|int|bool|double", "value": ... } ] }
    /// Times are written in UTC, ISO 8601.
    /// </summary>
    internal sealed class MailState
    {
        private readonly Dictionary<string, KeyValuePair<string, object>> properties =
            new Dictionary<string, KeyValuePair<string, object>>(StringComparer.Ordinal);

        public string Categories { get; set; }

        public bool? UnRead { get; set; }

        public bool IsEmpty => this.Categories == null && this.UnRead == null && this.properties.Count == 0;

        public static MailState Load(string path)
        {
            var state = new MailState();
            if (!File.Exists(path))
            {
                return state;
            }

            try
            {
                var root = (Dictionary<string, object>)Json.Parse(File.ReadAllText(path));
                if (root.TryGetValue("categories", out var categories))
                {
                    state.Categories = (string)categories;
                }

                if (root.TryGetValue("unread", out var unread))
                {
                    state.UnRead = (bool?)unread;
                }

                if (root.TryGetValue("properties", out var list) && list is List<object> entries)
                {
                    foreach (Dictionary<string, object> entry in entries)
                    {
                        var schema = (string)entry["schema"];
                        var key = PropertySchema.GetKey(schema);
                        state.properties[key] = new KeyValuePair<string, object>(schema, ReadValue((string)entry["type"], entry["value"]));
                    }
                }
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                throw new InvalidDataException("The mail state file \"" + path + "\" cannot be read: " + ex.Message, ex);
            }

            return state;
        }

        public bool TryGetValue(string key, out object value)
        {
            if (this.properties.TryGetValue(key, out var entry))
            {
                value = entry.Value;
                return true;
            }

            value = null;
            return false;
        }

        public void Set(string key, string schemaName, object value)
        {
            // The schema name first used stays the one written to the file.
            var name = this.properties.TryGetValue(key, out var existing) ? existing.Key : schemaName;
            this.properties[key] = new KeyValuePair<string, object>(name, value);
        }

        public void Remove(string key)
        {
            this.properties.Remove(key);
        }

        public void Save(string path)
        {
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            if (this.Categories != null)
            {
                root["categories"] = this.Categories;
            }

            if (this.UnRead != null)
            {
                root["unread"] = this.UnRead.Value;
            }

            var entries = new List<object>();
            foreach (var entry in this.properties.Values.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                entries.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["schema"] = entry.Key,
                    ["type"] = TypeName(entry.Value),
                    ["value"] = entry.Value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture) : entry.Value,
                });
            }

            root["properties"] = entries;
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, Json.Write(root), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temporary, path);
        }

        private static string TypeName(object value)
        {
            switch (value)
            {
                case DateTime _:
                    return "datetime";
                case int _:
                    return "int";
                case bool _:
                    return "bool";
                case double _:
                    return "double";
                default:
                    return "string";
            }
        }

        private static object ReadValue(string type, object value)
        {
            switch (type)
            {
                case "datetime":
                    return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                case "int":
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case "bool":
                    return (bool)value;
                case "double":
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default:
                    return (string)value;
            }
        }
    }
}
