// Part of the Outlook stand-in (host side, not in the Outlook object model). The add-in saves its
// user settings from the thread pool, so two saves can overlap. .NET Framework writes user.config
// through a temporary file and retries while the file is in use; Mono opens user.config itself and
// throws a sharing violation (IOException) at the second save, which ends the process when it comes
// from an async void method. So, once, when an Application is created, a Lib.Harmony prefix and
// finalizer put ApplicationSettingsBase.Save under one lock: overlapping saves wait for each other.
using System.Configuration;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace Microsoft.Office.Interop.Outlook
{
    internal static class SettingsSavePatch
    {
        private static readonly object Gate = new object();
        private static readonly object Saving = new object();
        private static bool installed;

        public static void Install()
        {
            lock (Gate)
            {
                if (installed)
                {
                    return;
                }

                var original = typeof(ApplicationSettingsBase).GetMethod(nameof(ApplicationSettingsBase.Save));
                var prefix = typeof(SettingsSavePatch).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
                var finalizer = typeof(SettingsSavePatch).GetMethod(nameof(Finalizer), BindingFlags.NonPublic | BindingFlags.Static);
                new Harmony("Microsoft.Office.Interop.Outlook.StandIn.SettingsSave").Patch(original, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                installed = true;
            }
        }

        /// <summary>Runs before ApplicationSettingsBase.Save: waits for a save under way.</summary>
        private static void Prefix()
        {
            Monitor.Enter(Saving);
        }

        /// <summary>Runs after ApplicationSettingsBase.Save, also when it threw (which it still throws).</summary>
        private static void Finalizer()
        {
            Monitor.Exit(Saving);
        }
    }
}
