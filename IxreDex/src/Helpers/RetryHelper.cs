/*
 * Wraps Polly policies that retry an action up to five times after the first attempt, logging each
 * failure that leads to a retry. Each wrapper captures the final outcome instead of throwing it.
 * AddinDisablingException and OperationCanceledException are not retried, and like other failures
 * they end up in the captured result. The delayed variants wait 1, 2, 4, 8 and then 16 seconds
 * between attempts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using IxreDex.Exceptions;
using NLog;
using Polly;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class RetryHelper
    {
        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// Only exceptions for which this returns true are retried; the two excluded types stop the
        /// run on their first occurrence.
        /// </summary>
        private static Func<Exception, bool> ExceptionPredicate =>
            exception => !(exception is AddinDisablingException || exception is OperationCanceledException);

        /// <summary>
        /// Counts retries, not attempts: Polly calls the action up to six times, and the logging
        /// callback fires with retry counts 1 to 5. A sixth failure is therefore not logged here.
        /// </summary>
        private const int MaxAttempts = 5;

        /// <summary>
        /// The captured result is not returned, so after the last attempt the method returns
        /// normally whatever the outcome.
        /// </summary>
        public static void Retry(string failureMessage, Action action)
        {
            Policy.Handle(ExceptionPredicate)
                .Retry(MaxAttempts, (exception, retryCount, context) =>
                {
                    LogFailedAttempt(failureMessage, exception, retryCount);
                })
                #pragma warning disable CA1031
                .ExecuteAndCapture(action);
                #pragma warning restore CA1031 
        }

        /// <summary>
        /// The synchronous wait sleeps the calling thread between attempts. Retry n waits 2^(n-1)
        /// seconds, e.g. the third retry waits 4 s, for at most 31 s in total.
        /// </summary>
        public static PolicyResult<T> RetryWithDelay<T>(string failureMessage, Func<T> action) =>
            Policy.Handle(ExceptionPredicate)
                .WaitAndRetry(MaxAttempts, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)),
                    (exception, timeSpan, retryCount, context) => LogFailedAttempt(failureMessage, exception, retryCount))
                #pragma warning disable CA1031
                .ExecuteAndCapture(action);
                #pragma warning restore CA1031 

        /// <summary>
        /// Asynchronous counterpart of Retry; its captured result is likewise not returned.
        /// </summary>
        public static async Task RetryAsync(string failureMessage, Func<Task> action)
        {
            await Policy.Handle(ExceptionPredicate)
                .RetryAsync(MaxAttempts, (exception, retryCount, context) =>
                {
                    LogFailedAttempt(failureMessage, exception, retryCount);
                })
                #pragma warning disable CA1031
                .ExecuteAndCaptureAsync(action);
                #pragma warning restore CA1031 
        }

        public static async Task<PolicyResult<T>> RetryAsync<T>(string failureMessage, Func<Task<T>> action) =>
            await Policy.Handle(ExceptionPredicate)
                .RetryAsync(MaxAttempts, (exception, retryCount, context) =>
                {
                    LogFailedAttempt(failureMessage, exception, retryCount);
                })
                #pragma warning disable CA1031
                .ExecuteAndCaptureAsync(action);
                #pragma warning restore CA1031 

        /// <summary>
        /// Same delays as RetryWithDelay, but the waits are awaited, so no thread is blocked.
        /// </summary>
        public static async Task<PolicyResult<T>> RetryWithDelayAsync<T>(string failureMessage, Func<Task<T>> action) =>
            await Policy.Handle(ExceptionPredicate)
                .WaitAndRetryAsync(MaxAttempts, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)),
                    (exception, timeSpan, retryCount, context) => LogFailedAttempt(failureMessage, exception, retryCount))
                #pragma warning disable CA1031
                .ExecuteAndCaptureAsync(action);
                #pragma warning restore CA1031 
        /// <summary>
        /// The retry count is the retry number, so the first logged failure is the original
        /// attempt, reported as "attempt 1".
        /// </summary>
        private static void LogFailedAttempt(string failureMessage, Exception exception, int retryCount)
        {
            logger.Error(exception, "{failureMessage} (attempt {retryCount})", failureMessage, retryCount);
        }
    }
}
