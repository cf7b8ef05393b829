/*
 * Lets a caller start a scan or bring its progress view forward.
 */
namespace EATray.Interfaces
{
    public interface ICanScan
    {
        void StartScan();

        void FocusScanProgress();
    }
}
