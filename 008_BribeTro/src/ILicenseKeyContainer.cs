/*
 * Supplies the license key as a string through one parameterless method.
 */
namespace BribeTro
{
    public interface ILicenseKeyContainer
    {
        string GetLicenseKey();
    }
}
