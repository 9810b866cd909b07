/*
 * Backs a WPF dialog that files the selected mail, or only its attachments, to an object picked in
 * an editable combo box. InitializeAsync loads the vaults and restores the saved vault and
 * checkbox states. VaultChangedEventHandlerAsync, run for the chosen vault, loads that vault's
 * email classes, restores the saved class, lists recent objects, and starts a suggestion lookup.
 * Typing in the combo box restarts a debounce timer, and its tick runs a search that rebuilds the
 * list with highlighted matches. Loading switches a busy state, and the view is only re-enabled
 * once four loaded flags are all set. FileEmailAsync and FileAttachmentsAsync turn the current
 * selections into a FileEmailSetupModel, pass it to the filing service, and then persist the
 * choices through SaveSettings.
 */
namespace IxreDex.ViewModels
{
    using Analytics;
    using Controls;
    using Dto;
    using Helpers;
    using Models;
    using NLog;
    using Polly;
    using Properties;
    using Services;
    using Settings;
    using Shared;
    using Shared.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// Every bindable property raises OnPropertyChanged from ViewModelBase only when its value
    /// actually changes. Setters for values that other properties depend on also notify those
    /// dependent properties.
    /// </summary>
    public class FileEmailViewModel : ViewModelBase
    {
        #region Fields

        private static readonly Logger logger = LogHelper.Logger;

        /// <summary>
        /// Supplies the debounce interval, the minimum search length, the result limit and the
        /// highlight brush used by the search path.
        /// </summary>
        private readonly FileEmailSettings developerSettings;
        private readonly FilingService filingService;
        private readonly ISearchService searchService;
        private readonly ISuggestionService suggestionService;
        private readonly IRecentService recentService;

        /// <summary>
        /// Holds the user's persisted choices. They are read to restore the vault, class and
        /// checkbox defaults, and written back by SaveSettings.
        /// </summary>
        private readonly Properties.Settings settings;

        /// <summary>
        /// Debounce timer for the file-to search. Each keystroke stops and restarts it, so its tick
        /// fires only after typing pauses for a full interval.
        /// </summary>
        private readonly DispatcherTimer searchTextBoxTimer;

        private Visibility loadingVisibility;
        private string loadingMessage;
        private string suggestionLoadingMessage;
        private string fileEmailButton;
        private string cancelButton;

        private bool mainViewIsEnabled;

        private string showMetadataCardToolTip;

        private FilingObjectDto suggestedFilingObject;

        private Visibility suggestionLoadingVisibility;
        private Visibility suggestionButtonVisibility;
        private Visibility noSuggestionsFoundVisibility;

        /// <summary>
        /// When true, FileEmailAsync gives a mail that has no message ID a temporary ID before
        /// filing, and passes the flag on to the filing service.
        /// </summary>
        private bool allowEmptyIds;

        private readonly AnalyticsService analyticsService;

        /// <summary>
        /// Loading(false) lifts the busy state only when all four flags are true. If, for example,
        /// GetEmailClassesAsync throws, classesLoaded stays false and the view stays disabled.
        /// </summary>
        private bool vaultsLoaded = false;
        private bool classesLoaded = false;
        private bool checkboxesLoaded = false;
        private bool initialized = false;

        private ObjectClassModel defaultEmailClass;
        private VaultModel vaultSelectedItem;
        private Visibility vaultVisibility;

        private bool attachmentsOnlyCheckbox;
        private bool fileRepliesCheckbox;
        private bool filePreviousMessagesCheckbox;
        private bool fileAttachmentCheckbox;
        private bool showMetadataCardCheckbox;
        private bool showEmailMetadataCardCheckbox;

