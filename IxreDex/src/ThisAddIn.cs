/*
 * Connects Outlook to the add-in's services. Start-up builds the services, subscribes to Outlook's
 * events and starts two repeating timers. Every event that files or updates a mail passes its work
 * to Invoke, which runs it on the thread pool and logs any failure so that it never reaches
 * Outlook. Each timer tick is first posted through the start-up synchronization context and then
 * calls Invoke. Outlook asks for the ribbon separately through CreateRibbonExtensibilityObject, so
 * every handler reaches the ribbon with ?. and skips it until it exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxreDex.Analytics;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Ribbons;
using IxreDex.Search;
using IxreDex.Services;
using Microsoft.Office.Core;
using Microsoft.Toolkit.Uwp.Notifications;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace IxreDex
{
    /// <summary>
    /// The add-in as Outlook loads it. Start-up creates the services, and joins Outlook's events
    /// and the timers to the work the add-in does by itself; the ribbon gets the services.
    /// </summary>
    public class ThisAddIn
    {
        private static readonly TimeSpan FilingQueueInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan DeltaSyncInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Stays null until Outlook calls CreateRibbonExtensibilityObject.
        /// </summary>
        private RibbonExtensibility ribbon;
        private ILuggageService luggageService;
        private IQueueService filingQueueService;
        private IDeltaSyncService deltaSyncService;
        /// <summary>
        /// These are held in fields so that the Outlook objects whose events are subscribed stay
        /// referenced while the add-in runs.
        /// </summary>
        private Outlook.Explorer explorer;
        private Outlook.Inspectors inspectors;
        private Outlook.Items inboxItems;
        private Outlook.Items sentItems;
        /// <summary>
        /// Both timers are kept in fields because an unreferenced System.Threading.Timer can be
        /// garbage collected and stop firing.
        /// </summary>
        private Timer filingQueueTimer;
        private Timer deltaSyncTimer;

        public ThisAddIn(Outlook.Application application)
        {
            Application = application;
            // Globals always points at the most recently constructed instance.
            Globals.ThisAddIn = this;
        }

        public Outlook.Application Application { get; }

        public FilingService FilingService { get; private set; }

        public ISearchService SearchService { get; private set; }

        public ISuggestionService SuggestionService { get; private set; }

        public IRecentService RecentService { get; private set; }

        internal Properties.Settings Settings => Properties.Settings.Default;

        /// <summary>
        /// Runs work on the thread that started the add-in.
        /// </summary>
        public TaskScheduler TaskScheduler { get; private set; }

        /// <summary>
        /// The mail in the window the user is in: an inspector's mail, or the first one selected in
        /// the explorer; null when that is not a mail.
        /// </summary>
        public Outlook.MailItem SelectedMailItem
        {
            get
            {
                switch (Application.ActiveWindow())
                {
                    case Outlook.Inspector inspector:
                        return inspector.CurrentItem as Outlook.MailItem;
                    case Outlook.Explorer explorer:
                        var selection = explorer.Selection;
                        // Outlook collections start at index 1, so selection[1] is the first
                        // selected item. An empty selection returns null instead of failing on the
                        // index.
                        return selection.Count > 0 ? selection[1] as Outlook.MailItem : null;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Outlook returns null here when no inspector window is open.
        /// </summary>
        public Outlook.Inspector SelectedMailInspector => Application.ActiveInspector();

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // If start-up runs with no context, posts go to a plain SynchronizationContext, which
            // uses the thread pool, and tasks use the default scheduler. Otherwise both run on the
            // start-up thread's context.
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            TaskScheduler = SynchronizationContext.Current == null ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext();

            // The services are created before any event is subscribed below, so a handler that
            // fires during start-up finds them already set.
            FilingService = new FilingService();
            SearchService = new SearchService();
            SuggestionService = new SuggestionService();
            RecentService = new RecentService();
            luggageService = new LuggageService();
            filingQueueService = new FilingQueueService();
            deltaSyncService = new DeltaSyncService();

            explorer = Application.ActiveExplorer();
            // The buttons are enabled only when the active window resolves to a mail. A selected
            // meeting request, for example, disables them.
            explorer.SelectionChange += () => ribbon?.ChangeButtonsState(SelectedMailItem != null);
            inspectors = Application.Inspectors;
            inspectors.NewInspector += Inspectors_NewInspector;

            var session = Application.GetNamespace("MAPI");
            inboxItems = session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items;
            // Only the default Inbox and Sent Items folders are watched.
            inboxItems.ItemAdd += InboxItems_ItemAdd;
            sentItems = session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail).Items;
            sentItems.ItemAdd += SentItems_ItemAdd;
            Application.ItemSend += Application_ItemSend;
            Application.AdvancedSearchComplete += AdvancedSearchHelper.AdvancedSearchCompleteAsync;
            ((Outlook.ApplicationEvents_11_Event)Application).Quit += () => ThisAddIn_Shutdown(this, EventArgs.Empty);
            ToastNotificationManagerCompat.OnActivated += ToastNotificationHelper.HandleToastAction;

            // The due time equals the period, so the first queue tick comes one minute after
            // start-up and then every minute. Delta sync follows the same pattern every five
            // minutes. The pool thread only posts the tick, and the tick itself runs wherever the
            // context sends it.
            filingQueueTimer = new Timer(_ => context.Post(__ => FilingQueueTimer_Tick(), null), null, FilingQueueInterval, FilingQueueInterval);
            deltaSyncTimer = new Timer(_ => context.Post(__ => DeltaSyncTimer_Tick(), null), null, DeltaSyncInterval, DeltaSyncInterval);
        }

        public void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // The timers are disposed before the backup, so no new tick is scheduled once the
            // queue is backed up.
            filingQueueTimer?.Dispose();
            deltaSyncTimer?.Dispose();
            filingQueueService?.BackupIfNecessary();
        }

        public IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // The ribbon is kept so that Outlook's event handlers can change its button states
            // later.
            return ribbon = new RibbonExtensibility(RecentService, SuggestionService, AnalyticsService.GetInstance(null, null));
        }

        /// <summary>
        /// Runs the work off the calling thread; a failure is logged.
        /// </summary>
        public async void Invoke(Func<Task> work, Outlook.MailItem mailItem)
        {
            try
            {
                // Because the await is inside the try, an exception thrown by work is caught here
                // and logged with the mail's EntryID. Callers return immediately since the method
                // is async void.
                await Task.Run(work);
            }
            catch (Exception exception)
            {
                LogHelper.Logger.Error(exception, "Background work failed, email EntryID = {entryId}.", mailItem?.EntryID);
            }
        }

        /// <summary>
        /// Every button but Options reports disabled from now on.
        /// </summary>
        public void DisableAddIn(UpgradeReason reason)
        {
            LogHelper.Logger.Warn("The add-in is disabled: {reason}.", reason);
            // The flag is saved before the ribbon is invalidated, so it also holds after a
            // restart.
            Settings.DisableAddin = true;
            Settings.Save();
            ribbon?.Invalidate();
        }

        public void ThisAddIn_Quit()
        {
            Application.Quit();
        }

        public void RollBackSettingsAndQuit()
        {
            SettingsHelper.Reset();
            // Saving after Reset persists the rolled-back values before Outlook quits.
            Settings.Save();
            ThisAddIn_Quit();
        }

        public void FilingQueueTimer_Tick()
        {
            // Passing a null mail means a failed tick is logged with an empty EntryID.
            Invoke(filingQueueService.ProcessAsync, null);
        }

        public void DeltaSyncTimer_Tick()
        {
            Invoke(deltaSyncService.DeltaSearchVaults, null);
        }

        private void Inspectors_NewInspector(Outlook.Inspector inspector)
        {
            if (inspector.CurrentItem is Outlook.MailItem mailItem)
            {
                ribbon?.ChangeComposeSendButtonsState(true);
                ribbon?.ChangeComposeSaveButtonsState(true);
                // The attachment buttons are enabled only for a mail that has attachments. A mail
                // with 0 attachments turns them off.
                ribbon?.ChangeComposeAttachmentsButtonsState(mailItem.Attachments.Count > 0);
            }
        }

        private void InboxItems_ItemAdd(object item)
        {
            if (item is Outlook.MailItem mailItem)
            {
                Invoke(async () =>
                {
                    // Filing and the suggestion run in this order within one task. If filing
                    // throws, the suggestion is skipped and the error is logged once.
                    await luggageService.FileEmailAsync(mailItem, Outlook.OlDefaultFolders.olFolderInbox);
                    await SuggestionService.SetSuggestionAsync(Settings.DefaultVaultId, mailItem, Settings.DefaultEmailClassId);
                }, mailItem);
            }
        }

        /// <summary>
        /// A mail filed before it had a message ID gets its real one first, so that the
        /// duplicate check of auto-filing finds it.
        /// </summary>
        private void SentItems_ItemAdd(object item)
        {
            if (item is Outlook.MailItem mailItem)
            {
                Invoke(async () =>
                {
                    // If the update throws, the mail is not filed from Sent Items.
                    await FilingService.UpdateEmailObjectAsync(mailItem, Settings.DefaultVaultId);
                    await luggageService.FileEmailAsync(mailItem, Outlook.OlDefaultFolders.olFolderSentMail);
                }, mailItem);
            }
        }

        private void Application_ItemSend(object item, ref bool cancel)
        {
            if (item is Outlook.MailItem mailItem)
            {
                // Cancel is left unchanged, so the send goes ahead while the filing runs in the
                // background.
                Invoke(() => luggageService.FileNewSentItemAsync(mailItem), mailItem);
            }
        }
    }
}
