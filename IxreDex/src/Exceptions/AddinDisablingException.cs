using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Exceptions
{
    /// <summary>
    /// Thrown when the add-in disables itself, e.g. on an M-Files client or server that is too old.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AddinDisablingException : System.Exception
    {
        public AddinDisablingException(string message) : base(message)
        {
        }
    }
}