        /// <summary>
        /// Real result items carry a ViewModelFilingObjectDto in Tag. Captions and separators do
        /// not, so SelectedFilingObject is null for them.
        /// </summary>
        private ComboBoxItem fileToSelectedItem;
        /// <summary>
        /// Object passed to InitializeAsync. BuildInitialFileToResultsAsync preselects it once if
        /// it appears among the listed items, then clears it so later rebuilds leave the selection
        /// alone.
        /// </summary>
        private FilingObjectDto rightClickFilingObject;
        /// <summary>
        /// The text, focus, caret and drop-down fields mirror the editable combo box, so the view
        /// model can read and restore them around busy periods.
        /// </summary>
        private string fileToText;
        private bool fileToIsFocused;
        private int fileToSelectionStart;
        private int fileToSelectionLength;
        private bool fileToIsDropDownOpen;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The default filing settings supply the timer interval and search limits.
        /// </summary>
        public FileEmailViewModel(bool allowEmptyIds = false, bool isSaveAndSendCase = false)
        {
            this.allowEmptyIds = allowEmptyIds;
            IsSaveAndSendCase = isSaveAndSendCase;
            EmailClassItemsSource = new ObservableCollection<ObjectClassModel>();
            VaultItemsSource = new ObservableCollection<VaultModel>();
            FileToItemsSource = new ObservableCollection<Control>();

            developerSettings = new FileEmailSettings();

            // The services and the settings come from the add-in globals, so Globals.ThisAddIn
            // must already be set up when the dialog is created.
            filingService = Globals.ThisAddIn.FilingService;
            searchService = Globals.ThisAddIn.SearchService;
            suggestionService = Globals.ThisAddIn.SuggestionService;
            recentService = Globals.ThisAddIn.RecentService;

            // Falls back to the application's default settings when the add-in exposes none.
            settings = Globals.ThisAddIn.Settings ?? Properties.Settings.Default;

            searchTextBoxTimer = new DispatcherTimer();
            searchTextBoxTimer.Interval = TimeSpan.FromSeconds(developerSettings.SearchTextBoxTimerIntervalInSeconds);
            // The interval comes from developer settings. The handler runs the search once typing
            // pauses.
            searchTextBoxTimer.Tick += SearchTextBoxTimer_Tick;

            // Initial suggestion area: the spinner and the suggestion button are hidden and the
            // "no suggestions" text shows until GetSuggestions runs.
            SuggestionLoadingMessage = IxreDex.Resources.IxreDex.Loading;
            SuggestionLoadingVisibility = Visibility.Hidden;
            SuggestionButtonVisibility = Visibility.Hidden;
            NoSuggestionsFoundVisibility = Visibility.Visible;

            MainViewIsEnabled = true;

            FileEmailButton = IxreDex.Resources.IxreDex.FileEmail;
            CancelButton = IxreDex.Resources.IxreDex.Cancel;

            analyticsService = AnalyticsService.GetInstance(null, null);

            vaultsLoaded = false;
            classesLoaded = false;
            checkboxesLoaded = false;
            initialized = false;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Send and Save: the dialog only keeps the choice; the caller sends the mail, then files it.
        /// </summary>
        public bool IsSaveAndSendCase { get; }

        /// <summary>
        /// Refilled for each selected vault by VaultChangedEventHandlerAsync.
        /// </summary>
        public ObservableCollection<ObjectClassModel> EmailClassItemsSource { get; }

        public ObservableCollection<VaultModel> VaultItemsSource { get; }

        /// <summary>
        /// Typed as Control because it mixes disabled caption items, separators and selectable
        /// ComboBoxItems.
        /// </summary>
        public ObservableCollection<Control> FileToItemsSource { get; }

        /// <summary>
        /// Set only by Loading, together with MainViewIsEnabled.
        /// </summary>
        public Visibility LoadingVisibility
        {
            get => loadingVisibility;
            set
            {
                if (loadingVisibility != value)
                {
                    loadingVisibility = value;
                    OnPropertyChanged(nameof(LoadingVisibility));
                }
            }
        }

        public string LoadingMessage
        {
            get => loadingMessage;
            set
            {
                if (loadingMessage != value)
                {
                    loadingMessage = value;
                    OnPropertyChanged(nameof(LoadingMessage));
                }
            }
        }

        public string FileEmailButton
        {
            get => fileEmailButton;
            set
            {
                if (fileEmailButton != value)
                {
                    fileEmailButton = value;
                    OnPropertyChanged(nameof(FileEmailButton));
                }
            }
        }

        public string CancelButton
        {
            get => cancelButton;
            set
            {
                if (cancelButton != value)
                {
                    cancelButton = value;
                    OnPropertyChanged(nameof(CancelButton));
                }
            }
        }

        public string SuggestionLoadingMessage
        {
            get => suggestionLoadingMessage;
            set
            {
                if (suggestionLoadingMessage != value)
                {
                    suggestionLoadingMessage = value;
                    OnPropertyChanged(nameof(SuggestionLoadingMessage));
                }
            }
        }

        public bool MainViewIsEnabled
        {
            get => mainViewIsEnabled;
            set
            {
                if (mainViewIsEnabled != value)
                {
                    mainViewIsEnabled = value;
                    OnPropertyChanged(nameof(MainViewIsEnabled));
                }
            }
        }

        public string ShowMetadataCardToolTip
        {
            get => showMetadataCardToolTip;
            set
            {
                if (showMetadataCardToolTip != value)
                {
                    showMetadataCardToolTip = value;
                    OnPropertyChanged(nameof(ShowMetadataCardToolTip));
                }
            }
        }

        public FilingObjectDto SuggestedFilingObject
        {
            get => suggestedFilingObject;
            set
            {
                if (suggestedFilingObject != value)
                {
                    suggestedFilingObject = value;
                    OnPropertyChanged(nameof(SuggestedFilingObject));
                }
            }
        }

        public Visibility SuggestionLoadingVisibility
        {
            get => suggestionLoadingVisibility;
            set
            {
                if (suggestionLoadingVisibility != value)
                {
                    suggestionLoadingVisibility = value;
                    OnPropertyChanged(nameof(SuggestionLoadingVisibility));
                }
            }
        }

        public Visibility SuggestionButtonVisibility
        {
            get => suggestionButtonVisibility;
            set
            {
                if (suggestionButtonVisibility != value)
                {
                    suggestionButtonVisibility = value;
                    OnPropertyChanged(nameof(SuggestionButtonVisibility));
                }
            }
        }

        public Visibility NoSuggestionsFoundVisibility
        {
            get => noSuggestionsFoundVisibility;
            set
            {
                if (noSuggestionsFoundVisibility != value)
                {
                    noSuggestionsFoundVisibility = value;
                    OnPropertyChanged(nameof(NoSuggestionsFoundVisibility));
                }
            }
        }

        /// <summary>
        /// Also notifies EmailValidationBorderThickness and IsFileButtonEnabled, because both are
        /// computed from this value.
        /// </summary>
        public ObjectClassModel DefaultEmailClass
        {
            get => defaultEmailClass;
            set
            {
                if (defaultEmailClass != value)
                {
                    defaultEmailClass = value;
                    OnPropertyChanged(nameof(DefaultEmailClass));
                    OnPropertyChanged(nameof(EmailValidationBorderThickness));
                    OnPropertyChanged(nameof(IsFileButtonEnabled));
                }
            }
        }

        /// <summary>
        /// Thickness 1 while no email class is chosen and 0 once one is, so the border appears only
        /// when the class is missing.
        /// </summary>
        public int EmailValidationBorderThickness => DefaultEmailClass == null ? 1 : 0;

        public VaultModel VaultSelectedItem
        {
            get => vaultSelectedItem;
            set
            {
                if (vaultSelectedItem != value)
                {
                    vaultSelectedItem = value;
                    OnPropertyChanged(nameof(VaultSelectedItem));
                }
            }
        }

        public Visibility VaultVisibility
        {
            get => vaultVisibility;
            set
            {
                if (vaultVisibility != value)
                {
                    vaultVisibility = value;
                    OnPropertyChanged(nameof(VaultVisibility));
                }
            }
        }

        public bool AttachmentsOnlyCheckbox
        {
            get => attachmentsOnlyCheckbox;
            set
            {
                if (attachmentsOnlyCheckbox != value)
                {
                    attachmentsOnlyCheckbox = value;
                    OnPropertyChanged(nameof(AttachmentsOnlyCheckbox));
                }
            }
        }

        public bool FileRepliesCheckbox
        {
            get => fileRepliesCheckbox;
            set
            {
                if (fileRepliesCheckbox != value)
                {
                    fileRepliesCheckbox = value;
                    OnPropertyChanged(nameof(FileRepliesCheckbox));
                }
            }
        }

        public bool FilePreviousMessagesCheckbox
        {
            get => filePreviousMessagesCheckbox;
            set
            {
                if (filePreviousMessagesCheckbox != value)
                {
                    filePreviousMessagesCheckbox = value;
                    OnPropertyChanged(nameof(FilePreviousMessagesCheckbox));
                }
            }
        }

        public bool FileAttachmentCheckbox
        {
            get => fileAttachmentCheckbox;
            set
            {
                if (fileAttachmentCheckbox != value)
                {
                    fileAttachmentCheckbox = value;
                    OnPropertyChanged(nameof(FileAttachmentCheckbox));
                }
            }
        }

        public bool ShowMetadataCardCheckbox
        {
            get => showMetadataCardCheckbox;
            set
            {
                if (showMetadataCardCheckbox != value)
                {
                    showMetadataCardCheckbox = value;
                    OnPropertyChanged(nameof(ShowMetadataCardCheckbox));
                }
            }
        }

        public bool ShowEmailMetadataCardCheckbox
        {
            get => showEmailMetadataCardCheckbox;
            set
            {
                if (showEmailMetadataCardCheckbox != value)
                {
                    showEmailMetadataCardCheckbox = value;
                    OnPropertyChanged(nameof(ShowEmailMetadataCardCheckbox));
                }
            }
        }

        /// <summary>
        /// Also notifies IsFileButtonEnabled, since the file button needs both a class and a
        /// selected object.
        /// </summary>
        public ComboBoxItem FileToSelectedItem
        {
            get => fileToSelectedItem;
            set
            {
                if (fileToSelectedItem != value)
                {
                    fileToSelectedItem = value;
                    OnPropertyChanged(nameof(FileToSelectedItem));
                    OnPropertyChanged(nameof(IsFileButtonEnabled));
                }
            }
        }

        /// <summary>
        /// Also notifies FileToTextModified, which compares this text with the text of the selected
        /// item.
        /// </summary>
        public string FileToText
        {
            get => fileToText;
            set
            {
                if (fileToText != value)
                {
                    fileToText = value;
                    OnPropertyChanged(nameof(FileToText));
                    OnPropertyChanged(nameof(FileToTextModified));
                }
            }
        }

        public bool FileToIsFocused
        {
            get => fileToIsFocused;
            set
            {
                if (fileToIsFocused != value)
                {
                    fileToIsFocused = value;
                    OnPropertyChanged(nameof(FileToIsFocused));
                }
            }
        }

        public int FileToSelectionStart
        {
            get => fileToSelectionStart;
            set
            {
                if (fileToSelectionStart != value)
                {
                    fileToSelectionStart = value;
                    OnPropertyChanged(nameof(FileToSelectionStart));
                }
            }
        }

        public int FileToSelectionLength
        {
            get => fileToSelectionLength;
            set
            {
                if (fileToSelectionLength != value)
                {
                    fileToSelectionLength = value;
                    OnPropertyChanged(nameof(FileToSelectionLength));
                }
            }
        }

        public bool FileToIsDropDownOpen
        {
            get => fileToIsDropDownOpen;
            set
            {
                if (fileToIsDropDownOpen != value)
                {
                    fileToIsDropDownOpen = value;
                    OnPropertyChanged(nameof(FileToIsDropDownOpen));
                }
            }
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item's Tag holds no filing object.
        /// </summary>
        public ViewModelFilingObjectDto SelectedFilingObject => FileToSelectedItem?.Tag as ViewModelFilingObjectDto;

        /// <summary>
        /// With no selection the comparison is against an empty string, so any non-empty text
        /// counts as modified. For example, with "Project: Alpha" selected, editing the text to
        /// "Project: Alph" makes this true.
        /// </summary>
        public bool FileToTextModified => FileToText != GetSelectedItemText(FileToSelectedItem);

        /// <summary>
        /// Both a class and an object must be chosen. A null selection, such as one cleared by a
        /// vault change or by editing, disables filing.
        /// </summary>
        public bool IsFileButtonEnabled => DefaultEmailClass != null && FileToSelectedItem != null;

        #endregion Properties


        /// <summary>
        /// Vaults are loaded before the checkboxes. If no vault exists, the first step throws and
        /// initialized stays false. Nothing here calls Loading, so the busy state is lifted by the
        /// next Loading(false) that finds all four flags set.
        /// </summary>
        public async Task InitializeAsync(FilingObjectDto filingObject)
        {            
            rightClickFilingObject = filingObject;
            await InitializeVaultComboBoxAsync();
            await InitializeCheckBoxesAsync();
            initialized = true;
        }

        public void ChangeVaultEventHandler()
        {
            // Shows the vault picker. VaultChangedEventHandlerAsync hides it again.
            VaultVisibility = Visibility.Visible;
        }

        public async Task VaultChangedEventHandlerAsync()
        {
            try
            {
                // Reset first, so that if loading classes fails, the Loading(false) in the finally
                // block keeps the view disabled.
                classesLoaded = false;
                Loading(isEnabled: true, openDropdown: true);

                VaultVisibility = Visibility.Hidden;
                EmailClassItemsSource.Clear();

                // The previous selection belongs to the old vault's list, so it is cleared before
                // the list is rebuilt.
                FileToSelectedItem = null;

                var selectedVault = VaultSelectedItem;
                if (selectedVault != null)
                {
                    LoadingMessage = IxreDex.Resources.IxreDex.LoadingEmailClasses;
                    var emailClasses = await filingService.GetEmailClassesAsync(selectedVault.Id);
                    classesLoaded = true;
                    foreach (var emailClass in emailClasses)
                    {
                        EmailClassItemsSource.Add(emailClass);
                    }

                    LoadingMessage = IxreDex.Resources.IxreDex.LoadingVaultSettings;

                    // The saved class is restored only when this vault matches the saved default
                    // vault, compared case-insensitively. Class ids are per vault, so they are not
                    // carried across vaults.
                    var defaultVaultId = settings.DefaultVaultId;
                    if (!string.IsNullOrWhiteSpace(defaultVaultId) && defaultVaultId.Equals(selectedVault.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Setup last selected email class
                        var defaultEmailClassId = settings.DefaultEmailClassId;
                        // A stored id of -9999 is skipped. If the stored id is not among the
                        // loaded classes, FirstOrDefault yields null, which leaves no class
                        // selected and the file button disabled.
                        if (defaultEmailClassId != -9999)
                        {
                            DefaultEmailClass = EmailClassItemsSource.FirstOrDefault(a => a.Id == defaultEmailClassId);
                        }
                    }

                    LoadingMessage = IxreDex.Resources.IxreDex.LoadingWindowData;

                    if (FileToSelectedItem == null)
                    {
                        await BuildInitialFileToResultsAsync();
                        // Not awaited, so the finally block can re-enable the dialog while the
                        // suggestion is still loading under its own spinner. The suggested item is
                        // appended to the list when it arrives.
                        GetSuggestions();
                    }

                    // Re-evaluated with the selected vault, because InitializeCheckBoxesAsync used
                    // the saved default vault id instead.
                    await SetupShowMetadataCardStateAsync(selectedVault.Id);
                }
            }
            finally
            {
                // Passes openDropdown false, so a vault change does not pop the results list open.
                Loading(isEnabled: false, openDropdown: false);
                logger.Trace("Filing window is ready.");
            }
        }

        public void TextChangedEventHandler(string searchText)
        {
            // Text changes are ignored while busy, so edits made during loading do not start a
            // search.
            if (!MainViewIsEnabled)
            {
                return;
            }

            // The user edited the text of an already selected item. The item's decorations are
            // stripped so only the search text remains. For example, with type name "Project" and
            // additional name "Acme", the text "Project: Alpha (Acme)" becomes "Alpha ".
            if (FileToSelectedItem != null && FileToTextModified)
            {
                // SECONDARY TEXT ALTERED
                var text = searchText;
                if (SelectedFilingObject.AdditionalFilingObjectId != null)
                {
                    if (SelectedFilingObject.AdditionalFilingObjectTypeId != null)
                    {
                        text = text.Replace("(" + SelectedFilingObject.AdditionalFilingObjectName + ")", "");
                    }
                }

                text = text.Replace(SelectedFilingObject.ObjectTypeName + ": ", "");
                // Clearing the selection before setting the text means the next text change takes
                // the new-search branch below.
                FileToSelectedItem = null;
                FileToText = text;
            }
            else if (FileToSelectedItem == null || FileToTextModified)
            {
                // NEW SEARCH
                searchTextBoxTimer.Stop();
                searchTextBoxTimer.Start();
            }
        }

        public void SuggestionClicked()
        {
            // Finds the list item whose tag has the same object type id and id as the suggestion.
            // GetSuggestions appended that item under the "Suggested" caption.
            var suggestedItem = FileToItemsSource.Select(a => a as ComboBoxItem).Where(a => a != null).Where(a => a.Tag is ViewModelFilingObjectDto).FirstOrDefault(a => (a.Tag as ViewModelFilingObjectDto).ObjectTypeId == SuggestedFilingObject.ObjectTypeId && (a.Tag as ViewModelFilingObjectDto).Id == SuggestedFilingObject.Id);
            if (suggestedItem != null)
            {
                FileToSelectedItem = suggestedItem;
            }

            // Hidden even when no matching item is found, in which case the current selection is
            // left unchanged.
            SuggestionButtonVisibility = Visibility.Hidden;
        }

        public async Task FileAttachmentsAsync()
        {
            try
            {
                Loading(isEnabled: true, openDropdown: true);

                var mailItem = Globals.ThisAddIn.SelectedMailItem;

                var filingObject = SelectedFilingObject;
                // The early return still runs the finally block, so the busy state is lifted.
                if (filingObject == null)
                {
                    MessageBox.Show(IxreDex.Resources.IxreDex.FilingObjectMustBeSelected_Notification);
                    return;
                }

                var fileEmailSetup = GetFileEmailSetup();

                LoadingMessage = IxreDex.Resources.IxreDex.LoadingFilingAttachments;
                await filingService.FileAttachmentsAsync(fileEmailSetup, mailItem);

                // Save all changes to settings on complete
                SaveSettings();
            }
            finally
            {
                Loading(isEnabled: false);
            }
        }

        /// <summary>
        /// Files the selected mail with the dialog's setup. In the Send and Save case nothing is
        /// filed here: the choice is kept, and the caller files the mail, then sends it.
        /// </summary>
        public async Task FileEmailAsync()
        {
            try
            {
                Loading(isEnabled: true, openDropdown: true);

                var mailItem = Globals.ThisAddIn.SelectedMailItem;

                if (SelectedFilingObject == null)
                {
                    MessageBox.Show(IxreDex.Resources.IxreDex.FilingObjectMustBeSelected_Notification);
                    return;
                }

                if (!IsSaveAndSendCase)
                {
                    // A mail being written has no message ID yet: a temporary one lets the filed
                    // email get the real ID once the mail is sent.
                    if (allowEmptyIds && await mailItem.GetMessageIdAsync() == null && await UserPropertiesHelper.GetTempIdAsync(mailItem) == null)
                    {
                        await UserPropertiesHelper.SetTempIdAsync(mailItem, Guid.NewGuid());
                    }

                    LoadingMessage = IxreDex.Resources.IxreDex.LoadingFiling;
                    await filingService.FileEmailAsync(GetFileEmailSetup(), mailItem, false, allowEmptyIds);
                }

                // Save all changes to settings on complete
                SaveSettings();
            }
            finally
            {
                Loading(isEnabled: false);
            }
        }

        /// <summary>
        /// Copies the caret and selection from the editable text box, so Loading can restore them
        /// after it changes focus or opens the drop-down.
        /// </summary>
        public void CustomComboBoxEditableSelectionChangedHandler(object sender, RoutedEventArgs e)
        {
            var combo = sender as CustomComboBox;
            if (combo != null)
            {
                if (FileToSelectionStart != combo.EditableTextBox.SelectionStart)
                {
                    FileToSelectionStart = combo.EditableTextBox.SelectionStart;
                }
                if (FileToSelectionLength != combo.EditableTextBox.SelectionLength)
                {
                    FileToSelectionLength = combo.EditableTextBox.SelectionLength;
                }
            }
        }

        public void SaveSettings()
        {
            settings.AttachmentsOnlyCheckbox = AttachmentsOnlyCheckbox;
            settings.FileAttachmentCheckbox = FileAttachmentCheckbox;
            settings.FilePreviousMessagesCheckbox = FilePreviousMessagesCheckbox;
            settings.FileRepliesCheckbox = FileRepliesCheckbox;

            settings.ShowMetadataCardCheckbox = ShowMetadataCardCheckbox;
            settings.ShowEmailMetadataCardCheckbox = ShowEmailMetadataCardCheckbox;

            // The vault and the class are written only when one is selected, so an empty choice
            // leaves the saved default in place.
            if (VaultSelectedItem != null)
            {
                settings.DefaultVaultId = VaultSelectedItem.Id;
            }

            if (DefaultEmailClass != null)
            {
                settings.DefaultEmailClassId = DefaultEmailClass.Id;
            }

            // Persists all the values assigned above.
            settings.Save();
        }

        private async Task InitializeVaultComboBoxAsync()
        {
            vaultsLoaded = false;
            // Populate all vaults in ComboBox
            foreach (var vault in await filingService.GetVaults())
            {
                VaultItemsSource.Add(vault);
            }

            // Setup last selected Vault
            var defaultVaultId = settings.DefaultVaultId;
            VaultModel selectedVault = null;
            if (!string.IsNullOrWhiteSpace(defaultVaultId))
            {
                selectedVault = VaultItemsSource.FirstOrDefault(a => a.Id.Equals(defaultVaultId, StringComparison.OrdinalIgnoreCase));
            }
            // Falls back to the first vault when nothing is saved or the saved vault is no longer
            // listed.
            if (selectedVault == null)
            {

                selectedVault = VaultItemsSource.FirstOrDefault();
            }

            // With no vaults at all, the connection exception propagates out of InitializeAsync
            // and vaultsLoaded stays false.
            VaultSelectedItem = selectedVault
                ?? throw new MFilesClientConnectionException(ResourceHelper.GetResource("MFilesClientConnectionExceptionText"));
            vaultsLoaded = true;
        }

        private async Task InitializeCheckBoxesAsync()
        {
            checkboxesLoaded = false;
            AttachmentsOnlyCheckbox = settings.AttachmentsOnlyCheckbox;
            FileAttachmentCheckbox = settings.FileAttachmentCheckbox;
            FilePreviousMessagesCheckbox = settings.FilePreviousMessagesCheckbox;
            FileRepliesCheckbox = settings.FileRepliesCheckbox;

            ShowEmailMetadataCardCheckbox = settings.ShowEmailMetadataCardCheckbox;

            // Uses the saved default vault id, because no vault change has run yet.
            // ShowMetadataCardCheckbox is set inside this call rather than above.
            await SetupShowMetadataCardStateAsync(settings.DefaultVaultId);
            checkboxesLoaded = true;
        }

        private async Task SetupShowMetadataCardStateAsync(string vaultId)
        {
            var isEnabled = await IsShowMetadataCardCheckboxEnabledAsync(vaultId);
            // When the vault always shows the metadata card, isEnabled is false and the checkbox
            // is forced to true regardless of the saved value. Otherwise the saved value is
            // restored. For example, isAlwaysShow true gives isEnabled false, which gives a
            // checked box with the disabled tooltip.
            ShowMetadataCardCheckbox = !isEnabled || settings.ShowMetadataCardCheckbox;

            ShowMetadataCardToolTip =
                isEnabled
                    ? null
                    : IxreDex.Resources.IxreDex.ShowMetadataCardDisabledToolTip;
        }

        private async Task<bool> IsShowMetadataCardCheckboxEnabledAsync(string vaultId)
        {
            var isAlwaysShowMetadataCardEnabled = await filingService.IsAlwaysShowMetadataCardEnabledAsync(vaultId);
            // Inverts the vault flag: the user's checkbox choice matters only when the vault does
            // not force the metadata card.
            return !isAlwaysShowMetadataCardEnabled;
        }

        /// <summary>
        /// Requires a selected vault, because VaultSelectedItem.Id is read without a null check.
        /// The class id is null when no class is chosen.
        /// </summary>
        public FileEmailSetupModel GetFileEmailSetup()
        {
            return new FileEmailSetupModel
            {
                VaultId = VaultSelectedItem.Id,
                FileToObject = SelectedFilingObject,
                DefaultEmailClass = DefaultEmailClass?.Id,

                FileAttachmentsOnly = AttachmentsOnlyCheckbox,
                AutoFileAllReplies = FileRepliesCheckbox,
                FilePreviousMessages = FilePreviousMessagesCheckbox,
                FileAttachmentsAsAVersion = FileAttachmentCheckbox,

                ShowMetadataCardForAttachments = ShowMetadataCardCheckbox,
                ShowMetadataCardForEmail = showEmailMetadataCardCheckbox
            };
        }

        /// <summary>
        /// Reapplies a saved caret position and selection length to the combo box text.
        /// </summary>
        private void ReturnBackSelection(int selectionStart, int selectionLength)
        {
            FileToSelectionStart = selectionStart;
            FileToSelectionLength = selectionLength;
        }

        /// <summary>
        /// An async void event handler, so every failure is caught and logged here rather than
        /// propagated.
        /// </summary>
        private async void SearchTextBoxTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first so one pause in typing produces exactly one search.
                searchTextBoxTimer.Stop();
                Loading(isEnabled: true, openDropdown: true);

                var searchText = FileToText;

                // Empty or whitespace text shows the recent list again instead of searching.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    await BuildInitialFileToResultsAsync();
                    return;
                }

                // Text shorter than the configured minimum only shows a "keep typing" caption. For
                // example, with a minimum of 3, "al" yields the caption and no search.
                if (searchText.Length < developerSettings.MinCharactersSearchCount)
                {
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FileToItemsSource.Clear();
                        FileToItemsSource.Add(CreateCaption(IxreDex.Resources.IxreDex.KeepTyping));
                    }));
                    return;
                }

