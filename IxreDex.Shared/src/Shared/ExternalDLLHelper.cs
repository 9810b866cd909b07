/*
 * Imports the Win32 GetActiveWindow function, whose handle VaultConnectionService passes to
 * BindToVault when logging in.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace IxreDex.Shared
{
    [ExcludeFromCodeCoverage]
    public class ExternalDLLHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetActiveWindow();
    }
}
