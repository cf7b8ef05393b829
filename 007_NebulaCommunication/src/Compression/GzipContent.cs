/*
 * Wraps an HttpContent and gzip-compresses its body as it is written to the request stream. The
 * wrapped content's headers are copied, and "gzip" is added to Content-Encoding once. The length
 * is reported as unknown because the compressed size is not known in advance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace NebulaCommunication.Compression
{
    public class GzipContent : HttpContent
    {
        private readonly HttpContent content;

        public GzipContent(HttpContent content)
        {
            this.content = content;

            foreach (var header in content.Headers)
            {
                this.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (!this.Headers.ContentEncoding.Contains("gzip"))
            {
                this.Headers.ContentEncoding.Add("gzip");
            }
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // leaveOpen keeps the transport stream usable. Disposing the GZipStream at the end of
            // the using block writes the final compressed block before the method returns.
            using (var gzip = new GZipStream(stream, CompressionMode.Compress, leaveOpen: true))
            {
                await content.CopyToAsync(gzip);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returning false tells HttpClient the length is unknown.
            length = -1;
            return false;
        }
    }
}
