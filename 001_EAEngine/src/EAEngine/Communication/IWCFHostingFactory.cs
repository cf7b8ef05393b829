namespace EAEngine.Communication
{
    using System.Threading;

    using BribeTro;

    /// <summary>
    /// The <see cref="WCFHosting"/> factory.
    /// </summary>
    internal interface IWCFHostingFactory
    {
        /// <summary>
        /// Create a WCF Hosting.
        /// Note: <paramref name="token"/> will only be set on the first call.
        /// Subsequent calls will return the instance created on the first call.
        /// To update the <paramref name="token"/>, destroy and recreate this factory.
        /// </summary>
        /// <param name="engine">The EA Engine</param>
        /// <param name="token">The cancel token</param>
        /// <returns>The WCF hosting</returns>
        IWCFHosting Create(IEAEngine engine, CancellationToken token);
    }
}
