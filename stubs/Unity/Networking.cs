// Stand-in for UnityWebRequest and its handlers: not Unity, only the members src/ calls, doing
// real HTTP through HttpClient on a background task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's Result also has DataProcessingError; here a request ends only as Success, as
    /// ProtocolError for a non-success status, or as ConnectionError for any exception.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public UploadHandlerRaw uploadHandler;
        /// <summary>
        /// Unity writes the response body into the download handler; here this field is never read,
        /// and the body is only counted into downloadedBytes and dropped.
        /// </summary>
        public DownloadHandlerBuffer downloadHandler;
        public Result result;
        public string error;
        // Counted while the body moves, so callers see progress.
        public ulong downloadedBytes, uploadedBytes;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET");
        public static UnityWebRequest Head(string url) => new UnityWebRequest(url, "HEAD");

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public AsyncOperation SendWebRequest() => new AsyncOperation(Task.Run(Send));

        async Task Send()
        {
            try
            {
                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new UploadContent(this);
                }
                foreach (KeyValuePair<string, string> header in headers)
                {
                    // Content-Type and the like belong to the body's headers.
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead);
                Stream body = await response.Content.ReadAsStreamAsync();
                byte[] buffer = new byte[16 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    downloadedBytes += (ulong)read;
                }
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        /// <summary>
        /// Unity's Dispose releases the request and its handlers; this one does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>Sends the upload handler's data in pieces, counting uploadedBytes.</summary>
        class UploadContent : HttpContent
        {
            readonly UnityWebRequest request;

            public UploadContent(UnityWebRequest request)
            {
                this.request = request;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] data = request.uploadHandler.data;
                for (int sent = 0; sent < data.Length; sent += 16 * 1024)
                {
                    int count = Math.Min(16 * 1024, data.Length - sent);
                    await stream.WriteAsync(data, sent, count);
                    request.uploadedBytes += (ulong)count;
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = request.uploadHandler.data.Length;
                return true;
            }
        }
    }

    public class UploadHandlerRaw
    {
        public readonly byte[] data;

        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>Set by src/ but never read there, so it keeps no body.</summary>
    public class DownloadHandlerBuffer
    {
    }
}
