/*
 * Extension methods that check an HttpResponseMessage's status before its body is used.
 * DeserializeResponse and CopyToStream both call EnsureSuccessStatusCodeAndReadBody first, so a
 * failed response throws HttpException instead of being parsed or copied. A successful response
 * leaves the body unread for them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace NebulaCommunication
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task<T> DeserializeResponse<T>(this HttpResponseMessage response)
        {
            await response.EnsureSuccessStatusCodeAndReadBody();
            var j = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(j);
        }

        public static async Task CopyToStream(this HttpResponseMessage response, Stream stream)
        {
            await response.EnsureSuccessStatusCodeAndReadBody();
            await response.Content.CopyToAsync(stream);
        }

        public static async Task EnsureSuccessStatusCodeAndReadBody(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Stays empty when there is no content or reading it fails, so the message still
                // carries the code and reason.
                string responseMessage = string.Empty;
               
                if (response.Content != null)
                    try
                    {
                        responseMessage = await response.Content.ReadAsStringAsync();
                    }
                    catch
                    {
                        // A failed read is swallowed here: the content is disposed and the
                        // exception below is still thrown.
                        response.Content.Dispose();
                    }
                throw new HttpException((int)response.StatusCode, $"HTTP Request failed. Http Code: {(int)response.StatusCode} " +
                        "Reason:" + response.ReasonPhrase + "\r\n\tBody Response: " + responseMessage);
            }
        }
    }
}
