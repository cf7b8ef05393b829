namespace EACommon.Utils
{
    using System;
    using System.Runtime.Remoting.Lifetime;
    using BribeTro;

    /// <summary>
    /// Forwards to the BribeTro type so existing callers keep compiling. Obsolete only raises a
    /// compiler warning, so behaviour is the base type's.
    /// </summary>
    [Obsolete("Use newer TaltaRo version instead")]
    public class DisposableLeaseSponsor : BribeTro.Utils.DisposableLeaseSponsor
    {
        [Obsolete("Use newer BribeTro version instead")]
        public DisposableLeaseSponsor(Object obj) : base(obj)
        {
        }
    }

   
    [Obsolete("Use newer BribeTro version instead")]
    public class MultiDisposableLeaseSponsor : BribeTro.Utils.MultiDisposableLeaseSponsor
    {
        public MultiDisposableLeaseSponsor()
        {
        }
    }

    
    [Obsolete("Use newer BribeTro version instead")]
    public static class EnumExtensions
    {
        /// <summary>
        /// These extensions only delegate to BribeTro.Utils.EnumExtensions. Callers importing both
        /// namespaces may get ambiguous-call errors.
        /// </summary>
        [Obsolete("Use newer BribeTro version instead")]
        public static T Next<T>(this T src) where T : struct
        {
            return BribeTro.Utils.EnumExtensions.Next(src);
        }

        [Obsolete("Use newer BribeTro version instead")]
        public static int ScheduleFrequencyToMultiplier(this ScheduleFrequency frequency)
        {
            return BribeTro.Utils.EnumExtensions.ScheduleFrequencyToMultiplier(frequency);
        }
    }
}
