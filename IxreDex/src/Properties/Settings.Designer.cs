namespace IxreDex.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultVaultId {
            get {
                return ((string)(this["DefaultVaultId"]));
            }
            set {
                this["DefaultVaultId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-9999")]
        public int DefaultEmailClassId {
            get {
                return ((int)(this["DefaultEmailClassId"]));
            }
            set {
                this["DefaultEmailClassId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AttachmentsOnlyCheckbox {
            get {
                return ((bool)(this["AttachmentsOnlyCheckbox"]));
            }
            set {
                this["AttachmentsOnlyCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FileAttachmentCheckbox {
            get {
                return ((bool)(this["FileAttachmentCheckbox"]));
            }
            set {
                this["FileAttachmentCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FilePreviousMessagesCheckbox {
            get {
                return ((bool)(this["FilePreviousMessagesCheckbox"]));
            }
            set {
                this["FilePreviousMessagesCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FileRepliesCheckbox {
            get {
                return ((bool)(this["FileRepliesCheckbox"]));
            }
            set {
                this["FileRepliesCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowMetadataCardCheckbox {
            get {
                return ((bool)(this["ShowMetadataCardCheckbox"]));
            }
            set {
                this["ShowMetadataCardCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowEmailMetadataCardCheckbox {
            get {
                return ((bool)(this["ShowEmailMetadataCardCheckbox"]));
            }
            set {
                this["ShowEmailMetadataCardCheckbox"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool NotifyErrorSync {
            get {
                return ((bool)(this["NotifyErrorSync"]));
            }
            set {
                this["NotifyErrorSync"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool NotifySyncStat {
            get {
                return ((bool)(this["NotifySyncStat"]));
            }
            set {
                this["NotifySyncStat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool NotifyDuplicates {
            get {
                return ((bool)(this["NotifyDuplicates"]));
            }
            set {
                this["NotifyDuplicates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DetectDuplicates {
            get {
                return ((bool)(this["DetectDuplicates"]));
            }
            set {
                this["DetectDuplicates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DiscardDuplicates {
            get {
                return ((bool)(this["DiscardDuplicates"]));
            }
            set {
                this["DiscardDuplicates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool QuickFileEmailsViaRightClick {
            get {
                return ((bool)(this["QuickFileEmailsViaRightClick"]));
            }
            set {
                this["QuickFileEmailsViaRightClick"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutomaticallyPromptFileEmail {
            get {
                return ((bool)(this["AutomaticallyPromptFileEmail"]));
            }
            set {
                this["AutomaticallyPromptFileEmail"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string VaultSettingsJson {
            get {
                return ((string)(this["VaultSettingsJson"]));
            }
            set {
                this["VaultSettingsJson"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("{}")]
        public string AdvancedSuggestionSettings {
            get {
                return ((string)(this["AdvancedSuggestionSettings"]));
            }
            set {
                this["AdvancedSuggestionSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DisableAddin {
            get {
                return ((bool)(this["DisableAddin"]));
            }
            set {
                this["DisableAddin"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000-01-01 00:00:00")]
        public global::System.DateTime PreviousDeltaSearch {
            get {
                return ((global::System.DateTime)(this["PreviousDeltaSearch"]));
            }
            set {
                this["PreviousDeltaSearch"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentFilingObjectListJson {
            get {
                return ((string)(this["RecentFilingObjectListJson"]));
            }
            set {
                this["RecentFilingObjectListJson"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FilingQueueJson {
            get {
                return ((string)(this["FilingQueueJson"]));
            }
            set {
                this["FilingQueueJson"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3000")]
        public int ContextMenuSuggestionMaxTimeExecMs {
            get {
                return ((int)(this["ContextMenuSuggestionMaxTimeExecMs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int FileEmailBuildInitialFileToResultMaxTimeExecMs {
            get {
                return ((int)(this["FileEmailBuildInitialFileToResultMaxTimeExecMs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("22.1.11017.5")]
        public string RequiredMFClientVersion {
            get {
                return ((string)(this["RequiredMFClientVersion"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("22.1.11017.5")]
        public string RequiredMFServerVersion {
            get {
                return ((string)(this["RequiredMFServerVersion"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public double LogLevel {
            get {
                return ((double)(this["LogLevel"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int DeltaSearchToleranceSeconds {
            get {
                return ((int)(this["DeltaSearchToleranceSeconds"]));
            }
        }
    }
}
