// Stand-in for Unity's UnityEngine.Networking and WWW: real HTTP on a worker thread, so downloadedBytes
// grows during the transfer and a coroutine yields the request until it is done. As in Unity, error is
// set for a failed connection and for an HTTP status of 400 or more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : IEnumerator
    {
        readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public bool isDone => request.isDone;
        public object Current => null;
        /// <summary>
        /// In Unity this operation is a YieldInstruction that the engine waits on. Here it is an
        /// IEnumerator, and the coroutine polls MoveNext each frame, with no progress value.
        /// </summary>
        public bool MoveNext() => !request.isDone;
        public void Reset() { }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly string url;
        readonly string method;
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        volatile bool done, disposed;
        string failure;
        long responseCode;

        UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer());
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, "HEAD", null);

        public DownloadHandler downloadHandler { get; set; }
        public bool isDone => done;
        public string error => disposed ? throw new ObjectDisposedException(nameof(UnityWebRequest)) : failure;
        public bool isNetworkError { get; private set; }
        public bool isHttpError => responseCode >= 400;
        public ulong downloadedBytes { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts another transfer, whereas Unity throws InvalidOperationException
            // when a request is sent a second time.
            Task.Run(Transfer);
            return new UnityWebRequestAsyncOperation(this);
        }

        void Transfer()
        {
            try
            {
                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (KeyValuePair<string, string> header in requestHeaders)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (HttpResponseMessage response = client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, abort.Token).Result)
                {
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        responseHeaders[header.Key] = string.Join(",", header.Value);
                    responseCode = (long)response.StatusCode;
                    if (isHttpError)
                    {
                        failure = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                        return;
                    }
                    if (downloadHandler == null)
                        return;
                    using (Stream body = response.Content.ReadAsStreamAsync().Result)
                    {
                        downloadHandler.Open();
                        byte[] buffer = new byte[65536];
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            abort.Token.ThrowIfCancellationRequested();
                            downloadHandler.ReceiveData(buffer, read);
                            downloadedBytes += (ulong)read;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                failure = e.GetBaseException().Message;
            }
            finally
            {
                downloadHandler?.Close();
                done = true;
            }
        }

        /// <summary>Aborts a transfer still running; as in Unity, its error can no longer be read.</summary>
        public void Dispose()
        {
            disposed = true;
            abort.Cancel();
        }
    }

    public abstract class DownloadHandler
    {
        public virtual byte[] data => null;
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        internal virtual void Open() { }
        internal abstract void ReceiveData(byte[] buffer, int length);
        internal virtual void Close() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream received = new MemoryStream();

        public override byte[] data => received.ToArray();

        internal override void ReceiveData(byte[] buffer, int length)
        {
            received.Write(buffer, 0, length);
        }
    }

    /// <summary>Writes the body to a file as it arrives, creating the folder; with append, after what the file holds.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly bool append;
        FileStream file;

        public DownloadHandlerFile(string path) : this(path, false) { }

        public DownloadHandlerFile(string path, bool append)
        {
            this.path = path;
            this.append = append;
        }

        internal override void Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            file = new FileStream(path, append ? FileMode.Append : FileMode.Create);
        }

        internal override void ReceiveData(byte[] buffer, int length)
        {
            file.Write(buffer, 0, length);
            file.Flush();
        }

        internal override void Close()
        {
            file?.Dispose();
        }
    }
}

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        readonly Networking.UnityWebRequest request;

        public WWW(string url)
        {
            request = Networking.UnityWebRequest.Get(url);
            request.SendWebRequest();
        }

        public bool isDone => request.isDone;
        public string error => request.error;
        public string text => request.downloadHandler.text;

        public void Dispose() => request.Dispose();

        public static string UnEscapeURL(string s) => System.Net.WebUtility.UrlDecode(s);
    }
}
