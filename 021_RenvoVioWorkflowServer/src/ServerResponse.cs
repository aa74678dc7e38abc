/*
 * Describes an HTTP response as a status code, a header dictionary and a WriteStream delegate that
 * writes the body to a stream supplied later. The base class defaults are 200, text/html and an
 * empty body, and each subclass overwrites what it needs for JSON or text, no body, stream or file
 * downloads, and redirects. The protected constructor means only subclasses are created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer
{
    public class ServerResponse
    {
        /// <summary>
        /// Runs before each subclass constructor body, so EmptyServerResponse keeps the text/html
        /// header and empty body, and RedirectServerResponse keeps the empty body.
        /// </summary>
        protected ServerResponse()
        {
            WriteStream = async stream => {};
            StatusCode = StatusCodes.Status200OK;
            Headers = new Dictionary<string, string> { { "Content-Type", "text/html" } };
        }

        public int StatusCode { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public Func<Stream, Task> WriteStream { get; set; }
    }

    public class JsonServerResponse : ServerResponse
    {
        public JsonServerResponse(string message, string contenttype = "application/json",
            Dictionary<string, string> additionalHeaders = null)
        {
            // charset is added as a separate header named "charset", not as part of Content-Type.
            Headers = new Dictionary<string, string> { { "Content-Type", contenttype }, { "charset", "utf-8" } };
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key, for example when
                    // additionalHeaders repeats Content-Type.
                    Headers.Add(header);
                }
            }

            // The message is encoded once at construction, so every call to WriteStream writes the
            // same bytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(message);

            WriteStream = s => s.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    public class StringServerResponse : ServerResponse
    {
        public StringServerResponse(string message, string contenttype = "text/html; charset=UTF-8",
                Dictionary<string, string> additionalHeaders = null
            )
        {
            Headers = new Dictionary<string, string> { { "Content-Type", contenttype } };
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    // Same duplicate-key rule as in JsonServerResponse.
                    Headers.Add(header);
                }
            }

            var bytes = System.Text.Encoding.UTF8.GetBytes(message);

            WriteStream = s => s.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    public class EmptyServerResponse : ServerResponse
    {
        /// <summary>
        /// Defaults to 204, but any status code may be passed.
        /// </summary>
        public EmptyServerResponse(int statusCode = StatusCodes.Status204NoContent)
        {
            StatusCode = statusCode;
        }
    }

    public class StreamFileServerResponse : ServerResponse
    {
        public StreamFileServerResponse(Stream stream, string filename)
        {
            StatusCode = StatusCodes.Status200OK;
            Headers = new Dictionary<string, string>
            {
                { "Content-Type", Extensions.GetContentTypeByFileName(filename) },
                { "Content-Disposition", "attachment; filename=" + filename }
            };
            WriteStream = async s =>
            {
                // The caller's stream is disposed after the first copy, so this delegate can
                // produce the body only once.
                using (stream)
                {
                    await stream.CopyToAsync(s).ConfigureAwait(false);
                }
            };
        }
    }

    public class FileServerResponse : ServerResponse
    {
        public FileServerResponse(string filename, Func<string, Stream, Task<Stream>> contentProcessing = null)
        {
            StatusCode = StatusCodes.Status200OK;
            Headers = new Dictionary<string, string>
            {
                { "Content-Type", Extensions.GetContentTypeByFileName(filename) }
            };
            WriteStream = async s =>
            {
                // The file is opened only when WriteStream runs, so a missing file fails then, not
                // at construction.
                using (var filestream = File.OpenRead(filename))
                {
                    Stream stream = filestream;
                    if (contentProcessing != null)
                    {
                        // The processor receives the file name and the open file stream and
                        // returns the stream to copy; this using disposes only the file stream.
                        stream = await contentProcessing(filename, filestream).ConfigureAwait(false);
                    }
                    await stream.CopyToAsync(s).ConfigureAwait(false);
                }
            };
        }
    }

    public class RedirectServerResponse : ServerResponse
    {
        public RedirectServerResponse(string url)
        {
            // 303 See Other makes the client fetch Location with a GET.
            StatusCode = StatusCodes.Status303SeeOther;
            Headers = new Dictionary<string, string>
            {
                { "Location", url }
            };
        }
    }
}
