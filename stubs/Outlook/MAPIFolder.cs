// Stand-in for Outlook's MAPIFolder and Folders (Microsoft.Office.Interop.Outlook PIA): a folder of
// the mailbox folder (Inbox, Sent Items, Drafts and their subfolders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class MAPIFolder
    {
        private readonly Mailbox mailbox;

        internal MAPIFolder(Mailbox mailbox, string relativePath)
        {
            this.mailbox = mailbox;
            this.RelativePath = relativePath;
            this.Items = new Items(mailbox.Application, this);
        }

        public string Name => this.RelativePath.Substring(this.RelativePath.LastIndexOf('/') + 1);

        /// <summary>Outlook's form: \\&lt;account address&gt;\Inbox\Subfolder.</summary>
        public string FolderPath => @"\\" + this.mailbox.Account.Address + @"\" + this.RelativePath.Replace('/', '\\');

        /// <summary>The subfolders, in name order.</summary>
        public Folders Folders => new Folders(this.mailbox.GetSubFolders(this));

        /// <summary>The folder's mails; the same Items instance each time.</summary>
        public Items Items { get; }

        /// <summary>The path relative to the mailbox folder, e.g. "Inbox/Projects".</summary>
        internal string RelativePath { get; }

        /// <summary>The mails of this folder and of all its subfolders.</summary>
        internal IEnumerable<MailItem> GetAllMails()
        {
            return this.mailbox.GetMails(this).Concat(this.mailbox.GetSubFolders(this).SelectMany(f => f.GetAllMails()));
        }
    }

    public class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> folders;

        internal Folders(List<MAPIFolder> folders)
        {
            this.folders = folders;
        }

        public int Count => this.folders.Count;

        /// <summary>By 1-based position or by name.</summary>
        public MAPIFolder this[object Index] => Index is string name
            ? this.folders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw ComErrors.ObjectNotFound()
            : this.folders[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return this.folders.GetEnumerator();
        }
    }
}
