/*
 * Declares the COM IOleMessageFilter interface so managed code can implement it and decide how
 * incoming, rejected and pending calls are handled.
 */
using System;
using System.Runtime.InteropServices;

namespace IxreDex.Helpers
{
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig returns the raw int result directly instead of mapping it to an HRESULT
        /// exception.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }
}