                await Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    FileToItemsSource.Clear();
                }));

                LoadingMessage = IxreDex.Resources.IxreDex.LoadingSearching;

                var searchResult = new List<FilingObjectDto>();

                // The search runs through RetryHelper. Its result is assigned through the closure,
                // so searchResult keeps the empty list if every attempt fails without throwing.
                await RetryHelper.RetryAsync(
                    failureMessage: $"Searching objects by text \"{searchText}\" failed.",
                    action: async () => 
                        searchResult = await searchService.SearchFilingObjectsAsync(VaultSelectedItem.Id, searchText, developerSettings.SearchTopCount));

                BuildSearch(searchText, searchResult, developerSettings.SearchTopCount, developerSettings.BackgroundHighlightColor);

                // Puts the caret at the end of the text with nothing selected. For example, "alp"
                // gives start 3 and length 0.
                ReturnBackSelection(FileToText.Length, 0);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failed to get search results for text = {text}.", FileToText ?? string.Empty);
            }
            finally
            {
                Loading(isEnabled: false);
            }
        }

        /// <summary>
        /// isEnabled true turns the busy state on, and openDropdown only matters when turning it
        /// off. While busy, focus and the drop-down are closed, so results are not shown
        /// half-built.
        /// </summary>
        private void Loading(bool isEnabled, bool openDropdown = true)
        {
            if (isEnabled)
            {
                LoadingVisibility = Visibility.Visible;
                MainViewIsEnabled = false;

                if (FileToIsFocused)
                {
                    FileToIsFocused = false;
                }
                if (FileToIsDropDownOpen)
                {
                    FileToIsDropDownOpen = false;
                }
            }
            else
            {
                // Leaving the busy state requires all four flags. Otherwise the view stays
                // disabled behind the loading message.
                if (vaultsLoaded && classesLoaded && checkboxesLoaded && initialized)
                {
                    LoadingVisibility = Visibility.Hidden;
                    MainViewIsEnabled = true;

                    // Caret values are captured before focus and the drop-down change, and
                    // restored after each change.
                    var selectionStart = FileToSelectionStart;
                    var selectionLength = FileToSelectionLength;

                    if (!FileToIsFocused)
                    {
                        FileToIsFocused = true;
                        ReturnBackSelection(selectionStart, selectionLength);
                    }
                    if (openDropdown)
                    {
                        // The drop-down opens only when no item is selected, so a finished filing
                        // or selection does not pop the list open.
                        if (!FileToIsDropDownOpen && FileToSelectedItem == null)
                        {
                            FileToIsDropDownOpen = true;
                            ReturnBackSelection(selectionStart, selectionLength);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the filing fields and adds the list position and source, which
        /// ViewModelFilingObjectDto carries for display.
        /// </summary>
        private static ViewModelFilingObjectDto Convert(SourceType sourceType, int order, FilingObjectDto filingObjectDto)
            => new ViewModelFilingObjectDto
            {
                AdditionalFilingObjectId = filingObjectDto.AdditionalFilingObjectId,
                AdditionalFilingObjectName = filingObjectDto.AdditionalFilingObjectName,
                AdditionalFilingObjectTypeId = filingObjectDto.AdditionalFilingObjectTypeId,
                Id = filingObjectDto.Id,
                Name = filingObjectDto.Name,
                ObjectTypeId = filingObjectDto.ObjectTypeId,
                ObjectTypeName = filingObjectDto.ObjectTypeName,
                Order = order,
                SourceType = sourceType,
            };

        private async Task BuildInitialFileToResultsAsync()
        {
            // Does nothing without a selected vault, leaving the list as it was.
            if (VaultSelectedItem != null)
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    FileToItemsSource.Clear();
                }));

                var mailItem = Globals.ThisAddIn.SelectedMailItem;

                // Source recent list
                using (var tokenSource = new CancellationTokenSource(settings.FileEmailBuildInitialFileToResultMaxTimeExecMs))
                {
                    var recentListTask = recentService.GetRecentListAsync(VaultSelectedItem.Id, tokenSource.Token);
                    List<ViewModelFilingObjectDto> recent = null;
                    try
                    {
                        LoadingMessage = IxreDex.Resources.IxreDex.LoadingRecents;
                        // Order follows the service's list position. Any exception, including a
                        // cancellation if the service observes the token, is logged and leaves
                        // recent null, so no Recent section is added.
                        recent = (await recentListTask).Select((item, idx) => Convert(SourceType.Recent, idx, item)).ToList();
                    }
                    catch (Exception exception)
                    {
                        logger.Error(exception, $"Getting recent list within '{settings.FileEmailBuildInitialFileToResultMaxTimeExecMs}' ms.");
                    }

                    if (recent != null)
                    {
                        BuildOutput(recent, IxreDex.Resources.IxreDex.Recent);
                    }

                    if (rightClickFilingObject != null)
                    {
                        // Preselects the object given to InitializeAsync, but only if it appears
                        // among the recent items just added. It is matched by object type id and
                        // id.
                        var rightClickedItem = FileToItemsSource.Select(a => a as ComboBoxItem).Where(a => a != null).Where(a => a.Tag is ViewModelFilingObjectDto).FirstOrDefault(a => (a.Tag as ViewModelFilingObjectDto).ObjectTypeId == rightClickFilingObject.ObjectTypeId && (a.Tag as ViewModelFilingObjectDto).Id == rightClickFilingObject.Id);
                        if (rightClickedItem != null)
                        {
                            FileToSelectedItem = rightClickedItem;
                        }
                        rightClickFilingObject = null;
                    }
                }
            }
        }

        private async Task GetSuggestions()
        {
            using (var tokenSource = new CancellationTokenSource(settings.FileEmailBuildInitialFileToResultMaxTimeExecMs))
            {
                var mailItem = Globals.ThisAddIn.SelectedMailItem;
                // Passes the current email class id, which is null when no class is chosen,
                // together with a token limited by the same time budget as the recent list.
                var suggestionTask = suggestionService.GetSuggestionAsync(VaultSelectedItem.Id, mailItem, defaultEmailClass?.Id, tokenSource.Token);
                FilingObjectDto suggestion = null;
                try
                {
                    SuggestionLoadingVisibility = Visibility.Visible;
                    SuggestionButtonVisibility = Visibility.Hidden;
                    NoSuggestionsFoundVisibility = Visibility.Hidden;
                    suggestion = await suggestionTask;
                }
                catch (Exception exception)
                {
                    logger.Error(exception, $"Getting suggestion within '{settings.FileEmailBuildInitialFileToResultMaxTimeExecMs}' ms.");
                }
                // The spinner is hidden on success, on no result and on failure alike.
                SuggestionLoadingVisibility = Visibility.Hidden;
                if (suggestion != null)
                {
                    SuggestedFilingObject = suggestion;
                    SuggestionButtonVisibility = Visibility.Visible;
                    NoSuggestionsFoundVisibility = Visibility.Hidden;
                    // Appends a Suggested section after whatever is already in the list, typically
                    // the recent section built before this call.
                    BuildOutput(ViewModelFilingObjectDto.CreateFromFilingObject(SuggestedFilingObject, SourceType.Suggestion), IxreDex.Resources.IxreDex.Suggested);
                }
                else
                {
                    SuggestionButtonVisibility = Visibility.Hidden;
                    NoSuggestionsFoundVisibility = Visibility.Visible;
                }
            }
        }

        public void BuildOutput(ViewModelFilingObjectDto filingObject, string caption)
        {
            // A null object adds nothing, not even a caption.
            if(filingObject != null)
            {
                BuildOutput(new List<ViewModelFilingObjectDto> { filingObject }, caption);
            }
        }

        /// <summary>
        /// Appends a caption, a separator and one item per object without clearing the list, so
        /// successive calls stack sections. Empty or null input adds nothing.
        /// </summary>
        private void BuildOutput(List<ViewModelFilingObjectDto> filingObjects, string caption)
        {
            if (filingObjects != null && filingObjects.Count > 0)
            {
                List<Control> buffer = new List<Control>(filingObjects.Count);
                buffer.Add(CreateCaption(caption));
                buffer.Add(new Separator());
                filingObjects.ForEach((filingObject) => {
                    buffer.Add(new ComboBoxItem
                    {
                        Content = filingObject.FormattedName,
                        Tag = filingObject,
                    });
                });
                // Items are built off the collection and then added synchronously on the UI
                // dispatcher, because the bound collection must change on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    foreach (Control item in buffer)
                    {
                        FileToItemsSource.Add(item);
                    }
                }));
            }
        }

        private void BuildSearch(string searchText, List<FilingObjectDto> filingObjects, int topCount, Brush backgroundHighlightColor)
        {
            var buffer = new List<Control>();

            if(filingObjects?.Count > 0)
            {
                // The caption shows the requested result limit, not the number of results
                // returned.
                buffer.Add(CreateCaption(string.Format(IxreDex.Resources.IxreDex.TopMatches, topCount)));
                buffer.Add(new Separator());
                for(int i = 0; i < filingObjects.Count; i++)
                {
                    var filingObject = filingObjects[i];
                    var textblock = new TextBlock();
                    // The content is a TextBlock of runs with highlighted matches, which is why
                    // GetSelectedItemText also reads TextBlock content.
                    textblock.Inlines.AddRange(GetHighlightSearchText(filingObject.FormattedName, searchText, backgroundHighlightColor));
                    buffer.Add(new ComboBoxItem
                    {
                        Content = textblock,
                        Tag = Convert(SourceType.Search, i, filingObject),
                    });
                }
            }
            else 
            {
                // No results, or a null list, shows only a disabled "no results" caption.
                buffer.Add(CreateCaption(IxreDex.Resources.IxreDex.NoResults));
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                foreach (Control item in buffer)
                {
                    FileToItemsSource.Add(item);
                }
            }));
        }

        /// <summary>
        /// Disabled, so the item serves as a section heading rather than a selectable object.
        /// </summary>
        private ComboBoxItem CreateCaption(string content)
        {
            return new ComboBoxItem
            {
                Content = content,
                IsEnabled = false
            };
        }

        /// <summary>
        /// Splits the text into runs around each case-insensitive match, and the highlighted runs
        /// keep the target's original casing. For example, target "Alpha alpine" with search "alp"
        /// gives "", [Alp], "ha ", [alp], "ine". searchText must be non-empty; the search tick only
        /// calls this with non-whitespace text.
        /// </summary>
        private static List<Run> GetHighlightSearchText(string targetText, string searchText, Brush backgroundHighlightColor)
        {
            var result = new List<Run>();

            var currentTargetText = targetText;
            int indexFound = currentTargetText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            while (indexFound > -1)
            {
                result.Add(new Run(currentTargetText.Substring(0, indexFound)));
                result.Add(new Run(currentTargetText.Substring(indexFound, searchText.Length)) { Background = backgroundHighlightColor });

                currentTargetText = currentTargetText.Substring(indexFound + searchText.Length);
                indexFound = currentTargetText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            }

            // Adds the remaining text after the last match, or the whole text when nothing
            // matched.
            if (currentTargetText.Length > 0)
            {
                result.Add(new Run(currentTargetText));
            }

            return result;
        }

        /// <summary>
        /// Returns the visible text of an item: string content for recent and suggested items,
        /// TextBlock text for search results, and an empty string for anything else or for null.
        /// </summary>
        private static string GetSelectedItemText(ComboBoxItem selectedItem)
        {
            var result = string.Empty;
            if (selectedItem != null)
            {
                // If it is a string
                if (selectedItem.Content is string)
                {
                    result = selectedItem.Content as string;
                }
                else if (selectedItem.Content is TextBlock)
                {
                    // If it is a TextBlock
                    var tb = selectedItem.Content as TextBlock;
                    var tr = new TextRange(tb.ContentStart, tb.ContentEnd);
                    result = tr.Text;
                }
            }

            return result;
        }
    }
}
