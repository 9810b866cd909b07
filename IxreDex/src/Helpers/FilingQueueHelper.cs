/*
 * Keeps a FIFO queue of filing requests as a JSON string in the application settings. Every
 * Enqueue or Dequeue takes one lock, reads and deserializes the whole stored queue, changes it,
 * then serializes it back and saves the settings. Each call therefore works on the latest saved
 * state, and the lock orders callers inside this process.
 */
using IxreDex.Dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IxreDex.Helpers
{
    public static class FilingQueueHelper
    {
        private static readonly object lockObj = new object();
        private static readonly Properties.Settings settings = Properties.Settings.Default;
        /// <summary>
        /// DateTime values are converted to UTC on both serialization and deserialization, so
        /// stored times come back as UTC.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        public static void Enqueue(SerializableQueueFilingObjectDto queueFilingObject)
        {
            lock (lockObj)
            {
                // When nothing is stored, or the stored JSON cannot be read, a new empty queue is
                // started. Saving it replaces the unreadable text.
                var queue = Deserialize() ?? new Queue<SerializableQueueFilingObjectDto>();
                // Duplicates are detected with the DTO type's own equality. A duplicate is neither
                // added nor saved.
                if (!queue.Contains(queueFilingObject))
                {
                    queue.Enqueue(queueFilingObject);
                    LogHelper.Logger.Trace("Enqueue object in queue settings");
                    Save(queue);
                }
            }
        }

        public static SerializableQueueFilingObjectDto Dequeue()
        {
            lock (lockObj)
            {
                // Returns null when nothing is stored, the JSON is unreadable, or the queue is
                // empty. Only a successful dequeue writes the shortened queue back.
                var queue = Deserialize();
                if (queue != null && queue.Count > 0)
                {
                    var queueFilingObject = queue.Dequeue();
                    LogHelper.Logger.Trace("Dequeue object from queue settings");
                    Save(queue);
                    return queueFilingObject;
                }

                return null;
            }
        }

        private static void Save(Queue<SerializableQueueFilingObjectDto> queue)
        {
            // The whole queue is re-serialized on every change, not appended.
            settings.FilingQueueJson = JsonConvert.SerializeObject(queue, jsonSerializerSettings);
            settings.Save();
            LogHelper.Logger.Trace("Changes in queue settings was saved");
        }

        /// <summary>
        /// Returns null for a blank setting or a deserialization failure. Failures are logged, not
        /// thrown, so both callers treat them like an empty queue.
        /// </summary>
        private static Queue<SerializableQueueFilingObjectDto> Deserialize()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(settings.FilingQueueJson))
                {
                    return JsonConvert.DeserializeObject<Queue<SerializableQueueFilingObjectDto>>(
                        settings.FilingQueueJson, jsonSerializerSettings);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, "Failed to deserialize filing object from queue");
            }

            return null;
        }
    }
}
