/*
 * Files one Outlook attachment into a vault, either as a new object or as a new version of an
 * object found by search. The constructor builds a FileAsVersionViewModel from the vault ID and
 * the attachment and makes it the DataContext, and the handlers hand their work to that view
 * model. A first search runs when the window initializes, and later searches run on Enter or on a
 * click of the search icon. Selecting a grid row or the preview tab loads the preview tabs. Each
 * async handler catches its own exceptions and reports them in a message box, and most of them
 * also log the exception through NLog.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using IxreDex.Applications;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Resources;
using IxreDex.Shared.Exceptions;
using IxreDex.ViewModels;
using NLog;
using WinForms = System.Windows.Forms;

namespace IxreDex.Views
{
    /// <summary>
    /// Interaction logic for FileAsVersionWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class FileAsVersionWindow
    {
        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// Set only in the constructor; if the FileAsVersionViewModel constructor throws, this
        /// field stays null.
        /// </summary>
        private readonly FileAsVersionViewModel viewModel;

        private const string ClosingDialogMessage = "File as Version dialog closed.";
        private const string OpeningDialogMessage = "File as Version dialog opened.";

        /// <summary>
        /// The view model becomes the DataContext before InitializeComponent, so the XAML bindings
        /// find it as soon as the markup loads.
        /// </summary>
        public FileAsVersionWindow(string vaultId, Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            // Neither catch block rethrows. An MFilesClientConnectionException gets its own
            // resource text and any other exception gets the generic one. Both paths log, then
            // call Close, so construction still returns a window object.
            try
            {
                viewModel = new FileAsVersionViewModel(vaultId, attachment);
                DataContext = viewModel;
                InitializeComponent();
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Initializing File As Version window failed.");
                // DefaultDesktopOnly shows the box on the active desktop, and no owner window is
                // passed.
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Initializing File As Version window failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Exception, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
        }

        /// <summary>
        /// Starts the first search with a null sender and null args, which SearchEventHandler never
        /// reads. That method is async void, so the opening message is logged once the search has
        /// started, not after its results arrive.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            SearchEventHandler(null, null);
            logger.Info(OpeningDialogMessage);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Topmost is cleared before the filing call. On success the window closes; each failure
        /// path sets Topmost back to true after its message box is dismissed.
        /// </summary>
        private async void FileAsNewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Topmost = false;
                await viewModel.FileAsNewAttachmentAsync();
                Close();
            }
            catch (LookupsNotSupportedException exception)
            {
                logger.Error(exception, "Filing attachment as a new object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.IgnoringChooseFromListExceptionMessage, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Topmost = true;
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Filing attachment as a new object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Topmost = true;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Filing attachment as a new object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Topmost = true;
            }
        }

        /// <summary>
        /// The window closes only when FileAsVersionAttachmentAsync returns true, so a false result
        /// leaves it open.
        /// </summary>
        private async void FileAsVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Topmost = false;
                if (await viewModel.FileAsVersionAttachmentAsync())
                {
                    Close();
                }
            }
            catch (AddinDisablingException exception)
            {
                // An AddinDisablingException is not logged. Its own Message is shown, using the
                // default buttons and icon.
                WinForms.MessageBox.Show(exception.Message, IxreDex.Resources.IxreDex.MFiles);
                Topmost = true;
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Filing attachment as a version of existing object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Topmost = true;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Filing attachment as a version of existing object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Topmost = true;
            }
        }

        /// <summary>
        /// Only the Enter key starts a search, and every other key is ignored. The sender and args
        /// are passed through, but they go unused.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                SearchEventHandler(sender, e);
            }
        }

        private void SearchIcon_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SearchEventHandler(sender, e);
        }

        /// <summary>
        /// One handler serves the first load, the Enter key and the search icon. Because it is
        /// async void, each caller gets control back at the first await, before the search results
        /// exist.
        /// </summary>
        private async void SearchEventHandler(object sender, System.Windows.Input.InputEventArgs e)
        {
            try
            {
                await viewModel.SearchDocumentsAsync();
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Searching for object to file as version failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Searching for object to file as version failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private async void Preview_TabItem_Selected(object sender, RoutedEventArgs e)
        {
            // The Selected event bubbles up from nested selectors, so tabs are loaded only when
            // the event comes from the TabItem itself.
            if (e.OriginalSource == sender)
            {
                try
                {
                    await viewModel.LoadTabsAsync();
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "Loading the preview of the selected object failed.");
                    WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                }
            }
        }

        /// <summary>
        /// Every exception from LoadTabsAsync is caught here, because one escaping this async void
        /// handler would reach the dispatcher unhandled.
        /// </summary>
        private async void Document_DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // WPF raises SelectionChanged for deselection as well as selection, so LoadTabsAsync
            // runs on every change, including one that clears the grid.
            try
            {
                await viewModel.LoadTabsAsync();
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Loading the preview of the selected object failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private async void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The temporary path is awaited first and then passed to OpenUrl, so a failure in
                // either step lands in the same catch.
                WindowsFunctions.OpenUrl(await viewModel.GetAttachementTempPath());
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Opening the attachment failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Error, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        /// <summary>
        /// This handler only logs and leaves e.Cancel untouched, so it never cancels a close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            logger.Info(ClosingDialogMessage);
        }
    }
}
