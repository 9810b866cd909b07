/*
 * Extends the filing object with a vault id and the UTC time the object was added.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
    [ExcludeFromCodeCoverage]
    public class RecentFilingObjectDto:FilingObjectDto
    {
        public string VaultId { get; set; }

        public DateTime TimeAddedUtc { get; set; }
    }
}
