// Stand-in for Nancy written for this project: the response side (Response, HttpStatusCode, MimeTypes, StreamResponse, TextResponse).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500,
    }

    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html";
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Contents = stream => { };
        }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>Sent as the HTTP reason phrase (HTTP/1.x only).</summary>
        public string ReasonPhrase { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public string ContentType { get; set; }

        /// <summary>Writes the body.</summary>
        public Action<Stream> Contents { get; set; }

        /// <summary>Marks the response as a download: Content-Disposition attachment with the given file name as is.</summary>
        public Response AsAttachment(string fileName = null, string contentType = null)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                Headers["Content-Disposition"] = fileName.All(c => c >= 0x20 && c < 0x7f && c != '"')
                    ? "attachment; filename=" + fileName
                    : "attachment; filename*=UTF-8''" + Uri.EscapeDataString(fileName);
            }
            else
            {
                Headers["Content-Disposition"] = "attachment";
            }
            if (contentType != null)
                ContentType = contentType;
            return this;
        }

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string contents)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(contents ?? "");
            return new Response { ContentType = "text/html; charset=utf-8", Contents = stream => stream.Write(bytes, 0, bytes.Length) };
        }
    }

    public static class MimeTypes
    {
        private static readonly FileExtensionContentTypeProvider Table = new FileExtensionContentTypeProvider();

        /// <summary>Content type for a file name by its extension; application/octet-stream when unknown.</summary>
        public static string GetMimeType(string fileName)
            => fileName != null && Table.TryGetContentType(fileName, out string contentType) ? contentType : "application/octet-stream";
    }

    /// <summary>What NancyModule.Response gives: builds responses for a module.</summary>
    public sealed class ResponseFormatter
    {
        internal ResponseFormatter()
        {
        }

        public Response AsText(string contents, string contentType = null, Encoding encoding = null)
            => new Responses.TextResponse(contents, contentType, encoding);
    }
}

namespace Nancy.Responses
{
    public class TextResponse : Response
    {
        public TextResponse(string contents, string contentType = null, Encoding encoding = null)
        {
            Encoding textEncoding = encoding ?? new UTF8Encoding(false);
            byte[] bytes = textEncoding.GetBytes(contents ?? "");
            ContentType = (contentType ?? "text/plain") + "; charset=" + textEncoding.WebName;
            Contents = stream => stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>Writes the stream from <c>source</c> (opened when the body is written) and disposes it.</summary>
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = output =>
            {
                using (Stream input = source())
                    input.CopyTo(output);
            };
        }
    }
}
