namespace EATray.Enums
{
    /// <summary>
    /// The engine's registration status, with the engine's numbers (0 unknown, 1 succeeded,
    /// 2 failed) so the JSON value reads the same on both sides.
    /// </summary>
    public enum RegistrationStatus
    {
        Unknown = 0,
        Success = 1,
        Failed = 2,
        InProgress = 3
    }
}
