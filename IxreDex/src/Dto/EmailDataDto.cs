/*
 * A mutable record that pairs a message id and a deleted flag with a vault name.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
    [ExcludeFromCodeCoverage]
    public class EmailDataDto
    {
        public string MessageId { get; set; }
        public bool IsDeleted { get; set; }
        public string VaultName { get; set; }

        public EmailDataDto() { }
    }
}
