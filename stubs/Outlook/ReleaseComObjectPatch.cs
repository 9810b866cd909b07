// Part of the Outlook stand-in (host side, not in the Outlook object model). The add-in releases the
// Outlook objects it gets with Marshal.ReleaseComObject, which throws ArgumentException on Mono for
// an object that is not a COM object, and the stand-in's objects cannot be COM objects here. So,
// once, when an Application is created, a Lib.Harmony prefix is put on Marshal.ReleaseComObject: it
// answers 0 (no references left) for the stand-in's own objects and leaves every other object to
// the runtime.
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace Microsoft.Office.Interop.Outlook
{
    internal static class ReleaseComObjectPatch
    {
        private static readonly object Gate = new object();
        private static bool installed;

        public static void Install()
        {
            lock (Gate)
            {
                if (installed)
                {
                    return;
                }

                var original = typeof(Marshal).GetMethod(nameof(Marshal.ReleaseComObject), new[] { typeof(object) });
                var prefix = typeof(ReleaseComObjectPatch).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
                new Harmony("Microsoft.Office.Interop.Outlook.StandIn.ReleaseComObject").Patch(original, prefix: new HarmonyMethod(prefix));
                installed = true;
            }
        }

        /// <summary>Runs before Marshal.ReleaseComObject(o): skips it for the stand-in's objects.</summary>
        private static bool Prefix(object __0, ref int __result)
        {
            if (__0 != null && __0.GetType().Assembly == typeof(ReleaseComObjectPatch).Assembly)
            {
                __result = 0;
                return false;
            }

            return true;
        }
    }
}
