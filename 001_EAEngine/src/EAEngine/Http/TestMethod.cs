/*
 * Selects GET, HEAD or POST as the HTTP verb.
 */
using System.Net.Http;

namespace EAEngine.Http
{
    public enum TestMethod
    {
        Get,
        Head,
        Post
    }
}
