using IxreDex;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace IxreDex.Helpers
{
    /// <summary>
    /// Dispatcher helper used to dispatch code to background or main thread.
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Dispatches action to a background thread.
        /// </summary>
        /// <param name="action">Action to execute.</param>
        public static async Task DispatchAsync(Action action)
        {
            // An exception from the action propagates to the awaiting caller.
            await Task.Run(() =>
            {
                LogHelper.Logger.Trace("Thread is {0} {1}", Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                action();
            });
        }

        /// <summary>
        /// Dispatches asynchronous work to a background thread and waits for all of it.
        /// </summary>
        /// <param name="action">Work to execute.</param>
        public static async Task DispatchAsync(Func<Task> action)
        {
            await Task.Run(async () =>
            {
                LogHelper.Logger.Trace("Thread is {0} {1}", Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                await action();
            });
        }

        /// <summary>
        /// Dispatches action to main thread, this should be used for Windows Forms related actions.
        /// </summary>
        /// <param name="action">Action to execute.</param>
        public static async Task DispatchMainThreadAsync(Action action)
        {
            // Work is queued on the add-in's scheduler so that Windows Forms and Office objects
            // are touched on the thread that created them.
            var scheduler = Globals.ThisAddIn.TaskScheduler;
            var factory = new TaskFactory(CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskContinuationOptions.None, scheduler);

            // The continuation runs on the same scheduler to log which thread ran the action, then
            // rethrows an exception from the action to the awaiting caller.
            await factory.StartNew(action).ContinueWith(task =>
            {
                LogHelper.Logger.Trace("Thread is {0} {1}", Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                task.GetAwaiter().GetResult();
            }, scheduler);
        }
    }
}
