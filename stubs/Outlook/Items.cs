// Stand-in for Outlook's Items, Search and Results (Microsoft.Office.Interop.Outlook PIA).
// A folder's Items (one instance per folder) lists the folder's .eml files as they are now and
// raises ItemAdd when Outlook adds a mail to the folder; Restrict returns the matching mails as a
// new Items (see Condition.cs for the filter forms).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Items : IEnumerable
    {
        private readonly Application application;
        private readonly MAPIFolder folder;
        private readonly List<object> restricted;
        private List<object> walk;
        private int position;

        internal Items(Application application, MAPIFolder folder)
        {
            this.application = application;
            this.folder = folder;
        }

        private Items(Application application, List<object> restricted)
        {
            this.application = application;
            this.restricted = restricted;
        }

        /// <summary>Raised (on Outlook's thread) when Outlook adds a mail to the folder: a delivery or a sent mail.</summary>
        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public int Count => this.Snapshot().Count;

        /// <summary>1-based, as in Outlook.</summary>
        public object this[object Index] => this.Snapshot()[Convert.ToInt32(Index) - 1];

        public Items Restrict(string Filter)
        {
            var condition = Condition.Parse(Filter);
            return new Items(this.application, this.Snapshot().Where(item => item is MailItem mail && condition.Matches(mail)).ToList());
        }

        /// <summary>The first item, or null when there is none; starts the GetNext walk.</summary>
        public object GetFirst()
        {
            lock (this)
            {
                this.walk = this.Snapshot();
                this.position = 0;
                return this.GetNext();
            }
        }

        /// <summary>The next item of the walk GetFirst started, or null at the end.</summary>
        public object GetNext()
        {
            lock (this)
            {
                if (this.walk == null || this.position >= this.walk.Count)
                {
                    return null;
                }

                return this.walk[this.position++];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return this.Snapshot().GetEnumerator();
        }

        internal void RaiseItemAdd(object item)
        {
            Application.Raise(nameof(this.ItemAdd), this.ItemAdd, handler => handler(item));
        }

        private List<object> Snapshot()
        {
            return this.folder != null
                ? this.application.Mailbox.GetMails(this.folder).Cast<object>().ToList()
                : this.restricted.ToList();
        }
    }

    /// <summary>An Application.AdvancedSearch, handed to AdvancedSearchComplete when it is done.</summary>
    public class Search
    {
        internal Search(string tag, Results results)
        {
            this.Tag = tag;
            this.Results = results;
        }

        public string Tag { get; }

        public Results Results { get; }
    }

    public class Results : IEnumerable
    {
        private readonly List<object> items;
        private int position;

        internal Results(List<object> items)
        {
            this.items = items;
        }

        public int Count => this.items.Count;

        /// <summary>1-based, as in Outlook.</summary>
        public object this[object Index] => this.items[Convert.ToInt32(Index) - 1];

        public object GetFirst()
        {
            lock (this)
            {
                this.position = 0;
                return this.GetNext();
            }
        }

        public object GetNext()
        {
            lock (this)
            {
                return this.position < this.items.Count ? this.items[this.position++] : null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.ToList().GetEnumerator();
        }
    }
}
