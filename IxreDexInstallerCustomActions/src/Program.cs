/*
 * Runs as an installer custom action. On install it waits until no process named OUTLOOK is
 * running or the user cancels. It then sets a legacy add-in flag under HKLM to 1 and sets
 * LoadBehavior to 0 under two other add-in keys; uninstall writes 0 to the flag and 3 to
 * LoadBehavior. Each path sends an analytics event and waits for it before calling the base
 * Installer method. Registry keys that are absent are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using IxreDex.Analytics;
using IxreDex.Shared;

namespace IxreDex.Installer.CustomActions
{
    [RunInstaller(true)]
    public class Program : System.Configuration.Install.Installer
    {
        private AnalyticsService Analytics { get; }
        /// <summary>
        /// The literal &lt;version&gt; token is replaced with mfilesVersion before the key is
        /// opened, so this string is never opened as written.
        /// </summary>
        readonly string oldOutlookAddinKey = @"SOFTWARE\Motive\M-Files\<version>\Client\MFOfficeAddin";
        readonly string filingAsstAddin = @"SOFTWARE\Microsoft\Office\Outlook\Addins\ROAM.FilingAssistantAddin";
        readonly string commandAddin = @"SOFTWARE\Microsoft\Office\Outlook\Addins\ROAM.LSMsgStoreCommandAddin";
        /// <summary>
        /// Read once per instance; if it is null or empty, the legacy flag is left alone in both
        /// Install and Uninstall.
        /// </summary>
        readonly string mfilesVersion = Environment.GetEnvironmentVariable("MFilesVersion");

        public Program()
        {
            Analytics = AnalyticsService.GetInstance(null, null, true);
        }

        private void SendAnalyticsEvent(string eventName)
        {
            // Waits for the send, so the install or uninstall step does not continue until it
            // returns; every event uses the same category string.
            Analytics.SendEventAndWait(eventName, "OUTLOOK_ADDIN_INSTALLER", false);
        }

        public override void Install(IDictionary savedState)
        {
            bool outlookClosed = false;

            //check if outlook is running, prompt to close outlook
            while (outlookClosed == false)
            {
                // Re-checks after each Retry; the loop ends only once no process with this name is
                // found.
                if (Process.GetProcessesByName("OUTLOOK").Length > 0)
                {
                    if (MessageBox.Show(Resource.OutlookRunning, Resource.OutlookRunningTitle,
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk,
                                MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) ==
                                    DialogResult.Cancel)
                    {
                        // Throwing here stops Install before any registry write, the analytics
                        // event or base.Install.
                        throw new Exception(Resource.InstallationCancelled);
                    }
                }
                else
                { outlookClosed = true; }
            }

            // mark the legacy VSTO installation of the add-in in HKLM as disabled
            if (!String.IsNullOrEmpty(mfilesVersion))
            {
                // Opened writable; a missing key gives null, so ?. skips the write instead of
                // throwing. For example, MFilesVersion=X opens the path with X in place of
                // <version>.
                using (var parentKey = Registry.LocalMachine.OpenSubKey(oldOutlookAddinKey.Replace("<version>", mfilesVersion), true))
                    parentKey?.SetValue("OutlookAddinDisabled", 1, RegistryValueKind.DWord);
            }

            //disable registry addin keys for REPSTOR addins
            EditLoadBehaviorRegistryKey(RepstorLoadBehavior.Disabled, filingAsstAddin);
            EditLoadBehaviorRegistryKey(RepstorLoadBehavior.Disabled, commandAddin);
            SendAnalyticsEvent("INSTALL");
            // Called last, so base processing only follows the registry edits and the event.
            base.Install(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Restore registry keys for legacy VSTO installation
            if (!String.IsNullOrEmpty(mfilesVersion))
            {
                // Same key as in Install, but writes 0 back to the flag.
                using (var parentKey = Registry.LocalMachine.OpenSubKey(oldOutlookAddinKey.Replace("<version>", mfilesVersion), true))
                    parentKey?.SetValue("OutlookAddinDisabled", 0, RegistryValueKind.DWord);
            }

            //restore registry addin keys for REPSTOR addins
            EditLoadBehaviorRegistryKey(RepstorLoadBehavior.LoadOnStartUp, filingAsstAddin);
            // Writes a fixed 3 rather than whatever value the key held before Install, since the
            // prior value is not kept in savedState.
            EditLoadBehaviorRegistryKey(RepstorLoadBehavior.LoadOnStartUp, commandAddin);

            SendAnalyticsEvent("UNINSTALL");
            base.Uninstall(savedState);
        }

        #region Functionality to disable REPSTOR AddIns

        /// <summary>
        /// Cast to int and written as the DWORD LoadBehavior value: 0 disables the add-in, 3 loads
        /// it at startup.
        /// </summary>
        enum RepstorLoadBehavior
        {
            Disabled = 0,
            LoadOnStartUp = 3
        }

        ///<summary>Sets add-in in registry to Disabled or Load on Start up</summary>
        private void EditLoadBehaviorRegistryKey(RepstorLoadBehavior loadBehavior, string registryKeyPath)
        {
            using (var parentKey = Registry.LocalMachine.OpenSubKey(registryKeyPath, true))
            {
                // An absent key is not created, so this add-in's entry is left as it is.
                if (parentKey == null) return;

                parentKey.SetValue("LoadBehavior", (int)loadBehavior, RegistryValueKind.DWord);
            }
        }

        #endregion

        private void LogMessage(string message)
        {
            // Logs only when a LogFile parameter was passed to the installer context; otherwise
            // the message is dropped.
            if (Context.Parameters.ContainsKey("LogFile"))
            {
                Context.LogMessage(message);
            }
        }

        #region Functionality to determine if OUT plugin should be installed

        /// <summary>
        /// Checks connections one at a time in order and returns true at the first licensed
        /// ServerVaultGUID; an empty list gives false.
        /// </summary>
        private async Task<bool> HasVaultWithOutlookLicense(string defaultVaultId = null)
        {
            var vaultConnections = await HelperMethods.GetVaultConnectionsAsync(defaultVaultId);

            foreach (var vaultConnection in vaultConnections)
            {
                if (await HelperMethods.IsLicensed(vaultConnection.ServerVaultGUID))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
        static void Main() {}
    }
}
