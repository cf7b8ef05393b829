/*
 * Exception signalling that a restart is required. The SerializationInfo constructor lets it be
 * serialized across AppDomain or remoting boundaries.
 */
using System;
using System.Runtime.Serialization;

namespace BribeTro
{
    [Serializable]
    public class RestartNeededException : ApplicationException
    {
        #region Public Methods

        public RestartNeededException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public RestartNeededException(string message) : base(message)
        {
        }

        #endregion
    }
}
