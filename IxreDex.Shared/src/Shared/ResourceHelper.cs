/*
 * Looks up a localized string by name through the Shared resource class's ResourceManager.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Shared
{
    [ExcludeFromCodeCoverage]
    public static class ResourceHelper
    {
        public static string GetResource(string resourceName) => Shared.ResourceManager.GetString(resourceName);
    }
}
