/*
 * The outcome of an operation: success, failure or cancelled, numbered 0 to 2.
 */
namespace IxreDex.Models
{
    internal enum OperationStatus
    {
        Success = 0,
        Failure = 1,
        Cancelled = 2
    }
}
