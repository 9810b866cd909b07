// Part of the Outlook stand-in (not in the Outlook object model): the mailbox folder that stands in
// for Outlook's mail store.
//
// Layout of a mailbox folder:
//   Inbox/*.eml, Sent Items/*.eml, Drafts/*.eml   the mails; each subfolder is an Outlook folder
//   <mail>.eml.json                               beside a mail: what Outlook keeps on it that the
//                                                 .eml cannot hold (categories, read state, the
//                                                 properties set through PropertyAccessor), written
//                                                 by MailItem.Save()
//   categories.json                               the master category list (Categories.Add)
//   account.txt                                   optional, read only: the mailbox owner as
//                                                 "Name <address>" (CurrentUser, SendUsingAccount,
//                                                 the From of a sent mail, the store in FolderPath)
// A mail's EntryID is its path relative to the mailbox folder, with '/' separators: "Inbox/a.eml".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    internal sealed class Mailbox
    {
        public const string InboxName = "Inbox";
        public const string SentItemsName = "Sent Items";
        public const string DraftsName = "Drafts";
        public const string MailExtension = ".eml";
        public const string SidecarExtension = ".json";

        private const string DefaultAccount = "Outlook User <outlook.user@example.com>";

        private readonly Dictionary<string, MAPIFolder> folders = new Dictionary<string, MAPIFolder>(StringComparer.Ordinal);
        private readonly Dictionary<string, MailItem> mails = new Dictionary<string, MailItem>(StringComparer.Ordinal);

        public Mailbox(Application application, string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("The mailbox folder \"" + root + "\" does not exist.");
            }

            this.Application = application;
            this.Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var name in new[] { InboxName, SentItemsName, DraftsName })
            {
                Directory.CreateDirectory(Path.Combine(this.Root, name));
            }

            this.Account = this.ReadAccount();
        }

        /// <summary>Guards the folder and mail caches and the moves of mail files.</summary>
        public object Sync { get; } = new object();

        public Application Application { get; }

        public string Root { get; }

        public MailboxAddress Account { get; }

        public string CategoriesFile => Path.Combine(this.Root, "categories.json");

        public string FullPath(string relativePath)
        {
            return relativePath.Length == 0 ? this.Root : Path.Combine(this.Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>The folder at a path relative to the mailbox ("Inbox/Projects"), or null when there is none.</summary>
        public MAPIFolder GetFolder(string relativePath)
        {
            lock (this.Sync)
            {
                if (this.folders.TryGetValue(relativePath, out var folder))
                {
                    return folder;
                }

                if (!Directory.Exists(this.FullPath(relativePath)))
                {
                    return null;
                }

                folder = new MAPIFolder(this, relativePath);
                this.folders.Add(relativePath, folder);
                return folder;
            }
        }

        public List<MAPIFolder> GetSubFolders(MAPIFolder folder)
        {
            var directory = this.FullPath(folder.RelativePath);
            if (!Directory.Exists(directory))
            {
                return new List<MAPIFolder>();
            }

            return Directory.GetDirectories(directory)
                .Select(Path.GetFileName)
                .Where(name => !name.StartsWith(".", StringComparison.Ordinal))
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => this.GetFolder(folder.RelativePath + "/" + name))
                .Where(subFolder => subFolder != null)
                .ToList();
        }

        /// <summary>The mails of one folder (not of its subfolders), in file name order.</summary>
        public List<MailItem> GetMails(MAPIFolder folder)
        {
            var directory = this.FullPath(folder.RelativePath);
            if (!Directory.Exists(directory))
            {
                return new List<MailItem>();
            }

            return Directory.GetFiles(directory, "*" + MailExtension)
                .Where(path => path.EndsWith(MailExtension, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name => this.GetMail(folder.RelativePath + "/" + name))
                .Where(mail => mail != null)
                .ToList();
        }

        /// <summary>The mail of an EntryID, or null when there is no such mail file.</summary>
        public MailItem GetMail(string entryId)
        {
            var normalized = NormalizeEntryId(entryId);
            if (normalized == null)
            {
                return null;
            }

            lock (this.Sync)
            {
                if (!File.Exists(this.FullPath(normalized)))
                {
                    this.mails.Remove(normalized);
                    return null;
                }

                if (!this.mails.TryGetValue(normalized, out var mail))
                {
                    mail = new MailItem(this, normalized);
                    this.mails.Add(normalized, mail);
                }

                return mail;
            }
        }

        /// <summary>Gives a mail that moved its new EntryID in the cache (under Sync).</summary>
        public void Rekey(MailItem mail, string oldEntryId, string newEntryId)
        {
            this.mails.Remove(oldEntryId);
            this.mails[newEntryId] = mail;
        }

        /// <summary>A file name, not yet taken by a mail in the folder, made from the wanted one.</summary>
        public string GetFreeFileName(string folderRelativePath, string wantedName)
        {
            var directory = this.FullPath(folderRelativePath);
            var stem = Path.GetFileNameWithoutExtension(wantedName);
            var name = stem + MailExtension;
            for (var i = 1; File.Exists(Path.Combine(directory, name)) || File.Exists(Path.Combine(directory, name + SidecarExtension)); i++)
            {
                name = stem + "-" + i + MailExtension;
            }

            return name;
        }

        /// <summary>
        /// An EntryID in the stand-in's form ("Inbox/a.eml"; '\' is taken for '/'), or null when it
        /// does not name a mail file inside the mailbox.
        /// </summary>
        public static string NormalizeEntryId(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return null;
            }

            var parts = entryId.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Any(part => part == "." || part == "..")
                || !parts[parts.Length - 1].EndsWith(MailExtension, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return string.Join("/", parts);
        }

        private MailboxAddress ReadAccount()
        {
            var file = Path.Combine(this.Root, "account.txt");
            if (File.Exists(file))
            {
                var line = File.ReadAllLines(file).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                if (line != null && MailboxAddress.TryParse(line, out var address))
                {
                    return address;
                }
            }

            return MailboxAddress.Parse(DefaultAccount);
        }
    }
}
