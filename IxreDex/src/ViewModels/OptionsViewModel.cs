/*
 * Drives an options dialog. InitializeAsync fills the vault list, per-vault sync settings and user
 * flags from the add-in's stored settings; HandleVaultChange loads the email classes of the chosen
 * vault and restores or picks a default class; SaveSettings writes everything back. Most setters
 * also re-raise IsApplyButtonEnabled, which compares current values with the stored ones. The
 * loading overlay shows while either load runs and hides only once both have finished at least
 * once, shared through the vaultsLoaded and classesLoaded flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxreDex.Analytics;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Services;
using NLog;
using static IxreDex.Resources.IxreDex;

namespace IxreDex.ViewModels
{
    public class OptionsViewModel : ViewModelBase
    {
        private static readonly Logger logger = LogHelper.Logger;

        private Visibility vaultSettingsVisibility;

        private Visibility loadingVisibility;
        private string loadingMessage;
        private string vaultSettingsArrowText;
        private bool mainViewIsEnabled;

        private VaultModel defaultVaultModel;
        private ObjectClassModel defaultEmailClass;
        private bool notifyErrorSync;
        private bool automaticallyPromptFileEmail;
        private bool quickFileEmail;
        private bool discardDuplicates;
        private bool detectDuplicates;
        private bool notifySyncStat;
        private bool notifyDuplicates;

        /// <summary>
        /// Stays false until InitializeAsync succeeds, keeping Apply disabled while stored values
        /// are copied in.
        /// </summary>
        private bool initialized;

        private readonly FilingService filingService;
        private readonly Properties.Settings settings;
        private readonly AnalyticsService analyticsService;
        /// <summary>
        /// Together with classesLoaded, decides in Loading whether the overlay may hide; both start
        /// false.
        /// </summary>
        private bool vaultsLoaded;
        private bool classesLoaded;

        /// <summary>
        /// Created once in the constructor and filled in place, so bound views keep the same
        /// instances.
        /// </summary>
        public ObservableCollection<VaultModel> VaultModels { get; }
        public ObservableCollection<ObjectClassModel> EmailClassModels { get; }
        public ObservableCollection<VaultSettingsModel> VaultSettingsModels { get; }

        /// <summary>
        /// Plain property: no change notification and not part of the Apply comparison, but still
        /// saved.
        /// </summary>
        public AdvancedSuggestionSettings AdvancedSuggestionSettings { get; set; }

        public OptionsViewModel()
        {
            // Reads the add-in globals at construction, so Globals.ThisAddIn must already be set.
            filingService = Globals.ThisAddIn.FilingService;
            settings = Globals.ThisAddIn.Settings;
            analyticsService = AnalyticsService.GetInstance(null, null);
            VaultModels = new ObservableCollection<VaultModel>();
            EmailClassModels = new ObservableCollection<ObjectClassModel>();
            VaultSettingsModels = new ObservableCollection<VaultSettingsModel>();
        }

        public bool IsApplyButtonEnabled
        {
            get
            {
                // Needs initialization and both selections, then any difference from storage. The
                // vault id compares without case, so a stored id differing only in case with
                // nothing else changed leaves Apply disabled.
                return initialized
                       && DefaultVaultModel != null
                       && DefaultEmailClass != null
                       && (!defaultVaultModel.Id.Equals(settings.DefaultVaultId, StringComparison.OrdinalIgnoreCase)
                           || settings.DefaultEmailClassId != defaultEmailClass.Id
                           || settings.NotifyErrorSync != NotifyErrorSync
                           || settings.NotifyDuplicates != NotifyDuplicates
                           || settings.NotifySyncStat != NotifySyncStat
                           || settings.DetectDuplicates != DetectDuplicates
                           || settings.DiscardDuplicates != DiscardDuplicates
                           || settings.QuickFileEmailsViaRightClick != QuickFileEmailsVsRightClick
                           || settings.AutomaticallyPromptFileEmail != AutomaticallyPromptFileEmail
                           || !VaultSettingsHelper.CompareSettings(VaultSettingsModels, settings.VaultSettingsJson));
            }
        }

        public string VaultSettingsArrowText
        {
            get => vaultSettingsArrowText;
            set
            {
                if (vaultSettingsArrowText != value)
                {
                    vaultSettingsArrowText = value;
                    OnPropertyChanged("VaultSettingsArrowText");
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
                    OnPropertyChanged("MainViewIsEnabled");
                }
            }
        }

        public Visibility LoadingVisibility
        {
            get => loadingVisibility;
            set
            {
                if (loadingVisibility != value)
                {
                    loadingVisibility = value;
                    OnPropertyChanged("LoadingVisibility");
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
                    OnPropertyChanged("LoadingMessage");
                }
            }
        }

        public VaultModel DefaultVaultModel
        {
            get => defaultVaultModel;
            set
            {
                // Compares references, so an equal but distinct instance still counts as a change
                // and raises notifications.
                if (!ReferenceEquals(defaultVaultModel, value))
                {
                    defaultVaultModel = value;
                    OnPropertyChanged("DefaultVaultModel");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public ObjectClassModel DefaultEmailClass
        {
            get => defaultEmailClass;
            set
            {
                if (!ReferenceEquals(defaultEmailClass, value))
                {
                    defaultEmailClass = value;
                    OnPropertyChanged("DefaultEmailClass");
                    // ValidationBorderThickness depends on this value, so it is re-raised too.
                    OnPropertyChanged("ValidationBorderThickness");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        /// <summary>
        /// 1 draws a border while no class is chosen, 0 once one is.
        /// </summary>
        public int ValidationBorderThickness => DefaultEmailClass == null ? 1 : 0;

        public Visibility VaultSettingsVisibility
        {
            get => vaultSettingsVisibility;
            set
            {
                if (vaultSettingsVisibility != value)
                {
                    vaultSettingsVisibility = value;
                    OnPropertyChanged("VaultSettingsVisibility");
                }
            }
        }

        public bool NotifyErrorSync
        {
            get => notifyErrorSync;
            set
            {
                if (notifyErrorSync != value)
                {
                    notifyErrorSync = value;
                    OnPropertyChanged("NotifyErrorSync");
                    // Each flag setter follows the same pattern: notify only on a real change,
                    // then re-evaluate Apply.
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public bool NotifyDuplicates
        {
            get => notifyDuplicates;
            set
            {
                if (notifyDuplicates != value)
                {
                    notifyDuplicates = value;
                    OnPropertyChanged("NotifyDuplicates");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public bool NotifySyncStat
        {
            get => notifySyncStat;
            set
            {
                if (notifySyncStat != value)
                {
                    notifySyncStat = value;
                    OnPropertyChanged("NotifySyncStat");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public bool DetectDuplicates
        {
            get => detectDuplicates;
            set
            {
                if (detectDuplicates != value)
                {
                    detectDuplicates = value;
                    OnPropertyChanged("DetectDuplicates");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public bool DiscardDuplicates
        {
            get => discardDuplicates;
            set
            {
                if (discardDuplicates != value)
                {
                    discardDuplicates = value;
                    OnPropertyChanged("DiscardDuplicates");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        /// <summary>
        /// Backed by quickFileEmail and stored as QuickFileEmailsViaRightClick.
        /// </summary>
        public bool QuickFileEmailsVsRightClick
        {
            get => quickFileEmail;
            set
            {
                if (quickFileEmail != value)
                {
                    quickFileEmail = value;
                    OnPropertyChanged("QuickFileEmailsVsRightClick");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public bool AutomaticallyPromptFileEmail
        {
            get => automaticallyPromptFileEmail;
            set
            {
                if (automaticallyPromptFileEmail != value)
                {
                    automaticallyPromptFileEmail = value;
                    OnPropertyChanged("AutomaticallyPromptFileEmail");
                    OnPropertyChanged("IsApplyButtonEnabled");
                }
            }
        }

        public async Task HandleVaultChange()
        {
            try
            {
                // Cleared before showing the overlay, so an InitializeAsync finishing meanwhile
                // cannot hide it.
                classesLoaded = false;
                Loading(true);

                // Old classes and selection go first, so nothing from the previous vault survives
                // and Apply turns off.
                EmailClassModels.Clear();
                DefaultEmailClass = null;

                if (DefaultVaultModel != null)
                {
                    LoadingMessage = LoadingProperties;
                    // The result is not used here; it is awaited before the classes load.
                    await filingService.GetAllPropertyDefs(DefaultVaultModel.Id);

                    LoadingMessage = LoadingEmailClasses;
                    foreach (ObjectClassModelExtended emailClass in await filingService.GetEmailClassesAsync(DefaultVaultModel.Id))
                    {
                        EmailClassModels.Add(emailClass);
                    }

                    LoadingMessage = LoadingVaultSettings;
                    string defaultVaultId = settings.DefaultVaultId;

                    // Restores the stored class only when the chosen vault is the stored default
                    // vault. A stored id of -9999 means no class is kept, and a stored id missing
                    // from the list gives null.
                    if (!string.IsNullOrWhiteSpace(defaultVaultId)
                        && defaultVaultId.Equals(DefaultVaultModel.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        int defaultEmailClassId = settings.DefaultEmailClassId;
                        if (defaultEmailClassId != -9999)
                        {
                            DefaultEmailClass = EmailClassModels.FirstOrDefault(a => a.Id == defaultEmailClassId);
                        }
                    }
                    else if (EmailClassModels.Count() == 1)
                    {
                        DefaultEmailClass = EmailClassModels.FirstOrDefault();
                    }
                }
            }
            finally
            {
                // Runs even when loading throws, so the overlay is re-evaluated; the exception
                // still reaches the caller.
                classesLoaded = true;
                Loading(false);
            }
        }

        /// <summary>
        /// Saves what the dialog loaded; the vault and class only when chosen. A failure to save
        /// gives false and its message.
        /// </summary>
        public bool SaveSettings(out string errorMessage)
        {
            try
            {
                // A null vault or class leaves the stored value as it was.
                if (DefaultVaultModel != null)
                {
                    settings.DefaultVaultId = DefaultVaultModel.Id;
                }

                if (DefaultEmailClass != null)
                {
                    settings.DefaultEmailClassId = DefaultEmailClass.Id;
                }

                settings.NotifyErrorSync = NotifyErrorSync;
                settings.NotifyDuplicates = NotifyDuplicates;
                settings.NotifySyncStat = NotifySyncStat;
                settings.DetectDuplicates = DetectDuplicates;
                settings.DiscardDuplicates = DiscardDuplicates;
                settings.QuickFileEmailsViaRightClick = QuickFileEmailsVsRightClick;
                settings.AutomaticallyPromptFileEmail = AutomaticallyPromptFileEmail;
                settings.VaultSettingsJson = VaultSettingsHelper.Serialize(VaultSettingsModels);
                settings.AdvancedSuggestionSettings = Newtonsoft.Json.JsonConvert.SerializeObject(AdvancedSuggestionSettings);
                // Saves after all fields are set, so a failure leaves every value unsaved and the
                // catch reports it.
                settings.Save();
                // Stored values now match the current ones, so Apply turns off.
                OnPropertyChanged("IsApplyButtonEnabled");
                errorMessage = null;
                return true;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Saving the options failed.");
                errorMessage = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Edits inside VaultSettingsModels items raise nothing here, so callers use this to
        /// re-check Apply.
        /// </summary>
        public void HandleVaultSettingsChange()
        {
            OnPropertyChanged("IsApplyButtonEnabled");
        }

        public void ToggleVaultSettingsDisplay()
        {
            // The field starts as Visible, the enum default, so the first call collapses the panel
            // and sets ">".
            if (VaultSettingsVisibility == Visibility.Visible)
            {
                VaultSettingsVisibility = Visibility.Collapsed;
                VaultSettingsArrowText = ">";
            }
            else
            {
                VaultSettingsVisibility = Visibility.Visible;
                VaultSettingsArrowText = "˅";
            }
        }

        public async Task InitializeAsync()
        {
            try
            {
                vaultsLoaded = false;
                Loading(true);

                LoadingMessage = LoadingGettingVaults;
                // Vaults are appended to the existing collection.
                foreach (VaultModel vault in await filingService.GetVaults())
                {
                    VaultModels.Add(vault);
                }

                string defaultVaultId = settings.DefaultVaultId;
                VaultModel selectedVault = null;

                // The stored vault is matched without case; if missing or not stored the first
                // vault is used, and null when there are none.
                if (!string.IsNullOrWhiteSpace(defaultVaultId))
                {
                    selectedVault = VaultModels.FirstOrDefault(a => a.Id.Equals(defaultVaultId, StringComparison.OrdinalIgnoreCase));
                }

                if (selectedVault == null)
                {
                    selectedVault = VaultModels.FirstOrDefault();
                }

                // Assigned through the property, so its change notifications are raised.
                DefaultVaultModel = selectedVault;

                // May return null, which the lookup below allows for.
                SerializableVaultSettings[] savedVaultSettings = VaultSettingsHelper.Deserialize(settings.VaultSettingsJson);
                // Entries sharing a vault id, ignoring case, are grouped and the last one wins,
                // e.g. two saved entries for one vault keep the later.
                var savedSettingsByVaultId = savedVaultSettings?.GroupBy(p => p.VaultId, StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.Last(), StringComparer.OrdinalIgnoreCase);

                foreach (VaultModel vault in VaultModels)
                {
                    // Every vault gets a model; one without a saved entry keeps the model's own
                    // defaults.
                    var vaultSettings = new VaultSettingsModel
                    {
                        VaultId = vault.Id,
                        VaultName = vault.Name
                    };

                    if (savedSettingsByVaultId != null && savedSettingsByVaultId.TryGetValue(vault.Id, out var value))
                    {
                        vaultSettings.SyncDeletes = value.SyncDeletes;
                        vaultSettings.SyncExisting = value.SyncExisting;
                        vaultSettings.SyncNew = value.SyncNew;
                        vaultSettings.TimeZoneOffset = value.TimeZoneOffset;
                    }

                    VaultSettingsModels.Add(vaultSettings);
                }

                // Set through the properties while initialized is still false, so Apply stays
                // disabled.
                NotifyErrorSync = settings.NotifyErrorSync;
                NotifyDuplicates = settings.NotifyDuplicates;
                NotifySyncStat = settings.NotifySyncStat;
                DetectDuplicates = settings.DetectDuplicates;
                DiscardDuplicates = settings.DiscardDuplicates;
                QuickFileEmailsVsRightClick = settings.QuickFileEmailsViaRightClick;
                AutomaticallyPromptFileEmail = settings.AutomaticallyPromptFileEmail;

                AdvancedSuggestionSettings = AdvancedSuggestionSettings.Deserialize(settings.AdvancedSuggestionSettings);

                // Reached only if everything above succeeds; otherwise Apply stays disabled for
                // good.
                initialized = true;
            }
            finally
            {
                // Marks vaults done even on failure, so the overlay can still hide once classes
                // load.
                vaultsLoaded = true;
                Loading(false);
            }
        }

        /// <summary>
        /// Showing always works; hiding needs both loads done. E.g. if InitializeAsync ends while
        /// classesLoaded is false, the overlay stays until HandleVaultChange ends.
        /// </summary>
        private void Loading(bool isEnabled)
        {
            if (isEnabled)
            {
                LoadingVisibility = Visibility.Visible;
                MainViewIsEnabled = false;
            }
            else
            {
                if (vaultsLoaded && classesLoaded)
                {
                    LoadingVisibility = Visibility.Hidden;
                    MainViewIsEnabled = true;
                }
            }
        }
    }
}
