/*
 * Reports the outcome of showing an item in vaults: whether it was shown, whether categories were
 * searched and matched, whether an exception occurred, and where it was found.
 */
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Models
{
    public class ShowInVaultsResultModel
    {
        public bool Shown { get; set; }
        public bool SearchedInCategories { get; set; }
        public bool FoundInCategories { get; set; }
        public bool HadException { get; set; }
        public int CountOfVaults { get; set; }
        public int FoundInVaultNumber { get; set; }
        public string FoundInVaultName { get; set; }
    }
}
