/*
 * Supplies a serial number string through a single parameterless method call.
 */
namespace BribeTro
{
    public interface IGetSerialNumber
    {
        string GetSerialNumber();
    }
}
