/*
 * Wraps an AnalyticsEvent in a fluent builder that holds an analytics client, an event name and a
 * category. It collects metrics and properties, then sends the serialized event on a background
 * task. Values given as a delegate or a Lazy are evaluated at once, when the With method is
 * called. An exception from them goes to the optional exception callback, tagged with the method
 * name, and that entry is left out. Every With method returns the same instance, so calls chain up
 * to SendAsync.
 */
using MFiles.Analytics;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public class AnalyticsEventBuilder
    {
        /// <summary>
        /// Matches a structured-logging call: an exception, a message template and the values for
        /// its placeholders.
        /// </summary>
        public delegate void LogError(Exception ex, string message, params object[] args);
        private IAnalytics analytics;
        private readonly string eventName;
        private readonly string category;
        private readonly Action<string, Exception> exceptionCallback;

        private readonly AnalyticsEvent analyticsEvent;

        private AnalyticsEventBuilder(IAnalytics analytics, string eventName, string category, Action<string, Exception> exceptionCallback = null)
        {
            this.analytics = analytics;
            this.eventName = eventName;
            this.category = category;
            this.exceptionCallback = exceptionCallback;

            // The event is built without a name or category. Those stay in this builder and are
            // passed separately when sending.
            this.analyticsEvent = new AnalyticsEvent();
        }

        public static AnalyticsEventBuilder CreateBuilder(IAnalytics analytics, string eventName, string category, Action<string, Exception> exceptionCallback = null) => new AnalyticsEventBuilder(analytics, eventName, category, exceptionCallback);

        /// <summary>
        /// Unlike the delegate and Lazy overloads, this one lets a duplicate-name exception reach
        /// the caller.
        /// </summary>
        public AnalyticsEventBuilder WithMetric(string metricName, double metricValue)
        {
            this.analyticsEvent.AddMetric(metricName, metricValue);
            return this;
        }

        public AnalyticsEventBuilder WithMetric(string metricName, Func<double> metricValueFunc)
        {
            try
            {
                this.analyticsEvent.AddMetric(metricName, metricValueFunc());
            }
            catch (Exception e)
            {
                this.exceptionCallback?.Invoke("WithMetric", e);
            }
            return this;
        }

        /// <summary>
        /// Reading Value runs the Lazy's factory here if it has not run yet, so the deferral ends
        /// at this call.
        /// </summary>
        public AnalyticsEventBuilder WithMetric(string metricName, Lazy<double> metricValueLazy)
        {
            try
            {
                this.analyticsEvent.AddMetric(metricName, metricValueLazy.Value);
            }
            catch (Exception e)
            {
                this.exceptionCallback?.Invoke("WithMetric", e);
            }
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, string propertyValue)
        {
            this.analyticsEvent.AddProperty(propertyName, propertyValue);
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, Func<string> propertyValueFunc)
        {
            try
            {
                this.analyticsEvent.AddProperty(propertyName, propertyValueFunc());
            }
            catch (Exception e)
            {
                this.exceptionCallback?.Invoke("WithProperty", e);
            }
            return this;
        }

        public AnalyticsEventBuilder WithProperty(string propertyName, Lazy<string> propertyValueLazy)
        {
            try
            {
                this.analyticsEvent.AddProperty(propertyName, propertyValueLazy.Value);
            }
            catch (Exception e)
            {
                this.exceptionCallback?.Invoke("WithProperty", e);
            }
            return this;
        }

        /// <summary>
        /// A null analytics client makes this a silent no-op. Otherwise the tracking call runs on
        /// the thread pool, and any failure is reported to both the exception callback and logError
        /// instead of being thrown.
        /// </summary>
        public async Task SendAsync(Action<string, string, string> logDebug, LogError logError)
        {
            try
            {
                if (this.analytics == null)
                    return;

                logDebug?.Invoke("Sending event {eventName} from {category} category to analytics.", this.eventName, this.category);
                await Task.Run(() => this.analytics.TrackCustomEventMetricsWithProperties(this.eventName, this.category, this.analyticsEvent.ToJson()));
            }
            catch (Exception exception)
            {
                this.exceptionCallback?.Invoke("SendAsync", exception);
                logError?.Invoke(exception, "Failed to send event {eventName} from {category} category to analytics.", this.eventName, this.category);
            }
        }
    }
}
