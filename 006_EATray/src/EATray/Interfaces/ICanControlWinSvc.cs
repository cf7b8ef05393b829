using BribeTro;

namespace EATray.Interfaces
{
    /// <summary>
    /// Start or stop of the protection service from the special menu, behind the anti-tamper
    /// password when one is set.
    /// </summary>
    public interface ICanControlWinSvc
    {
        string AntiTamperPasswordHash { get; set; }

        int RemainingAttempts { get; set; }

        ServiceControlStatusEnum ServiceControlStatus { get; set; }

        string DisplayLabel { get; }

        bool IsAvailable { get; }

        void Command();

        bool RequestElevationConfirmation();
    }
}
