namespace EAEngine.Communication
{
    using System.Threading;

    using BribeTro;

    /// <summary>
    /// The <see cref="WCFHosting"/> factory.
    /// </summary>
    internal class WCFHostingFactory : IWCFHostingFactory
    {
        private IWCFHosting instance;

        #region IWCFHostingFactory implementation

        /// <summary>
        /// Create a WCF Hosting.
        /// Note: <paramref name="token"/> will only be set on the first call.
        /// Subsequent calls will return the instance created on the first call.
        /// To update the <paramref name="token"/>, destroy and recreate this factory.
        /// </summary>
        /// <param name="engine">The EA Engine</param>
        /// <param name="token">The cancel token</param>
        /// <returns>The WCF hosting</returns>
        public IWCFHosting Create(IEAEngine engine, CancellationToken token)
        {
            // The first token is kept. Later calls return the same instance and ignore the engine
            // and token passed in.
            if (this.instance == null)
            {
                this.instance = new WCFHosting(engine, token);
            }

            return this.instance;
        }

        #endregion
    }
}
