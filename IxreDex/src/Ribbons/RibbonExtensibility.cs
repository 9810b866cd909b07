/*
 * Supplies the Outlook ribbon for the explorer, read-mail and compose-mail windows. Office calls
 * GetCustomUI once per ribbon type to get embedded XML, hands over the IRibbonUI through
 * Ribbon_LoadCallback, and from then on calls the label, image, enabled-state, content and click
 * callbacks named in that XML. Four enable flags are set from outside through the Change...State
 * methods; each one invalidates the ribbon only when its value changes, so Office asks
 * GetButtonEnabledState again. The dynamic save menu lists recent vault objects as buttons whose
 * tag holds "objectType_id"; a click parses that tag and looks the object up again in the recent
 * service before filing. The other callbacks open the filing or options dialogs, send and file a
 * message being composed, or file a message's attachments to its stored or suggested destination.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using MFilesAPI;
using IxreDex.Analytics;
using IxreDex.Applications;
using IxreDex.Dto;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Resources;
using IxreDex.Services;
using IxreDex.Views;
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Polly;
using Polly.Wrap;

namespace IxreDex.Ribbons
{
    /// <summary>
    /// Office finds the callbacks named in the ribbon XML by name through COM, so the class and its
    /// public callback methods must be visible to COM and keep those exact names and signatures.
    /// </summary>
    [ComVisible(true)]
    [ExcludeFromCodeCoverage]
    public class RibbonExtensibility : IRibbonExtensibility
    {
        private static readonly Logger logger = LogHelper.Logger;

        /// <summary>
        /// ConvertIdsToString joins the object type ID and the object ID with this character, and
        /// GetFilingObjectFromString splits on it, so the two methods must use the same separator.
        /// </summary>
        private const char IdSeparator = '_';

        /// <summary>
        /// Stays null until Office calls Ribbon_LoadCallback; until then, Invalidate does nothing.
        /// </summary>
        private IRibbonUI ribbon;

        private readonly IRecentService recentService;
        private readonly ISuggestionService suggestionService;
        private readonly Properties.Settings settings = Properties.Settings.Default;

        /// <summary>
        /// These flags are read by GetButtonEnabledState. They start false, so the buttons they
        /// govern stay disabled until the matching Change...State method sets them to true.
        /// </summary>
        private bool isButtonsEnabled;
        private bool isComposeSaveButtonsEnabled;
        private bool isComposeSendButtonsEnabled;
        private bool isComposeSaveAttachmentsButtonEnabled;

        private readonly AnalyticsService analyticsService;

        /// <summary>
        /// These values must match the id attributes in the embedded ribbon XML. The Home_ and
        /// Message_ IDs are separate controls that share labels and enable state with their plain
        /// counterparts.
        /// </summary>
        private const string FileGroupId = "FileGroup";
        private const string SettingsGroupId = "SettingsGroup";
        private const string SendAndSaveGroupId = "SendAndSaveGroup";
        private const string ComposeFileGroupId = "ComposeFileGroup";
        private const string FileEmailButtonId = "FileEmailButton";
        private const string ShowEmailButtonId = "ShowInMFilesButton";
        private const string OptionsButtonId = "OptionsButton";

        private const string SaveEmailContextMenuButtonId = "SaveToMFilesContextMenuButton";
        private const string ShowEmailContextMenuButtonId = "ShowInMFilesContextMenuButton";

        private const string SendAndSaveButtonId = "SendAndSaveButton";
        private const string SaveButtonId = "SaveButton";
        private const string SaveAttachmentsButtonId = "SaveAttachmentsButton";

        private const string HomeFileEmailButtonId = "Home_FileEmailButton";
        private const string HomeShowEmailButtonId = "Home_ShowInMFilesButton";
        private const string MessageSendAndSaveButtonId = "Message_SendAndSaveButton";

        public RibbonExtensibility(IRecentService recentService, ISuggestionService suggestionService, AnalyticsService analyticsService)
        {
            this.recentService = recentService;
            this.suggestionService = suggestionService;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// The flag is compared before it is assigned, so repeated selection events with the same
        /// state do not make Office re-query every control.
        /// </summary>
        public void ChangeButtonsState(bool isEmailSelected)
        {
            if(isButtonsEnabled != isEmailSelected)
            {
                isButtonsEnabled = isEmailSelected;
                Invalidate();
            }
        }

        public void ChangeComposeSaveButtonsState(bool hasData)
        {
            if (isComposeSaveButtonsEnabled != hasData)
            {
                isComposeSaveButtonsEnabled = hasData;
                Invalidate();
            }
        }

        public void ChangeComposeSendButtonsState(bool hasData)
        {
            if (isComposeSendButtonsEnabled != hasData)
            {
                isComposeSendButtonsEnabled = hasData;
                Invalidate();
            }
        }

        public void ChangeComposeAttachmentsButtonsState(bool hasData)
        {
            if (isComposeSaveAttachmentsButtonEnabled != hasData)
            {
                isComposeSaveAttachmentsButtonEnabled = hasData;
                Invalidate();
            }
        }

        /// <summary>
        /// Invalidating makes Office call every get-callback again for all controls, which is how a
        /// changed flag reaches the buttons.
        /// </summary>
        public void Invalidate()
        {
            ribbon?.Invalidate();
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Office passes a ribbon type ID. The three known IDs map to embedded XML resource names;
        /// any other ID gets an empty string, which gives that window no custom UI. The interface
        /// method is synchronous, so the async read runs on a thread-pool thread and Result blocks
        /// until it ends. Its awaits therefore do not have to resume on the blocked calling thread.
        /// If no resource matches, GetResourceTextAsync returns null.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            return Task.Run(async () =>
            {
                switch (ribbonID)
                {
                    case "Microsoft.Outlook.Explorer":
                        return await GetResourceTextAsync("IxreDex.Ribbons.ExplorerView.xml");
                    case "Microsoft.Outlook.Mail.Read":
                        return await GetResourceTextAsync("IxreDex.Ribbons.ReadMailView.xml");
                    case "Microsoft.Outlook.Mail.Compose":
                        return await GetResourceTextAsync("IxreDex.Ribbons.ComposeMailView.xml");
                    default:
                        return string.Empty;
                }
            }).Result;
        }

        #endregion

        #region Ribbon Callbacks

        /// <summary>
        /// A group ID with no case here is logged and then thrown, so every group in the XML that
        /// uses this callback needs a case. The compose group reuses the File label.
        /// </summary>
        public string GetGroupLabel(IRibbonControl control)
        {
            switch (control.Id)
            {
                case FileGroupId:
                    return IxreDex.Resources.IxreDex.File;

                case SettingsGroupId:
                    return IxreDex.Resources.IxreDex.Settings;

                case SendAndSaveGroupId:
                    return IxreDex.Resources.IxreDex.SendAndSave;

                case ComposeFileGroupId:
                    return IxreDex.Resources.IxreDex.File;

                default:
                    var ex = new NotImplementedException(
                        $"Ribbon UI: Getting label for '{control.Id}' is not implemented.");
                    logger.Error(ex, "Ribbon UI: Unknown label. Control Id = {controlId}", control.Id);
                    throw ex;
            }
        }

        /// <summary>
        /// Every control whose XML names this callback gets the same bitmap, whatever its ID.
        /// </summary>
        public Bitmap GetShowInMFilesImage(IRibbonControl control)
        {
            return Properties.Resources.ShowInMFiles;
        }

        /// <summary>
        /// Explorer, Home and context-menu variants of one action share a label. Any unlisted ID is
        /// logged and thrown.
        /// </summary>
        public string GetButtonLabel(IRibbonControl control)
        {
            switch (control.Id)
            {
                case FileEmailButtonId:
                case HomeFileEmailButtonId:
                    return IxreDex.Resources.IxreDex.FileEmail;

                case ShowEmailButtonId:
                case HomeShowEmailButtonId:
                case ShowEmailContextMenuButtonId:
                    return IxreDex.Resources.IxreDex.ShowEmailInMFiles;

                case SaveEmailContextMenuButtonId:
                    return IxreDex.Resources.IxreDex.SaveEmailToMFiles;

                case OptionsButtonId:
                    return IxreDex.Resources.IxreDex.Options;

                case SendAndSaveButtonId:
                case MessageSendAndSaveButtonId:
                    return IxreDex.Resources.IxreDex.SendAndSaveToMFiles;

                case SaveButtonId:
                    return IxreDex.Resources.IxreDex.SaveToMFiles;

                case SaveAttachmentsButtonId:
                    return IxreDex.Resources.IxreDex.SaveAttachmentsToMFiles;

                default:
                    var ex = new NotImplementedException($"Label is not implemented for control {control.Id}");
                    logger.Error(ex, "Unknown button, control ID = {0}", control.Id);
                    throw ex;
            }
        }

        public bool GetButtonEnabledState(IRibbonControl control)
        {
            // While the DisableAddin setting is on, every control except the Options button
            // reports disabled. This check runs before the flags are read.
            if (settings.DisableAddin && (control.Id != OptionsButtonId))
            {
                return false;
            }

            switch (control.Id)
            {
                // These six explorer and read-window controls all follow the mail-selection flag.
                case FileEmailButtonId:
                case HomeFileEmailButtonId:
                case ShowEmailButtonId:
                case HomeShowEmailButtonId:
                case ShowEmailContextMenuButtonId:
                case SaveEmailContextMenuButtonId:
                    return isButtonsEnabled;

                case SendAndSaveButtonId:
                case MessageSendAndSaveButtonId:
                    return isComposeSendButtonsEnabled;

                case SaveButtonId:
                    return isComposeSaveButtonsEnabled;

                case SaveAttachmentsButtonId:
                    return isComposeSaveAttachmentsButtonEnabled;

                default:
                    // If no case is triggered, the button is in the "always enabled state".
                    return true;
            }
        }

        /// <summary>
        /// Office passes the ribbon object when the UI loads. Keeping it is what lets Invalidate
        /// refresh the buttons later.
        /// </summary>
        public void Ribbon_LoadCallback(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        /// <summary>
        /// The using block spans the awaited call, so the statistic object is disposed only after
        /// ShowInMFiles returns, including the time any warning box stays open.
        /// </summary>
        public async void ShowInMFilesButton_ClickCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("ShowInMFilesButton_ClickCallback", settings.DefaultVaultId))
            {
                await ShowInMFiles(Globals.ThisAddIn.SelectedMailItem);
            }
        }

        /// <summary>
        /// Runs the same action as the click callback and records it under the same statistic name.
        /// </summary>
        public async void ShowInMFilesButton_ContentCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("ShowInMFilesButton_ClickCallback", settings.DefaultVaultId))
            {
                await ShowInMFiles(Globals.ThisAddIn.SelectedMailItem);
            }
        }

        /// <summary>
        /// Returns null and does nothing else when no mail is selected. Otherwise it creates its
        /// own FilingService, asks it to show the mail in the default vault, and shows a warning
        /// with the mail's subject when the result reports the mail was not shown.
        /// </summary>
        private async Task<ShowInVaultsResultModel> ShowInMFiles(MailItem mailItem)
        {
            if (mailItem == null)
            {
                return null;
            }

            var filingService = new FilingService();

            LogHelper.Logger.Info("Show in M-Files started.");
            var result = await filingService.TryShowInMFilesAsync(mailItem, settings.DefaultVaultId);
            LogHelper.Logger.Info("Show in M-Files ended.");

            if (!result.Shown)
            {
                MessageBox.Show(
                    string.Format(
                        IxreDex.Resources.IxreDex.EmailNotFound,
                        mailItem.Subject),
                    "M-Files",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
            }

            return result;
        }

        /// <summary>
        /// Office calls this each time the dynamic menu opens, and the returned string is the menu
        /// XML. When no mail is selected, it returns an empty string.
        /// </summary>
        public string SaveToMFiles_ContentCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("SaveToMFiles_ContentCallback", settings.DefaultVaultId))
            {
                if (Globals.ThisAddIn.SelectedMailItem == null)
                {
                    return string.Empty;
                }

                // The token source signals cancellation after ContextMenuSuggestionMaxTimeExecMs
                // milliseconds and is passed to the recent service. Any exception while waiting
                // for or formatting the list is caught and logged, so the menu is still returned
                // with only the header, the separator and the Other button.
                using (var tokenSource = new CancellationTokenSource(settings.ContextMenuSuggestionMaxTimeExecMs))
                {
                    string recentsXml = string.Empty;
                    try
                    {
                        var recentsTask = recentService.GetRecentListAsync(settings.DefaultVaultId, tokenSource.Token);

                        // allow finish
                        var result = recentsTask.Result;
                        // Select's index is zero-based and is pre-incremented, so the buttons get
                        // IDs recentId1, recentId2 and so on. For example, a recent with object
                        // type 0 and ID 42 gets the tag "0_42". The label is escaped with
                        // EscapeInMenu so it is valid XML and shows ampersands literally.
                        recentsXml = string.Join(
                            string.Empty,
                            result
                                .Select((recent, idx) =>
                                    $"<button id=\"recentId{++idx}\" " +
                                    $"tag=\"{ConvertIdsToString(recent)}\" " +
                                    $"label=\"{EscapeInMenu(recent.FormattedName)}\" " +
                                    @"onAction=""SaveToMFilesButton_ClickCallback""/>"));
                    }
                    catch (System.Exception exception)
                    {
                        logger.Error("Getting recent list within '{duration}'ms.", settings.ContextMenuSuggestionMaxTimeExecMs);
                        logger.Error(exception, "Failed to build the recents part of the context menu.");
                    }

                    // Add the "Other..." button.
                    var otherButton =
                        "<button id=\"otherHeaderId\" " +
                        $"label=\"{IxreDex.Resources.IxreDex.Other}\" " +
                        @"onAction=""OpenSaveToMFilesDialogButton_ClickCallback""/>";

                    // The menu root must carry the 2009/07 customui namespace for Office to accept
                    // dynamic content. The disabled header button serves as a caption above the
                    // recents.
                    return
                        @"<menu xmlns=""http://schemas.microsoft.com/office/2009/07/customui"">" +
                        $@"<button id=""recentHeaderId"" label=""{IxreDex.Resources.IxreDex.Recent}"" enabled=""false""/>" + // Recent:
                        recentsXml +
                        @"<menuSeparator id=""otherSeparator"" />" +
                        otherButton +
                        "</menu>";
                }
            }
        }

        /// <summary>
        /// Reached from the recent buttons built in SaveToMFiles_ContentCallback. It quick-files
        /// the selected mail to the object named in the clicked button's tag, using the filing
        /// setup from settings.
        /// </summary>
        public async void SaveToMFilesButton_ClickCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("SaveToMFilesButton_ClickCallback", settings.DefaultVaultId))
            {
                MailItem mailItem = Globals.ThisAddIn.SelectedMailItem;
                if (mailItem == null)
                {
                    return;
                }

                // The tag has the "objectType_id" form written by ConvertIdsToString, and it is
                // resolved again against the recent list of the default vault.
                var filingObject = await GetFilingObjectFromString(control.Tag.ToString());

                LogHelper.Logger.Info("Filing started.");
                var viewModel = SettingsHelper.GetFileEmailSetupModelFromSettings();
                var filingService = Globals.ThisAddIn.FilingService;

                DuplicateResultDto duplicateCheckResult = await filingService.CheckForDuplicatesAsync(settings.DefaultVaultId, mailItem);
                LogHelper.Logger.Info("Duplicate check done.");

                // The resolved object becomes the filing target, marked with the QuickFiling
                // source type.
                viewModel.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(filingObject, SourceType.QuickFiling);

                LogHelper.Logger.Info("Call ThisAddIn.Invoke() <- BackgroundWorker.DoWork().");
                // The filing itself is handed to ThisAddIn.Invoke together with the mail item,
                // rather than awaited here.
                Globals.ThisAddIn.Invoke(async () =>
                {
                    await filingService.FileEmailAsync(viewModel, mailItem);
                    LogHelper.Logger.Info("FileAndSaveObject() <- BackgroundWorker.DoWork().");
                }, mailItem);
            }
        }

        /// <summary>
        /// When no compose inspector is selected, the method returns before the tag is read, so
        /// nothing is filed or sent.
        /// </summary>
        public async Task SendAndSaveButton_ClickCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("SendAndSaveButton_ClickCallback", settings.DefaultVaultId))
            {
                var inspector = Globals.ThisAddIn.SelectedMailInspector;
                if (inspector == null)
                {
                    return;
                }

                var filingObject = await GetFilingObjectFromString(control.Tag.ToString());

                var fileEmailSetupModel = SettingsHelper.GetFileEmailSetupModelFromSettings();
                // The value starts as true, so a tag that resolves skips the dialog and proceeds.
                // When the dialog does open, a false or null result from ShowDialog skips both
                // filing and sending.
                bool? dialogResult = true;

                // The filing dialog opens only when the tag does not resolve to a recent
                // destination. Its result, chosen object and filing setup then replace the defaults.
                if (filingObject == null)
                {
                    var fileEmailWindow = new FileEmailWindow(null, false, true);
                    dialogResult = ApplicationRunner.Instance.ShowDialog(fileEmailWindow);
                    filingObject = fileEmailWindow.FilingObject;
                    fileEmailSetupModel = fileEmailWindow.FileEmailSetup;
                }

                // The message is sent and filed for a recent destination, or when the dialog
                // returns true.
                if (dialogResult == true)
                {
                    // If the inspector's current item is not a MailItem, the method returns
                    // without filing or sending.
                    var mailItem = inspector.CurrentItem as MailItem;
                    if (mailItem == null)
                    {
                        return;
                    }

                    var filingService = Globals.ThisAddIn.FilingService;
                    fileEmailSetupModel.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(filingObject, SourceType.QuickFiling);

                    // The message is filed before it is sent, as sending moves it and leaves this
                    // item invalid; a temporary ID lets the filed email get the real one once the
                    // mail is sent. A filing failure does not stop the send.
                    try
                    {
                        // A temporary GUID is set only when the message has neither a message ID
                        // nor an earlier temporary ID, so repeated attempts keep the same GUID.
                        if (await mailItem.GetMessageIdAsync() == null && await UserPropertiesHelper.GetTempIdAsync(mailItem) == null)
                        {
                            await UserPropertiesHelper.SetTempIdAsync(mailItem, Guid.NewGuid());
                        }

                        await filingService.FileEmailAsync(fileEmailSetupModel, mailItem, false, true);
                    }
                    finally
                    {
                        // Send runs in the finally block. If filing throws, the message is still
                        // sent, and the exception is then passed on to the caller.
                        mailItem.Send();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the filing dialog with no preselected object. The Other menu button below opens
        /// the same dialog.
        /// </summary>
        public void FileEmailButton_ClickCallback(IRibbonControl control)
        {
            ApplicationRunner.Instance.ShowDialog(new FileEmailWindow(null));
        }

        public void OpenSaveToMFilesDialogButton_ClickCallback(IRibbonControl control)
        {
            ApplicationRunner.Instance.ShowDialog(new FileEmailWindow(null));
        }

        /// <summary>
        /// Files the mail being written, which has no message ID yet.
        /// </summary>
        public void SaveButton_ClickCallback(IRibbonControl control)
        {
            ApplicationRunner.Instance.ShowDialog(new FileEmailWindow(null, true));
        }

        public void OptionsButton_ClickCallback(IRibbonControl control)
        {
            ApplicationRunner.Instance.ShowDialog(new OptionsWindow());
        }

        public async void SaveAttachmentsButton_ClickCallback(IRibbonControl control)
        {
            using (new ExecutionTimeStatistic("SaveAttachmentsButton_ClickCallback", settings.DefaultVaultId))
            {
                var selectedMailItem = Globals.ThisAddIn.SelectedMailItem;
                if (selectedMailItem == null)
                {
                    return;
                }
                // All attachments of the selected message are filed to where the message itself was
                // filed, else to its suggested destination; without either, nothing is filed.
                var fileEmailSetupModel = SettingsHelper.GetFileEmailSetupModelFromSettings();
                FilingObjectDto filingObject = await UserPropertiesHelper.GetFilingObjectAsync(selectedMailItem);
                if (filingObject != null)
                {
                    // The stored object is read as SerializableFilingObjectDto to take its vault
                    // ID, which replaces the vault ID from settings.
                    fileEmailSetupModel.VaultId = ((SerializableFilingObjectDto)filingObject).VaultId;
                }
                else
                {
                    // With nothing stored on the message, a destination is suggested from the
                    // vault and default email class in the settings, without a timeout.
                    filingObject = await suggestionService.GetSuggestionAsync(fileEmailSetupModel.VaultId, selectedMailItem, fileEmailSetupModel.DefaultEmailClass, CancellationToken.None);
                }

                FileAttachmentsResultDto result = null;
                if (filingObject != null)
                {
                    fileEmailSetupModel.FileToObject = ViewModelFilingObjectDto.CreateFromFilingObject(filingObject, SourceType.Suggestion);
                    result = await Globals.ThisAddIn.FilingService.FileAttachmentsAsync(fileEmailSetupModel, selectedMailItem);
                }

                // The success box appears only when at least one attachment was filed. No
                // destination, a null result or zero filed attachments all show the failure
                // warning.
                if (result != null && result.AttachmentsFiled > 0)
                {
                    MessageBox.Show(
                        string.Format("Files were filed. First M-Files URL - {0}", result.VaultName),
                        "M-Files",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    MessageBox.Show(
                        IxreDex.Resources.IxreDex.FilingFailed,
                        "M-Files",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly);
                }
            }
        }

        /// <summary>
        /// Builds the tag that GetFilingObjectFromString parses. For example, object type 0 with ID
        /// 42 becomes "0_42".
        /// </summary>
        private static string ConvertIdsToString(FilingObjectDto filingObject)
        {
            return $"{filingObject.ObjectTypeId}{IdSeparator}{filingObject.Id}";
        }

        /// <summary>
        /// The text must split into exactly two parts that both parse as integers; anything else
        /// returns null without a lookup. For example, "0_42" looks up type 0, ID 42 in the default
        /// vault's recent list, while "abc" or "1_2_3" returns null.
        /// </summary>
        private async Task<FilingObjectDto> GetFilingObjectFromString(string text)
        {
            var parts = text.Split(IdSeparator);
            if (parts.Length == 2
                && int.TryParse(parts[0], out var objectType)
                && int.TryParse(parts[1], out var objectId))
            {
                return await recentService.GetRecentByIdAsync(settings.DefaultVaultId, objectType, objectId, CancellationToken.None);
            }

            return null;
        }

        /// <summary>
        /// Searches the assembly's manifest resource names in order, ignoring case, and reads the
        /// first match in full. It returns null when no name matches.
        /// </summary>
        private static async Task<string> GetResourceTextAsync(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceNames = asm.GetManifestResourceNames();
            for (var i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return await resourceReader.ReadToEndAsync();
                        }
                    }
                }
            }
            return null;
        }

        private static string EscapeInMenu(string text)
        {
            // Escapes the label for XML first, then doubles every ampersand, because Office menu
            // labels treat a single "&" as an accelerator prefix. For example, "R&D" becomes
            // "R&amp;D" and then "R&amp;&amp;D", which the ribbon parses to "R&&D" and shows as
            // "R&D".
            return SecurityElement.Escape(text).Replace("&amp;", "&amp;&amp;");
        }
        #endregion
    }
}
