using System;
using System.Diagnostics;
using IxreDex.Analytics;

namespace IxreDex.Helpers
{
    /// <summary>
    ///     Helper class. Allows to log execution time.
    ///     Should be used within using keyword.
    /// </summary>
    public class ExecutionTimeStatistic : IDisposable
    {
        private readonly string methodName;
        private readonly Stopwatch timer;
        private readonly string vaultId;
        /// <summary>
        /// Defaults to 5000 ms unless the threshold constructor sets another value.
        /// </summary>
        private readonly long thresholdMilliseconds = 5000;

        /// <summary>
        ///     Initializes an instance of the ExecutionTimeStatistic class.
        /// </summary>
        /// <param name="methodName">Calling method name.</param>
        /// <param name="vaultId">M-Files vault guid</param>
        public ExecutionTimeStatistic(string methodName, string vaultId = null)
        {
            this.methodName = methodName;

            // Timing starts on construction, so the measured span covers everything inside the
            // using block.
            timer = Stopwatch.StartNew();
            this.vaultId = vaultId;
        }

        /// <summary>
        ///     Initializes an instance of the ExecutionTimeStatistic class.
        /// </summary>
        /// <param name="methodName">Calling method name.</param>
        /// <param name="thresholdMilliseconds">A threshold time that can be ignored.</param>
        /// <param name="vaultId">M-Files vault guid</param>
        public ExecutionTimeStatistic(string methodName, long thresholdMilliseconds, string vaultId = null) : this(
            methodName, vaultId)
        {
            this.thresholdMilliseconds = thresholdMilliseconds;
        }

        /// <summary>
        ///     Stops the timer; past the threshold, logs the execution time and sends it to analytics.
        /// </summary>
        public void Dispose()
        {
            timer.Stop();
            if (timer.ElapsedMilliseconds <= thresholdMilliseconds)
            {
                return;
            }

            LogHelper.Logger.Warn("{methodName} took {elapsed} ms, over the {threshold} ms threshold.", methodName, timer.ElapsedMilliseconds, thresholdMilliseconds);
            AnalyticsService.GetInstance(null, null).CreateEvent(AnalyticsEvents.ExecutionTime, vaultId)?
                .WithProperty(AnalyticsProperties.MethodName, methodName)
                .WithMetric(AnalyticsMetrics.ElapsedMilliseconds, timer.ElapsedMilliseconds)
                .WithMetric(AnalyticsMetrics.ThresholdMilliseconds, thresholdMilliseconds)
                .SendAsync(null, null);
        }
    }
}
