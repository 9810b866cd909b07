// Stand-in for Outlook's Application (Microsoft.Office.Interop.Outlook PIA), and for Outlook itself,
// the host program that creates it. The host opens a mailbox folder with new Application(folder)
// (see Mailbox.cs for the layout), selects through ActiveExplorer(), opens mails with
// MailItem.Display(), delivers mail with DeliverMail, sends with MailItem.Send() and ends with Quit().
//
// Threading: Outlook raises its events on its main thread. The SynchronizationContext current when
// the Application is created stands for that thread: the events Outlook raises by itself later
// (AdvancedSearchComplete; Items.ItemAdd and NewMailEx after DeliverMail or Send) are posted to it
// when there is one, else raised at once. Events raised by a host call (SelectionChange,
// NewInspector, ItemSend inside Send(), Quit) are raised at once, on the caller's thread. An
// exception thrown by an add-in's handler does not reach Outlook: it is written to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application : ApplicationEvents_11_Event
    {
        private readonly SynchronizationContext context;
        private readonly Explorer explorer;
        private readonly object quitGate = new object();
        private ApplicationEvents_11_QuitEventHandler quit;

        /// <summary>
        /// Host only (the real Application is created by Outlook): opens the mailbox in a folder,
        /// creating its Inbox, Sent Items and Drafts when missing, and takes the current
        /// SynchronizationContext as Outlook's main thread.
        /// </summary>
        public Application(string mailboxFolder)
        {
            ReleaseComObjectPatch.Install();
            SettingsSavePatch.Install();
            this.context = SynchronizationContext.Current;
            this.Mailbox = new Mailbox(this, mailboxFolder);
            this.Session = new NameSpace(this.Mailbox);
            this.Inspectors = new Inspectors();
            this.explorer = new Explorer(this);
            this.FrontWindow = this.explorer;
        }

        /// <summary>Raised by MailItem.Send() before the mail goes; a handler may set Cancel.</summary>
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        /// <summary>Raised (on Outlook's thread) after a mail is delivered to the Inbox, with its EntryID.</summary>
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        /// <summary>Raised (on Outlook's thread) when an AdvancedSearch is done.</summary>
        public event ApplicationEvents_11_AdvancedSearchCompleteEventHandler AdvancedSearchComplete;

        /// <summary>Raised by Quit(). Reached as ((ApplicationEvents_11_Event)application).Quit, as with the PIA.</summary>
        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add
            {
                lock (this.quitGate)
                {
                    this.quit += value;
                }
            }

            remove
            {
                lock (this.quitGate)
                {
                    this.quit -= value;
                }
            }
        }

        /// <summary>The "MAPI" namespace (the same object as GetNamespace("MAPI")).</summary>
        public NameSpace Session { get; }

        /// <summary>The open inspectors; NewInspector is raised when MailItem.Display opens one.</summary>
        public Inspectors Inspectors { get; }

        internal Mailbox Mailbox { get; }

        internal object FrontWindow { get; set; }

        public NameSpace GetNamespace(string Type)
        {
            if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Outlook has only the \"MAPI\" namespace, not \"" + Type + "\".", ComErrors.InvalidArgument);
            }

            return this.Session;
        }

        /// <summary>The main window (always the same Explorer).</summary>
        public Explorer ActiveExplorer()
        {
            return this.explorer;
        }

        /// <summary>
        /// The window brought to the front last (Explorer.Activate, MailItem.Display): the explorer or
        /// an inspector; the explorer again once that inspector is closed.
        /// </summary>
        public object ActiveWindow()
        {
            var front = this.FrontWindow;
            return front is Inspector inspector && !this.Inspectors.IsOpen(inspector) ? this.explorer : front;
        }

        /// <summary>The inspector shown last that is still open, or null when none is.</summary>
        public Inspector ActiveInspector()
        {
            return this.Inspectors.Active;
        }

        /// <summary>
        /// Runs a DASL filter (without "@SQL=") over the folders of Scope: comma-joined FolderPath
        /// values, each in single quotes. The Search it returns is complete; AdvancedSearchComplete
        /// is raised with it afterwards, on Outlook's thread.
        /// </summary>
        public Search AdvancedSearch(string Scope, [Optional] object Filter, [Optional] object SearchSubFolders, [Optional] object Tag)
        {
            var folders = this.ParseScope(Scope);
            var filter = Filter as string;
            var condition = string.IsNullOrWhiteSpace(filter) ? null : Condition.Parse(filter);
            var withSubFolders = SearchSubFolders is bool flag && flag;
            var tag = Tag == null || Tag is System.Reflection.Missing ? string.Empty : Convert.ToString(Tag);

            var found = folders
                .SelectMany(folder => withSubFolders ? folder.GetAllMails() : this.Mailbox.GetMails(folder))
                .Distinct()
                .Where(mail => condition == null || condition.Matches(mail))
                .Cast<object>()
                .ToList();
            var search = new Search(tag, new Results(found));
            this.RaiseLater(() => Raise(nameof(this.AdvancedSearchComplete), this.AdvancedSearchComplete, handler => handler(search)));
            return search;
        }

        /// <summary>Raises the Quit event (at once).</summary>
        public void Quit()
        {
            ApplicationEvents_11_QuitEventHandler handlers;
            lock (this.quitGate)
            {
                handlers = this.quit;
            }

            Raise("Quit", handlers, handler => handler());
        }

        /// <summary>
        /// Host only (Outlook receives mail from its server): copies an .eml into the Inbox (under a
        /// free name), marks it unread and received now, then raises the Inbox's Items.ItemAdd and
        /// NewMailEx on Outlook's thread. Returns the delivered mail.
        /// </summary>
        public MailItem DeliverMail(string emlPath)
        {
            if (!File.Exists(emlPath))
            {
                throw new FileNotFoundException("There is no mail to deliver at \"" + emlPath + "\".", emlPath);
            }

            MailItem mail;
            lock (this.Mailbox.Sync)
            {
                var name = this.Mailbox.GetFreeFileName(Mailbox.InboxName, Path.GetFileName(emlPath));
                var entryId = Mailbox.InboxName + "/" + name;
                File.Copy(emlPath, this.Mailbox.FullPath(entryId));
                mail = this.Mailbox.GetMail(entryId);
            }

            mail.SaveProperty(PropertySchema.MessageDeliveryTime, "http://schemas.microsoft.com/mapi/proptag/0x0E060040", DateTime.UtcNow, true);
            var inbox = this.Mailbox.GetFolder(Mailbox.InboxName).Items;
            this.RaiseLater(() =>
            {
                inbox.RaiseItemAdd(mail);
                Raise(nameof(this.NewMailEx), this.NewMailEx, handler => handler(mail.EntryID));
            });
            return mail;
        }

        /// <summary>Raises ItemSend; false when a handler cancelled the send.</summary>
        internal bool RaiseItemSend(MailItem item)
        {
            var cancel = false;
            var handlers = this.ItemSend;
            if (handlers == null)
            {
                return true;
            }

            foreach (ApplicationEvents_11_ItemSendEventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(item, ref cancel);
                }
                catch (System.Exception ex)
                {
                    ReportHandlerFailure(nameof(this.ItemSend), ex);
                }
            }

            return !cancel;
        }

        /// <summary>Runs an event raise on Outlook's thread: posted to the captured context, else at once.</summary>
        internal void RaiseLater(System.Action raise)
        {
            if (this.context != null)
            {
                this.context.Post(_ => raise(), null);
            }
            else
            {
                raise();
            }
        }

        /// <summary>Calls each handler of an event; a handler's exception is written to standard error.</summary>
        internal static void Raise<T>(string eventName, T handlers, Action<T> call)
            where T : Delegate
        {
            if (handlers == null)
            {
                return;
            }

            foreach (T handler in handlers.GetInvocationList())
            {
                try
                {
                    call(handler);
                }
                catch (System.Exception ex)
                {
                    ReportHandlerFailure(eventName, ex);
                }
            }
        }

        private static void ReportHandlerFailure(string eventName, System.Exception ex)
        {
            Console.Error.WriteLine("outlook: an add-in's " + eventName + " handler threw " + ex);
        }

        /// <summary>The folders of an AdvancedSearch scope: 'path','path' (a ' inside a path doubled).</summary>
        private List<MAPIFolder> ParseScope(string scope)
        {
            var folders = new List<MAPIFolder>();
            var text = scope ?? string.Empty;
            var i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]) || text[i] == ',')
                {
                    i++;
                    continue;
                }

                var path = new StringBuilder();
                if (text[i] == '\'')
                {
                    i++;
                    while (i < text.Length && !(text[i] == '\'' && (i + 1 >= text.Length || text[i + 1] != '\'')))
                    {
                        path.Append(text[i]);
                        i += text[i] == '\'' ? 2 : 1;
                    }

                    i++;
                }
                else
                {
                    while (i < text.Length && text[i] != ',')
                    {
                        path.Append(text[i++]);
                    }
                }

                var folder = this.Session.FindFolder(path.ToString())
                    ?? throw new COMException("The search scope names no folder of this mailbox: \"" + path + "\".", ComErrors.InvalidArgument);
                folders.Add(folder);
            }

            if (folders.Count == 0)
            {
                throw new COMException("The search scope is empty.", ComErrors.InvalidArgument);
            }

            return folders;
        }
    }
}
