// Stand-in for the Unity engine: UnityWebRequest on HttpClient (real HTTP), with Unity's result and error rules.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
        public void Dispose() { }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
        /// <summary>
        /// Progress is only ever 0 or 1 here, while Unity reports partial upload and download
        /// progress between them.
        /// </summary>
        public override float progress => isDone ? 1f : 0f;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static int pendingCount;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");
        public static UnityWebRequest PostWwwForm(string uri, string form) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form ?? "")),
            downloadHandler = new DownloadHandlerBuffer(),
            headers = { ["Content-Type"] = "application/x-www-form-urlencoded" }
        };

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Interlocked.Increment(ref pendingCount);
            // The request runs on a thread-pool task, so result, error, responseCode and isDone
            // change off the main thread at any moment, while Unity completes requests on the main
            // thread between frames.
            return new UnityWebRequestAsyncOperation { task = Task.Run(SendAsync) };
        }

        /// <summary>Waits (bounded) for requests still in flight, so that a quitting program's last calls go out.</summary>
        public static void WaitForPending(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (Volatile.Read(ref pendingCount) > 0 && DateTime.UtcNow < until) Thread.Sleep(10);
        }

        async Task SendAsync()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            var certificates = certificateHandler;
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                certificates != null ? certificates.Validate(cert?.RawData) : errors == SslPolicyErrors.None;
            try
            {
                using var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                string contentType = null;
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                    else request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                if (uploadHandler?.payload != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.payload);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? "application/octet-stream");
                }
                using var response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
                else result = Result.Success;
            }
            catch (TaskCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException)
            {
                result = Result.ConnectionError;
                error = "Unable to complete SSL connection";
            }
            catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException s
                && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound)
            {
                result = Result.ConnectionError;
                error = "Cannot resolve destination host";
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            finally
            {
                isDone = true;
                Interlocked.Decrement(ref pendingCount);
            }
        }

        /// <summary>
        /// Dispose does nothing here, so downloadHandler.text stays readable afterwards, while
        /// Unity's Dispose by default also disposes the attached handlers.
        /// </summary>
        public void Dispose() { }
    }
}
