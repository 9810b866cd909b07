/*
 * Runs an action on a separate task under a time limit and hands it a token that cancels when the
 * limit expires. It reports true only when the task finished in time; timeouts and failures are
 * logged and reported as false rather than thrown.
 */
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class ExecuteHelper
    {
        private static readonly Logger logger = LogHelper.Logger;

        /// <summary>
        /// The action keeps running after a timeout unless it observes the token itself, because
        /// the result is decided only by waiting.
        /// </summary>
        public static bool ExecuteWithTimeLimit(TimeSpan timeSpan, Action<CancellationToken> action)
        {
            using (var tokenSource = new CancellationTokenSource(timeSpan))
            {
                CancellationToken token = tokenSource.Token;
                try
                {
                    var task = Task.Factory.StartNew(() =>
                    {
                        action(token);
                    }, token);
                    // Wait returns false on timeout without throwing, so an unfinished task leads
                    // to IsCompleted false. A faulted or canceled task instead throws an
                    // AggregateException here.
                    task.Wait(timeSpan);
                    return task.IsCompleted;
                }
                catch (AggregateException ae)
                {
                    // GetBaseException unwraps nested aggregates to the innermost exception, so a
                    // cancellation thrown inside the action is recognised.
                    var ex = ae.GetBaseException();
                    if (ex is OperationCanceledException)
                    {
                        logger.Error(ex, "Operation canceled after the allotted time.");
                    }
                    else
                    {
                        logger.Error(ex, "Operation aborted due to unexpected error.");
                    }
                }
                catch (OperationCanceledException ex)
                {
                    logger.Error(ex, "Operation canceled after the allotted time.");
                }
                return false;
            }
        }
    }
}
