/*
 * An HTTP message handler that replaces any request body with a gzip-compressed wrapper before
 * passing the request on. The wrapper keeps the original content type, adds a gzip
 * Content-Encoding, and compresses while the body is written to the transport stream.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    [ExcludeFromCodeCoverage]
    internal sealed class GzipCompressingHandler : DelegatingHandler
    {
        public GzipCompressingHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Requests without a body pass through unchanged.
            if (request.Content != null)
            {
                var originalContentType = request.Content.Headers.ContentType;
                // Only the content type is carried over to the wrapper. Other original content
                // headers do not move with it.
                request.Content = new GzipContent(request.Content, originalContentType);
            }
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private sealed class GzipContent : HttpContent
        {
            private readonly HttpContent originalContent;

            public GzipContent(HttpContent originalContent, MediaTypeHeaderValue contentType)
            {
                this.originalContent = originalContent;
                // The receiver learns that the body is gzip-encoded from the Content-Encoding
                // header, while the content type still describes the uncompressed data.
                Headers.ContentType = contentType;
                Headers.ContentEncoding.Add("gzip");
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                // leaveOpen keeps the transport stream open after compression. Leaving the using
                // block writes the gzip footer, so the copy must finish inside it.
                using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, leaveOpen: true))
                {
                    await originalContent.CopyToAsync(gzip).ConfigureAwait(false);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // The compressed size is not known before writing, so the length is reported as
                // unknown and no Content-Length is offered.
                length = -1;
                return false;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Disposing the wrapper also disposes the original content it took over from
                    // the request.
                    originalContent.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
