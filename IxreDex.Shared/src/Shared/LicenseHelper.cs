/*
 * Holds encoded license and instrumentation-key strings and the reversible transform behind them.
 * Encode XORs the UTF-8 bytes with a key that repeats the pad's bytes, then Base64-encodes the
 * result. Decode undoes both steps.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace IxreDex.Shared
{
    [ExcludeFromCodeCoverage]
    public static class LicenseHelper
    {
        public static readonly string PDFTronLicense = "<ENCODED_PDFTRON_LICENSE_KEY>";
        public static readonly string DevAnalyticsInstrumentationKey = "<ENCODED_DEV_INSTRUMENTATION_KEY>";
        public static readonly string ProdAnalyticsInstrumentationKey = "<ENCODED_PROD_INSTRUMENTATION_KEY>";
        public static string Encode(string plaintext, string pad)
        {
            byte[] input = Encoding.UTF8.GetBytes(plaintext);
            byte[] key = Encoding.UTF8.GetBytes(pad);
            // Byte i is XORed with pad byte i modulo the pad length, so a two-byte pad alternates
            // between its two bytes. An empty pad makes the modulo divide by zero.
            return Convert.ToBase64String(input.Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray());
        }
        public static string Decode(string encodedText, string pad)
        {
            byte[] input = Convert.FromBase64String(encodedText);
            byte[] key = Encoding.UTF8.GetBytes(pad);
            return Encoding.UTF8.GetString(input.Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray());
        }
    }
}
