/*
 * Possible license states; Unlicensed is zero, so it is the default value.
 */
namespace Evnolix.Licensing;

public enum LicenseState
{
    Unlicensed = 0,
    Active,
    Expired,
    ValidationRequired,
    Inactive,
}
