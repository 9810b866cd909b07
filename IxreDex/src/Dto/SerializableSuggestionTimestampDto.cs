/*
 * Pairs a vault id with a UTC timestamp; both properties are freely settable.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class SerializableSuggestionTimestampDto
    {
        public string VaultId { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
}
