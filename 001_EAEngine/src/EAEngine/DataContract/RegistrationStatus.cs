namespace EAEngine.DataContract
{
    /// <summary>
    /// Connectivity to Nebula Account status
    /// </summary>
    enum RegistrationStatus
    {
        /// <summary>
        /// Present status is unknown, likely the first attempt to register
        /// </summary>
        Unknown,
        /// <summary>
        /// Successful connection
        /// </summary>
        Succeeded,
        /// <summary>
        /// Failed connection
        /// </summary>
        Failed
    }
}
