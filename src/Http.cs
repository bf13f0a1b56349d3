/*
 * Sends synchronous GET or POST requests through one shared HttpClient and returns the response
 * body as text. Each call gets its own timeout. A non-success status or a timeout throws to the
 * caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace LanleZa
{
    // 同步 HTTP：失败状态码或超时都抛异常，由调用方接住。
    internal static class Http
    {
        /// <summary>
        /// The client timeout is infinite, so only the per-call token limits a request;
        /// HttpClient's default of 100 seconds would otherwise also apply.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public static string GetString(string url, int timeoutMs)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url), timeoutMs);
        }

        public static string Post(string url, byte[] body, string mime, int timeoutMs)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new ByteArrayContent(body);
            // The MediaTypeHeaderValue constructor throws a FormatException if mime is not a valid
            // media type, and it does so before anything is sent.
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
            return Send(req, timeoutMs);
        }

        static string Send(HttpRequestMessage req, int timeoutMs)
        {
            // The timer starts when the source is created, so timeoutMs covers sending the request
            // and getting the response stream. When it fires, the call throws an
            // OperationCanceledException.
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
            using (HttpResponseMessage resp = client.Send(req, cts.Token))
            {
                // Any status outside 200–299 throws HttpRequestException, so error bodies are
                // never read.
                resp.EnsureSuccessStatusCode();
                using (StreamReader r = new StreamReader(resp.Content.ReadAsStream(cts.Token), Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
    }
}
