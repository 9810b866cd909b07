/*
 * Files the selected Outlook mail, its attachments, or both into a vault object chosen from a
 * filterable combo box. The constructor keeps the optional preselected filing object and builds a
 * FileEmailViewModel, and Window_Initialized later passes that object to InitializeAsync.
 * FileButton_Click reads two checkbox flags on the view model to choose one of three filing paths.
 * In one of those paths, a separate FileAsVersionWindow opens for each attachment. FilingObject
 * and FileEmailSetup read live from the view model, and the save-and-send case sets DialogResult
 * once a filing object is selected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using IxreDex.Applications;
using IxreDex.Dto;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Resources;
using IxreDex.Shared.Exceptions;
using IxreDex.ViewModels;
using NLog;
using WinForms = System.Windows.Forms;

namespace IxreDex.Views
{
    /// <summary>
    /// Interaction logic for FileEmailWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class FileEmailWindow
    {
        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// The public properties read through this field on each access, so they reflect the
        /// current selection rather than a snapshot.
        /// </summary>
        private readonly FileEmailViewModel viewModel;
        /// <summary>
        /// Only Window_Initialized reads this field, passing it to InitializeAsync, and it may be
        /// null.
        /// </summary>
        private readonly FilingObjectDto filingObject;

        private const string ClosingDialogMessage = "File Email dialog closed.";
        private const string OpeningDialogMessage = "File Email dialog opened.";

        /// <summary>
        /// The destination chosen in the dialog.
        /// </summary>
        public FilingObjectDto FilingObject => viewModel?.SelectedFilingObject;

        /// <summary>
        /// The filing setup chosen in the dialog.
        /// </summary>
        public FileEmailSetupModel FileEmailSetup => viewModel?.GetFileEmailSetup();

        /// <summary>
        /// Chains to the main constructor with a null filing object and both flags set to false.
        /// </summary>
        public FileEmailWindow() : this(null)
        {
        }

        /// <summary>
        /// allowEmptyIds and isSaveAndSendCase are passed straight to the view model. A null
        /// filingObject, as from the parameterless constructor, is still handed to InitializeAsync.
        /// A failure is shown, then rethrown, so that the caller gets no window to open.
        /// </summary>
        public FileEmailWindow(FilingObjectDto filingObject, bool allowEmptyIds = false, bool isSaveAndSendCase = false)
        {
            // The checkbox state is set last because WPF assigns the named field
            // CheckBox_ShowMetadataCard inside InitializeComponent.
            try
            {
                this.filingObject = filingObject;
                viewModel = new FileEmailViewModel(allowEmptyIds, isSaveAndSendCase);
                DataContext = viewModel;
                InitializeComponent();
                SetShowMetadataCardCheckBoxState();
            }
            catch (MFilesClientConnectionException exception)
            {
                // These catches use the Warning icon, while the handlers below use Hand. Each
                // catch ends in a bare throw, which keeps the original stack trace.
                logger.Error(exception, "Initializing File Email window failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                throw;
            }
            catch (EmailClassNotConfiguredException exception)
            {
                logger.Error(exception, "Initializing File Email window failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.EmailClassNotConfiguredExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                throw;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Initializing File Email window failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Exception, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                throw;
            }
        }

        private void SetShowMetadataCardCheckBoxState()
        {
            // The checkbox is enabled only when ShowMetadataCardToolTip is null or empty, and any
            // tooltip text disables it. This runs after construction and again after each vault
            // change that succeeds.
            CheckBox_ShowMetadataCard.IsEnabled = string.IsNullOrEmpty(viewModel.ShowMetadataCardToolTip);
        }

        /// <summary>
        /// If InitializeAsync fails, only the exception message is logged, not the exception
        /// itself, and the dialog closes. The opening message is logged only on success.
        /// </summary>
        private async void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                await viewModel.InitializeAsync(filingObject);
                logger.Info(OpeningDialogMessage);
            }
            catch (Exception exception)
            {
                logger.Error(exception.Message);
                Close();
            }
        }

        /// <summary>
        /// When the sender is not a CustomComboBox, the view model receives an empty filter instead
        /// of null.
        /// </summary>
        private void FilingObjectComboBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var filterText = "";
            var box = sender as IxreDex.Controls.CustomComboBox;

            if (null != box)
            {
                filterText = box.Text;
            }
            viewModel.TextChangedEventHandler(filterText);
        }

        private void ChangeVaultLink_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ChangeVaultEventHandler();
        }

        /// <summary>
        /// Attachments are fetched before any branch runs, so every path knows the count. With
        /// FileAttachmentCheckbox set, settings are saved and each attachment gets its own window.
        /// With only AttachmentsOnlyCheckbox set, the view model files all the attachments
        /// together. With neither set, only the mail is filed.
        /// </summary>
        private async void FileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Topmost = false;

                var selectedMailItem = Globals.ThisAddIn.SelectedMailItem;

                var attachments = await MailItemHelper.GetRealAttachmentsAsync(selectedMailItem);

                // Example: with FileAttachmentCheckbox set and AttachmentsOnlyCheckbox clear,
                // three attachments give three FileAsVersionWindows and then the mail is filed.
                // With both set and no attachments, only the warning appears and nothing is filed.
                if (viewModel.FileAttachmentCheckbox)
                {
                    viewModel.SaveSettings();

                    if (attachments.Count == 0 && viewModel.AttachmentsOnlyCheckbox)
                    {
                        DisplayAttachmentsWarning();
                    }

                    foreach (var attachment in attachments)
                    {
                        // The foreach variable is new on each pass, so each lambda captures its
                        // own attachment. VaultSelectedItem.Id is read only when ShowWindow calls
                        // the factory.
                        ApplicationRunner.Instance.ShowWindow(() => new FileAsVersionWindow(viewModel.VaultSelectedItem.Id, attachment));
                    }

                    if (!viewModel.AttachmentsOnlyCheckbox)
                    {
                        await viewModel.FileEmailAsync();
                    }
                }
                else if (viewModel.AttachmentsOnlyCheckbox)
                {
                    // In this path an empty list shows the warning instead of calling
                    // FileAttachmentsAsync, and SaveSettings is never called.
                    if (attachments.Count == 0)
                    {
                        DisplayAttachmentsWarning();
                    }
                    else
                    {
                        await viewModel.FileAttachmentsAsync();
                    }
                }
                else
                {
                    await viewModel.FileEmailAsync();
                }

                // Send and Save: the caller files and sends the mail when the dialog says so.
                if (viewModel.IsSaveAndSendCase && viewModel.SelectedFilingObject != null)
                {
                    // DialogResult stays unset in every other case.
                    DialogResult = true;
                }
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Filing email failed from File Email dialog.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (LookupsNotSupportedException exception)
            {
                logger.Error(exception, "Filed email, filing attachments failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.IgnoringChooseFromListExceptionMessage, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Filing email failed from File Email dialog.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Exception, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            // This Close runs after the try and after every catch, so the dialog closes whether
            // filing succeeded or failed; no catch rethrows.
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Suggestion_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SuggestionClicked();
        }

        private void CustomComboBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            viewModel.CustomComboBoxEditableSelectionChangedHandler(sender, e);
        }

        /// <summary>
        /// Two failures close the dialog: an AddinDisablingException, which is shown but not
        /// logged, and an EmailClassNotConfiguredException. Connection errors and other errors are
        /// reported but leave the dialog open. The checkbox is refreshed only after the vault
        /// change completes.
        /// </summary>
        private async void VaultComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                await viewModel.VaultChangedEventHandlerAsync();
                SetShowMetadataCardCheckBoxState();
            }
            catch (AddinDisablingException exception)
            {
                WinForms.MessageBox.Show(exception.Message, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
            catch (MFilesClientConnectionException exception)
            {
                logger.Error(exception, "Changing Vault on the File Email dialog failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (EmailClassNotConfiguredException exception)
            {
                logger.Error(exception, "Initializing File Email window failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.EmailClassNotConfiguredExceptionText, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Changing Vault on the File Email dialog failed.");
                WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.GenericError, IxreDex.Resources.IxreDex.Exception, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Hand, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This handler only logs and never cancels the close.
            logger.Info(ClosingDialogMessage);
        }

        /// <summary>
        /// The warning only informs the user; FileButton_Click carries on afterwards to its final
        /// Close.
        /// </summary>
        private static void DisplayAttachmentsWarning()
        {
            WinForms.MessageBox.Show(IxreDex.Resources.IxreDex.NoAttachmentsFoundWarning, IxreDex.Resources.IxreDex.MFiles, WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information, WinForms.MessageBoxDefaultButton.Button1, WinForms.MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
