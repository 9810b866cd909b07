// Stand-in for Outlook's Explorer, Selection, Inspectors and Inspector
// (Microsoft.Office.Interop.Outlook PIA): the main window's selection and the windows that show one
// mail. The host selects with Explorer.AddToSelection/ClearSelection and opens a mail with
// MailItem.Display, as a user would; their events are raised at once, on the caller's thread.
// Explorer.Activate and MailItem.Display bring their window to the front (Application.ActiveWindow).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class Explorer
    {
        private readonly List<object> selected = new List<object>();
        private readonly Application application;

        internal Explorer(Application application)
        {
            this.application = application;
        }

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        /// <summary>What is selected now (a new Selection each time, as in Outlook).</summary>
        public Selection Selection
        {
            get
            {
                lock (this.selected)
                {
                    return new Selection(this.selected.ToList());
                }
            }
        }

        /// <summary>Brings the main window to the front.</summary>
        public void Activate()
        {
            this.application.FrontWindow = this;
        }

        /// <summary>Adds an item to the selection; raises SelectionChange if it was not selected.</summary>
        public void AddToSelection(object Item)
        {
            if (Item == null)
            {
                throw new COMException("There is no item to select.", ComErrors.InvalidArgument);
            }

            lock (this.selected)
            {
                if (this.selected.Contains(Item))
                {
                    return;
                }

                this.selected.Add(Item);
            }

            Application.Raise(nameof(this.SelectionChange), this.SelectionChange, handler => handler());
        }

        /// <summary>Empties the selection; raises SelectionChange if something was selected.</summary>
        public void ClearSelection()
        {
            lock (this.selected)
            {
                if (this.selected.Count == 0)
                {
                    return;
                }

                this.selected.Clear();
            }

            Application.Raise(nameof(this.SelectionChange), this.SelectionChange, handler => handler());
        }
    }

    public class Selection : IEnumerable
    {
        private readonly List<object> items;

        internal Selection(List<object> items)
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

    public class Inspectors : IEnumerable
    {
        private readonly List<Inspector> open = new List<Inspector>();
        private Inspector active;

        internal Inspectors()
        {
        }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public int Count
        {
            get
            {
                lock (this.open)
                {
                    return this.open.Count;
                }
            }
        }

        /// <summary>1-based, as in Outlook.</summary>
        public Inspector this[object Index]
        {
            get
            {
                lock (this.open)
                {
                    return this.open[Convert.ToInt32(Index) - 1];
                }
            }
        }

        /// <summary>The inspector that was shown last and is still open, or null.</summary>
        internal Inspector Active
        {
            get
            {
                lock (this.open)
                {
                    return this.active;
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (this.open)
            {
                return this.open.ToList().GetEnumerator();
            }
        }

        internal bool IsOpen(Inspector inspector)
        {
            lock (this.open)
            {
                return this.open.Contains(inspector);
            }
        }

        /// <summary>Shows a mail: its open inspector, or a new one (raising NewInspector first); it becomes the active one.</summary>
        internal Inspector Show(MailItem item)
        {
            Inspector inspector;
            bool isNew;
            lock (this.open)
            {
                inspector = this.open.FirstOrDefault(i => ReferenceEquals(i.CurrentItem, item));
                isNew = inspector == null;
                if (isNew)
                {
                    inspector = new Inspector(this, item);
                    this.open.Add(inspector);
                }
            }

            if (isNew)
            {
                Application.Raise(nameof(this.NewInspector), this.NewInspector, handler => handler(inspector));
            }

            lock (this.open)
            {
                if (this.open.Contains(inspector))
                {
                    this.active = inspector;
                }
            }

            return inspector;
        }

        internal void Close(Inspector inspector)
        {
            lock (this.open)
            {
                this.open.Remove(inspector);
                if (ReferenceEquals(this.active, inspector))
                {
                    this.active = this.open.LastOrDefault();
                }
            }
        }

        /// <summary>Closes the inspectors of a mail (a sent mail's window closes).</summary>
        internal void CloseItem(MailItem item)
        {
            List<Inspector> showing;
            lock (this.open)
            {
                showing = this.open.Where(i => ReferenceEquals(i.CurrentItem, item)).ToList();
            }

            foreach (var inspector in showing)
            {
                this.Close(inspector);
            }
        }
    }

    public class Inspector
    {
        private readonly Inspectors inspectors;

        internal Inspector(Inspectors inspectors, object item)
        {
            this.inspectors = inspectors;
            this.CurrentItem = item;
        }

        /// <summary>The mail the inspector shows.</summary>
        public object CurrentItem { get; }

        /// <summary>Closes the window; olSave saves the mail first.</summary>
        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
            {
                (this.CurrentItem as MailItem)?.Save();
            }

            this.inspectors.Close(this);
        }
    }
}
