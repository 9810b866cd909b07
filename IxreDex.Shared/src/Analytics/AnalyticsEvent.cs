/*
 * Collects named numeric metrics and string properties for one analytics event and turns them into
 * the JSON payload for the tracking call. Both collections are keyed by name. ToJson writes each
 * entry as its own single-key object inside a "metrics" or a "properties" array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Analytics
{
    [ExcludeFromCodeCoverage]
    public class AnalyticsEvent
    {
        public string EventName { get; internal set; }
        public string EventCategory { get; internal set; }
        /// <summary>
        /// Adding a name that is already present throws, because Add through the collection
        /// interface rejects duplicate keys.
        /// </summary>
        private readonly IDictionary<string, double> metrics = new Dictionary<string, double>();
        private readonly IDictionary<string, string> properties = new Dictionary<string, string>();

        public AnalyticsEvent()
        {
        }

        public AnalyticsEvent(string eventCategory, string eventName)
        {
            this.EventCategory = eventCategory;
            this.EventName = eventName;
        }

        public void AddProperty(string propertyName, string propertyValue)
        {
            this.properties.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
        }

        public void AddMetric(string metricName, double metricValue)
        {
            this.metrics.Add(new KeyValuePair<string, double>(metricName, metricValue));
        }

        public string ToJson()
        {
            List<IDictionary<string, double>> metricsList = new List<IDictionary<string, double>>();
            foreach (KeyValuePair<string, double> pair in this.metrics)
            {
                var metric = new Dictionary<string, double> {
                    {pair.Key, pair.Value}
                };
                metricsList.Add(metric);
            }

            var propertyList = new List<IDictionary<string, string>>();
            foreach (KeyValuePair<string, string> pair in this.properties)
            {
                var property = new Dictionary<string, string> {
                    {pair.Key, pair.Value}
                };
                propertyList.Add(property);
            }

            // EventName and EventCategory are not written. For example, metrics a=1 and b=2 with
            // property User=u give {"metrics":[{"a":1.0},{"b":2.0}],"properties":[{"User":"u"}]}.
            var eventData = new Dictionary<string, object> {
                { "metrics", metricsList.ToArray() },
                { "properties", propertyList.ToArray() },
            };

            return JsonConvert.SerializeObject(eventData);
        }
    }
}
