/*
 * Wraps the object version returned by an operation. A null version means the operation failed,
 * and Succeeded reports this.
 */
using System.Diagnostics.CodeAnalysis;
using MFilesAPI;

namespace IxreDex.Models
{
    [ExcludeFromCodeCoverage]
    public class ObjectOperationResult
    {
        public ObjectVersion ObjectVersion { get; }

        public bool Succeeded => ObjectVersion != null;

        public ObjectOperationResult(ObjectVersion objectVersion)
        {
            ObjectVersion = objectVersion;
        }
    }
}
