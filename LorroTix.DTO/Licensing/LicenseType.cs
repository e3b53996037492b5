/*
 * Enumerates license kinds; None is zero, so an unset LicenseType reads as None.
 */
using System.ServiceModel;  

namespace LorroTix.DTO.Licensing
{
    public enum LicenseType
    {
        None = 0,
        Paid = 1
    }
}
