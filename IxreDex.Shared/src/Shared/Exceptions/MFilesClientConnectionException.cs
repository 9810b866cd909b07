using System;

namespace IxreDex.Shared.Exceptions
{
    /// <summary>
    /// Thrown when the M-Files client or one of its vaults can't be reached or logged into.
    /// </summary>
    public class MFilesClientConnectionException : Exception
    {
        public MFilesClientConnectionException(string message) : base(message)
        {
        }

        public MFilesClientConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
