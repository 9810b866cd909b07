/*
 * An internal exception whose message says the Email object type has no classes configured.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Exceptions
{
    [ExcludeFromCodeCoverage]
    internal class EmailClassNotConfiguredException : System.Exception
    {
        public EmailClassNotConfiguredException() : base("No classes configured for Email object type in the vault.")
        {
        }

        /// <summary>
        /// This overload puts the given vault id into the message.
        /// </summary>
        public EmailClassNotConfiguredException(string vaultId) : base($"No classes configured for Email object type in the vault with id = {vaultId}.")
        {
        }
    }
}
