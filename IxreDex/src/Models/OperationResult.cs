/*
 * Pairs a reference-type result with a status. Both are set in the constructor and cannot be
 * changed from outside the class.
 */
namespace IxreDex.Models
{
    internal sealed class OperationResult<T> where T : class
    {
        public OperationResult(T data, OperationStatus status)
        {
            Data = data;
            Status = status;
        }

        public OperationStatus Status { get; private set; }
        public T Data { get; private set; }
    }
}
