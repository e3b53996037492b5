/*
 * License XML stores these states as their integer values, so the numbers must stay fixed.
 */
namespace LorroTix.DTO.Licensing
{
    public enum LicenseStatus
    {
        Invalid = 0,
        WaitingList = 1,
        Acquired = 2,
        Revoked = 3,
        ForceRevoked = 4,
        Deleted = 5,
        ReadyForAcquire = 6,
    }
}
