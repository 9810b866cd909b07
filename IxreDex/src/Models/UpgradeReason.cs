/*
 * Gives the upgrade reason: not required, client too old or server too old.
 */
namespace IxreDex.Models
{
    public enum UpgradeReason
    {
        NotRequired = 0,
        MFClientTooOld = 1,
        MFServerTooOld = 2
    }
}
