using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IxreDex.Helpers
{
    /// <summary>
    /// Implements the Outlook Com Message Filter Interface to solve the issue with retry incoming calls.
    /// https://docs.microsoft.com/en-us/previous-versions/office/troubleshoot/office-developer/keep-outlook-automated-busy-modal-dialog-boxes
    /// Register and revoke the message filter at the right time in code.
    /// </summary>
    public class ComMessageFilter : IOleMessageFilter
    {
        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        public static void Register()
        {
            IOleMessageFilter newFilter = new ComMessageFilter();
            IOleMessageFilter oldFilter;
            // The previous filter is discarded rather than restored, so Revoke clears filtering
            // entirely instead of reinstating an earlier filter.
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        public static void Revoke()
        {
            IOleMessageFilter oldFilter;
            // Passing null unregisters the filter for this thread. Call it on the same thread that
            // called Register.
            CoRegisterMessageFilter(null, out oldFilter);
        }

        //
        // IOleMessageFilter implementations
        //
        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            //Return the flag SERVERCALL_ISHANDLED.
            return 0;
        }

        /// <summary>
        /// A reject type of 2 means the callee is busy. Returning 99 asks COM to retry after 99 ms.
        /// Any other reject type returns -1, which cancels the call.
        /// </summary>
        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            //Return the flag SERVERCALL_RETRYLATER.
            //This tells OLE to retry after a certain interval if
            //the remote call is rejected.
            if (dwRejectType == 2)
                return 99;
            // Retry the thread call immediately if return >=0 & 
            // <100.
            return -1;
        }

        /// <summary>
        /// Returning 2 keeps the default processing for messages that arrive while an outgoing call
        /// is waiting.
        /// </summary>
        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            //Return the flag PENDINGMSG_WAITDEFPROCESS.
            //This tells the OLE thread of execution to continue processing
            //the message as planned.
            return 2;
        }
    }
}
