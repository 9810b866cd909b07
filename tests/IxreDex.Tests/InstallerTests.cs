/*
 * Checks the installer's Install and Uninstall custom actions against the real local-machine
 * registry. The constructor seeds the keys before each test: an empty legacy key under a unique
 * version, set through the MFilesVersion environment variable; the filing assistant add-in key
 * with LoadBehavior 3; and no command add-in key. Dispose removes these keys and clears the
 * variable. The named xUnit collection makes xUnit run these tests one after another rather than
 * alongside other collections, since they all share the same registry keys.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using IxreDex.Installer.CustomActions;
using Microsoft.Win32;
using User = OutlookHost.User;
using Xunit;

namespace IxreDex.Tests
{
    /// <summary>
    /// The installer's custom actions, called on Program as installutil calls them.
    /// </summary>
    [Collection(nameof(InstallerTests))]
    public class InstallerTests : IDisposable
    {
        private const string FilingAssistantKey = @"SOFTWARE\Microsoft\Office\Outlook\Addins\ROAM.FilingAssistantAddin";
        private const string CommandAddinKey = @"SOFTWARE\Microsoft\Office\Outlook\Addins\ROAM.LSMsgStoreCommandAddin";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 32-hex-digit
        /// version and never sees a legacy key left by another run.
        /// </summary>
        private readonly string version = "test-" + Guid.NewGuid().ToString("N");
        private readonly string legacyKey;

        public InstallerTests()
        {
            legacyKey = $@"SOFTWARE\Motive\M-Files\{version}\Client\MFOfficeAddin";
            // The test without this variable shows that Install finds the legacy key through it.
            Environment.SetEnvironmentVariable("MFilesVersion", version);
            // Only the key's existence matters, so the returned handle is closed at once.
            Registry.LocalMachine.CreateSubKey(legacyKey).Dispose();
            using (var key = Registry.LocalMachine.CreateSubKey(FilingAssistantKey))
            {
                // 3 is the value that Uninstall must put back after Install sets it to 0.
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
            // Passing false means no exception if the key is already missing, and the tests need
            // it missing.
            Registry.LocalMachine.DeleteSubKeyTree(CommandAddinKey, false);
        }

        public void Dispose()
        {
            // Deleting the whole version tree also removes the OutlookAddinDisabled value that
            // Install writes.
            Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\Motive\M-Files\{version}", false);
            Registry.LocalMachine.DeleteSubKeyTree(FilingAssistantKey, false);
            Environment.SetEnvironmentVariable("MFilesVersion", null);
        }

        [Fact]
        public void InstallDisablesTheLegacyAddInsAndSkipsMissingKeys()
        {
            new Program().Install(new Hashtable());

            Assert.Equal(1, Value(legacyKey, "OutlookAddinDisabled"));
            Assert.Equal(0, Value(FilingAssistantKey, "LoadBehavior"));
            // Install must not create an add-in key that did not exist before.
            Assert.Null(Registry.LocalMachine.OpenSubKey(CommandAddinKey));
        }

        [Fact]
        public void UninstallEnablesTheLegacyAddInsAgain()
        {
            new Program().Install(new Hashtable());

            // Uninstall runs on a new instance with a new state table, so it can only restore the
            // values from the registry itself.
            new Program().Uninstall(new Hashtable());

            Assert.Equal(0, Value(legacyKey, "OutlookAddinDisabled"));
            Assert.Equal(3, Value(FilingAssistantKey, "LoadBehavior"));
        }

        [Fact]
        public void InstallWithoutMFilesVersionLeavesTheLegacyKeyAlone()
        {
            // This clears the variable that the constructor set, so Install has no version to
            // build the legacy key path from.
            Environment.SetEnvironmentVariable("MFilesVersion", null);

            new Program().Install(new Hashtable());

            Assert.Null(Value(legacyKey, "OutlookAddinDisabled"));
            Assert.Equal(0, Value(FilingAssistantKey, "LoadBehavior"));
        }

        [Fact]
        public void CancelWhileOutlookRunsAbortsTheInstall()
        {
            var outlook = Path.Combine(Path.GetTempPath(), "OUTLOOK");
            // Copying /bin/sleep under the name OUTLOOK gives a running process with that name,
            // which needs a Unix-like host; the argument 60 keeps it alive for the whole test.
            File.Copy("/bin/sleep", outlook, true);
            using (var process = Process.Start(outlook, "60"))
            using (User.Answers(2))
            {
                try
                {
                    // Assert.Throws matches the exact type Exception only, not a subclass.
                    var exception = Assert.Throws<Exception>(() => new Program().Install(new Hashtable()));

                    Assert.Equal("The installation was cancelled because Outlook is running.", exception.Message);
                    // Both keys are unchanged, so the cancel happens before Install writes
                    // anything.
                    Assert.Null(Value(legacyKey, "OutlookAddinDisabled"));
                    Assert.Equal(3, Value(FilingAssistantKey, "LoadBehavior"));
                }
                finally
                {
                    // The process is killed in finally, so a failed assertion does not leave it
                    // running.
                    process.Kill();
                }
            }
        }

        private static object Value(string key, string name)
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // The value is null both when the key is missing and when the name is missing.
                return registryKey?.GetValue(name);
            }
        }
    }
}
