/*
 * Opens a url or path by passing it as the argument to explorer.exe, which opens it the way the
 * shell would.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class WindowsFunctions
    {
        public static void OpenUrl(string path)
        {
            Process.Start(new ProcessStartInfo {FileName = "explorer.exe", Arguments = path, UseShellExecute = true});
        }
    }
}
