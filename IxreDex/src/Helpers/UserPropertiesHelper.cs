/*
 * Stores per-email state (filing target, suggestion, suggestion timestamp, auto-file-replies flag
 * and temp id) as JSON strings in named MAPI string properties on Outlook mail items, through
 * PropertyAccessor. Each Set method serializes its value and passes it to AddUserPropertyAsync,
 * which writes it inside MailItemHelper.SafeSaveAsync and logs it with the message id. Each Get
 * method reads the raw string through FindUserPropertyAsync on DispatcherHelper.DispatchAsync,
 * then hands non-blank text to a typed Deserialize method. Missing properties, read errors and bad
 * JSON never throw to the caller; they come back as null, false or Guid.Empty.
 */
using IxreDex.Dto;
using Microsoft.Office.Interop.Outlook;
using NLog;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace IxreDex.Helpers
{
    public static class UserPropertiesHelper
    {
        /// <summary>
        /// Property names follow the PropertyAccessor named-property syntax: this prefix plus a
        /// key, so each value is a string property in one fixed property set.
        /// </summary>
        private const string BasePath = "http://schemas.microsoft.com/mapi/string/{53efc30d-5e81-4b0b-b439-0454de7c5ba1}/";
        /// <summary>
        /// Public, unlike the other keys, so it can be reached from outside this class.
        /// </summary>
        public const string FilingObjectKey = BasePath + "filing";
        private const string SuggestionKey = BasePath + "suggestion";
        private const string SuggestionTimestampKey = BasePath + "suggestion-timestamp";
        private const string AutoFileRepliesKey = BasePath + "auto-file-replies";
        private const string TempIdKey = BasePath + "temp-id";

        private static readonly Logger logger = LogHelper.Logger;

        public static async Task SetFilingObjectAsync(MailItem mailItem, SerializableFilingObjectDto filingObject)
        {
            // A null mail item or filing object writes nothing, so any existing filing property is
            // left as it was.
            if (mailItem == null || filingObject == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(filingObject);
            await AddUserPropertyAsync(mailItem, FilingObjectKey, json);
        }

        public static async Task<SerializableFilingObjectDto> GetFilingObjectAsync(MailItem mailItem)
        {
            // Blank or missing text gives null, and so does text that fails to parse, through
            // DeserializeFilingObject.
            var json = await FindUserPropertyAsync(mailItem, FilingObjectKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                return DeserializeFilingObject(json);
            }

            return null;
        }

        public static async Task SetSuggestionAsync(MailItem mailItem, SerializableSuggestionFilingObjectDto suggestion)
        {
            if (mailItem == null || suggestion == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(suggestion);
            await AddUserPropertyAsync(mailItem, SuggestionKey, json);
        }

        public static async Task<SerializableSuggestionFilingObjectDto> GetSuggestionAsync(MailItem mailItem)
        {
            var json = await FindUserPropertyAsync(mailItem, SuggestionKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                return DeserializeSuggestionObject(json);
            }

            return null;
        }

        public static async Task SetSuggestionTimestampAsync(MailItem mailItem, SerializableSuggestionTimestampDto timestamp)
        {
            // Only the mail item is checked: a null timestamp serializes to the JSON text "null",
            // which GetSuggestionTimestampAsync later reads back as null.
            if (mailItem == null)
            {
                return;
            }

            // Local DateTime values are converted to UTC and the rest are treated as UTC, so the
            // stored times are UTC.
            var settings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
            var json = JsonConvert.SerializeObject(timestamp, settings);
            await AddUserPropertyAsync(mailItem, SuggestionTimestampKey, json);
        }

        public static async Task<SerializableSuggestionTimestampDto> GetSuggestionTimestampAsync(MailItem mailItem)
        {
            var json = await FindUserPropertyAsync(mailItem, SuggestionTimestampKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                return DeserializeSuggestionTimestampObject(json);
            }

            return null;
        }
        
        public static async Task SetAutoFilingRepliesAsync(MailItem mailItem, bool autoFileReplies)
        {
            if (mailItem == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(autoFileReplies);
            await AddUserPropertyAsync(mailItem, AutoFileRepliesKey, json);
        }

        public static async Task<bool> GetAutoFilingRepliesAsync(MailItem mailItem)
        {
            var autoFileReplies = await FindUserPropertyAsync(mailItem, AutoFileRepliesKey);
            // A missing, blank or unparsable property counts as false; the stored JSON "true"
            // gives true.
            return !string.IsNullOrWhiteSpace(autoFileReplies) && DeserializeAutoFilingReplies(autoFileReplies);
        }

        public static async Task SetTempIdAsync(MailItem mailItem, Guid tempId)
        {
            if (mailItem == null)
            {
                return;
            }

            var json = JsonConvert.SerializeObject(tempId);
            await AddUserPropertyAsync(mailItem, TempIdKey, json);
        }

        public static async Task<Guid?> GetTempIdAsync(MailItem mailItem)
        {
            var tempId = await FindUserPropertyAsync(mailItem, TempIdKey);
            if (!string.IsNullOrWhiteSpace(tempId))
            {
                // Unparsable text yields Guid.Empty rather than null, so the caller still gets a
                // value: stored text such as "abc" returns Guid.Empty, not null.
                return DeserializeTempId(tempId);
            }

            return null;
        }

        private static async Task AddUserPropertyAsync(MailItem mailItem, string propertyName, string value)
        {
            // The write happens in the callback that MailItemHelper.SafeSaveAsync receives; the
            // log line below runs only after that await has completed.
            await MailItemHelper.SafeSaveAsync(mailItem,
                                     x => x.PropertyAccessor.SetProperty(propertyName, value));

            logger.Info("Custom property {propertyName} with value {value} has been set on email with Message ID " +
                        "\n\t\t\t\t\t= {messageId}", propertyName, value, await MailItemHelper.GetMessageIdAsync(mailItem));
        }

        private static async Task<string> FindUserPropertyAsync(MailItem mailItem, string propertyName)
        {
            // Timing starts before the dispatch, so the logged time includes any wait for the
            // dispatcher as well as the read itself.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            object mailUserProperty = null;
            await DispatcherHelper.DispatchAsync(() =>
            {
                try
                {
                    mailUserProperty = mailItem.PropertyAccessor.GetProperty(propertyName);
                    sw.Stop();
                    logger.Trace("Retrieval took {elapsed}ms.", sw.ElapsedMilliseconds);
                }
                catch (Exception exception)
                {
                    // A missing property shows up here as an exception from GetProperty; it is
                    // logged at Debug only, and mailUserProperty stays null.
                    logger.Debug(exception, "Finding user property \"{propertyName}\" failed.", propertyName);
                }
            });

            if (mailUserProperty != null)
            {
                // A value that is not a string becomes null here, without the empty-retrieval
                // trace below.
                return mailUserProperty as string;
            }
            // A successful read may already have stopped the stopwatch; calling Stop again leaves
            // the elapsed time as it was.
            sw.Stop();
            logger.Trace("Retrieval was empty and took {elapsed}ms.", sw.ElapsedMilliseconds);

            return null;
        }

        /// <summary>
        /// This method and the four below each catch any parse failure, log it at Error and return
        /// their type's fallback: null, false or Guid.Empty.
        /// </summary>
        private static SerializableFilingObjectDto DeserializeFilingObject(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<SerializableFilingObjectDto>(json);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to deserialize filing object");
                return null;
            }
        }

        private static SerializableSuggestionFilingObjectDto DeserializeSuggestionObject(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<SerializableSuggestionFilingObjectDto>(json);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to deserialize suggestion object");
                return null;
            }
        }

        private static SerializableSuggestionTimestampDto DeserializeSuggestionTimestampObject(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<SerializableSuggestionTimestampDto>(json);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to deserialize suggestion timestamp object. json={json}", json);
                return null;
            }
        }

        private static bool DeserializeAutoFilingReplies(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<bool>(json);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to deserialize auto-filing flag.");
                return false;
            }
        }

        private static Guid DeserializeTempId(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<Guid>(json);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to deserialize temp id.");
                return Guid.Empty;
            }
        }
    }
}
