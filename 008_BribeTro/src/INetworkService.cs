/*
 * Issues an HTTP HEAD request, returning the status code and passing out the response headers
 * grouped by name.
 */
using System.Collections.Generic;
using System.Net;

namespace BribeTro
{
    public interface INetworkService
    {
        HttpStatusCode HttpHeadRequest(string url, out Dictionary<string, List<string>> headers);
    }
}
