/*
 * Exposes a registration status that callers can both read and set.
 */
using EATray.Enums;

namespace EATray.Interfaces
{
    public interface IRegistrationContext
    {
        RegistrationStatus Status { get; set; }
    }
}
