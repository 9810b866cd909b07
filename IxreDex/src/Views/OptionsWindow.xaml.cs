/*
 * Code-behind for the Options window, forwarding its button, selection and checkbox events to an
 * OptionsViewModel created in the constructor. Window_Initialized runs the view model's
 * asynchronous setup. OK saves and closes only if saving succeeded, Apply saves and stays open,
 * and Cancel closes without saving. Failures are reported in Windows Forms message boxes, and the
 * asynchronous handlers catch exceptions in place so none leaves an async void method.
 */
using System;
using System.Windows;
using WinForms = System.Windows.Forms;
using IxreDex.ViewModels;
using IxreDex.Shared.Exceptions;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using NLog;
using IxreDex.Helpers;
using IxreDex.Exceptions;

namespace IxreDex.Views
{
    [ExcludeFromCodeCoverage]
    public partial class OptionsWindow
    {
        /// <summary>
        /// Shared by every handler and assigned only in the constructor, so handlers can rely on it
        /// once the window has been built.
        /// </summary>
        private readonly OptionsViewModel viewModel;
        private static readonly Logger logger = LogHelper.Logger;
        private const string ClosingDialogMessage = "Options dialog closed.";
        private const string OpeningDialogMessage = "Options dialog opened.";
        /// <summary>
        /// The view model is created and set as DataContext before InitializeComponent, so bindings
        /// resolve against it when the XAML loads and Window_Initialized can call InitializeAsync
        /// on it. A failure is shown, then rethrown, so that the caller gets no window to open.
        /// </summary>
        public OptionsWindow()
        {
            try
            {
                viewModel = new OptionsViewModel();
                DataContext = viewModel;

                InitializeComponent();
                logger.Info(OpeningDialogMessage);
            }
            catch (MFilesClientConnectionException mce)
            {
                logger.Error(mce,"Initializing the Options dialog failed.");
                // Connection failures get their own text; any other exception falls through to the
                // next block and shows the generic text.
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e,"Initializing the Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.GenericError,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
                throw;
            }
        }

        private void VaultSettings_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ToggleVaultSettingsDisplay();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The window stays open when saving fails, so the user can correct the values named in
            // the error box.
            if (SaveSettings())
            {
                Close();
            }
        }

        private bool SaveSettings()
        {
            // The view model validates and saves, reporting failure through its return value and a
            // message instead of an exception; that message is shown to the user unchanged.
            if (!viewModel.SaveSettings(out string errorMessage))
            {
                // DefaultDesktopOnly is used and no owner window is passed, so the box is not tied
                // to this window.
                WinForms.MessageBox.Show(
                    errorMessage,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Async void so it can await the vault change from an event handler. The catch blocks run
        /// from specific to general because an exception leaving an async void method would not
        /// reach the code that raised the event.
        /// </summary>
        private async void DefaultVault_SelectionChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                await viewModel.HandleVaultChange();
            }
            catch (AddinDisablingException ade)
            {
                // This exception's own message is shown, and unlike the other cases here it is not
                // logged.
                WinForms.MessageBox.Show(
                    ade.Message,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (MFilesClientConnectionException mce)
            {
                logger.Error(mce,"Default Email class change in Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (EmailClassNotConfiguredException ece)
            {
                logger.Error(ece,"Default Email class change in Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.EmailClassNotConfiguredExceptionText,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
            catch (Exception ex)
            {
                // Unlike the other boxes, this one uses the Exception resource as its caption.
                logger.Error(ex,"Default Email class change in Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.GenericError,
                    IxreDex.Resources.IxreDex.Exception,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        private void VaultSettings_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            viewModel.HandleVaultSettingsChange();
        }

        /// <summary>
        /// Only logs; the event is never cancelled, so closing always proceeds.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            logger.Info(ClosingDialogMessage);
        }

        /// <summary>
        /// The constructor and its caller do not wait for InitializeAsync, so the window can become
        /// visible before the view model is ready. On failure, the error is shown and the window
        /// closes itself.
        /// </summary>
        private async void Window_Initialized(object sender, EventArgs e)
        {
            try
            {
                await viewModel.InitializeAsync();
                logger.Info("View Model is initialized");
            }
            catch (MFilesClientConnectionException mce)
            {
                logger.Error(mce,"Initializing the Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.MFilesClientConnectionExceptionText,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
                // Closes instead of rethrowing, because the raiser of an async void event handler
                // cannot catch the exception.
                Close();
            }
            catch (Exception ex)
            {
                logger.Error(ex,"Initializing the Options dialog failed.");
                WinForms.MessageBox.Show(
                    IxreDex.Resources.IxreDex.GenericError,
                    IxreDex.Resources.IxreDex.MFiles,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error,
                    WinForms.MessageBoxDefaultButton.Button1,
                    WinForms.MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
        }
    }
}
