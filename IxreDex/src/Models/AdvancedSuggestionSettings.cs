/*
 * Holds on/off switches for suggestion behaviour and rebuilds them from a JSON string. If parsing
 * throws, it logs a warning and returns an instance with every switch false instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;
using IxreDex.Helpers;
using Newtonsoft.Json;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class AdvancedSuggestionSettings
    {
        public bool DisableVaultSuggestions { get; set; }
        public bool DisableLocalSuggestions { get; set; }
        public bool DisableAttachmentBasedSuggestions { get; set; }
        public bool PromptForDisablingLocalSuggestions { get; set; }
        public bool PromptForDisablingVaultSuggestions { get; set; }
        public bool EnableSearchSuggestionOnNewEmailEvent { get; set; }

        internal static AdvancedSuggestionSettings Deserialize(string advancedSuggestionSettings)
        {
            try
            {
                // The JSON literal null yields null here rather than a default instance, because
                // only exceptions reach the catch.
                return JsonConvert.DeserializeObject<AdvancedSuggestionSettings>(advancedSuggestionSettings);
            }
            catch (System.Exception)
            {
                LogHelper.Logger.Warn("Parsing advancedSuggestionSettings failed, returning the default config.");
                return new AdvancedSuggestionSettings();
            }
        }
    }
}
