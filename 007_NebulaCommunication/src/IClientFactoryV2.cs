/*
 * Adds a base handler variant without compression; autoRedirect defaults to true.
 */
using System;
using System.Net.Http;

namespace NebulaCommunication
{
    public interface IClientFactoryV2 : IClientFactory, IDisposable
    {
        HttpMessageHandler GetBaseUncompressedHandler(bool autoRedirect = true);
    }
}
