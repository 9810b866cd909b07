// Stand-in for Outlook's NameSpace ("MAPI" session), Categories and Category
// (Microsoft.Office.Interop.Outlook PIA). The master category list is kept in categories.json in
// the mailbox folder: [ { "name": "...", "color": 8 } ].
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public class NameSpace
    {
        private readonly Mailbox mailbox;

        internal NameSpace(Mailbox mailbox)
        {
            this.mailbox = mailbox;
            this.Categories = new Categories(mailbox.CategoriesFile);
            this.CurrentUser = new Recipient(mailbox.Account.Name, mailbox.Account.Address, OlMailRecipientType.olTo);
        }

        /// <summary>The master category list.</summary>
        public Categories Categories { get; }

        /// <summary>The mailbox owner (account.txt in the mailbox folder).</summary>
        public Recipient CurrentUser { get; }

        /// <summary>Inbox (olFolderInbox), Sent Items (olFolderSentMail) or Drafts (olFolderDrafts).</summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            string name;
            switch (FolderType)
            {
                case OlDefaultFolders.olFolderInbox:
                    name = Mailbox.InboxName;
                    break;
                case OlDefaultFolders.olFolderSentMail:
                    name = Mailbox.SentItemsName;
                    break;
                case OlDefaultFolders.olFolderDrafts:
                    name = Mailbox.DraftsName;
                    break;
                default:
                    throw new COMException("The stand-in has no default folder " + FolderType + ".", ComErrors.InvalidArgument);
            }

            Directory.CreateDirectory(this.mailbox.FullPath(name));
            return this.mailbox.GetFolder(name);
        }

        /// <summary>The mail of an EntryID (its path in the mailbox folder, e.g. "Inbox/a.eml").</summary>
        public object GetItemFromID(string EntryIDItem, [Optional] object EntryIDStore)
        {
            return this.mailbox.GetMail(EntryIDItem) ?? throw ComErrors.ObjectNotFound();
        }

        /// <summary>The folder of a FolderPath (\\store\Inbox\Sub, or Inbox\Sub), or null.</summary>
        internal MAPIFolder FindFolder(string folderPath)
        {
            var path = folderPath.Trim();
            var storePrefix = @"\\" + this.mailbox.Account.Address + @"\";
            if (path.StartsWith(storePrefix, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(storePrefix.Length);
            }
            else if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }

            var relative = string.Join("/", path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
            return relative.Length == 0 || relative.Split('/').Contains("..") ? null : this.mailbox.GetFolder(relative);
        }
    }

    public class Categories : IEnumerable
    {
        private readonly string file;
        private List<Category> categories;

        internal Categories(string file)
        {
            this.file = file;
        }

        public int Count
        {
            get
            {
                lock (this)
                {
                    return this.List.Count;
                }
            }
        }

        /// <summary>By name (any case) or 1-based position; null when there is no such category.</summary>
        public Category this[object Index]
        {
            get
            {
                lock (this)
                {
                    if (Index is string name)
                    {
                        return this.List.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                    }

                    var position = Convert.ToInt32(Index);
                    return position >= 1 && position <= this.List.Count ? this.List[position - 1] : null;
                }
            }
        }

        private List<Category> List => this.categories ?? (this.categories = this.Load());

        /// <summary>Adds a category to the master list and writes the list; a name already there throws.</summary>
        public Category Add(string Name, [Optional] object Color, [Optional] object ShortcutKey)
        {
            lock (this)
            {
                if (string.IsNullOrWhiteSpace(Name) || this[Name] != null)
                {
                    throw new COMException("The category \"" + Name + "\" cannot be added: the name is empty or already in the list.", ComErrors.InvalidArgument);
                }

                var color = Color is OlCategoryColor given ? given
                    : Color is int number ? (OlCategoryColor)number
                    : OlCategoryColor.olCategoryColorNone;
                var category = new Category(Name, color);
                this.List.Add(category);
                this.Save();
                return category;
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (this)
            {
                return this.List.ToList().GetEnumerator();
            }
        }

        private List<Category> Load()
        {
            var result = new List<Category>();
            if (!File.Exists(this.file))
            {
                return result;
            }

            try
            {
                foreach (Dictionary<string, object> entry in (List<object>)Json.Parse(File.ReadAllText(this.file)))
                {
                    var color = entry.TryGetValue("color", out var value) && value is double number ? (OlCategoryColor)(int)number : OlCategoryColor.olCategoryColorNone;
                    result.Add(new Category((string)entry["name"], color));
                }
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                throw new InvalidDataException("The category list \"" + this.file + "\" cannot be read: " + ex.Message, ex);
            }

            return result;
        }

        private void Save()
        {
            var entries = this.List
                .Select(c => (object)new Dictionary<string, object> { ["name"] = c.Name, ["color"] = (int)c.Color })
                .ToList();
            File.WriteAllText(this.file, Json.Write(entries), new UTF8Encoding(false));
        }
    }

    public class Category
    {
        internal Category(string name, OlCategoryColor color)
        {
            this.Name = name;
            this.Color = color;
        }

        public string Name { get; }

        public OlCategoryColor Color { get; }
    }
}
