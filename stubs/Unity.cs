/*
 * Stand-in for Unity's AsyncOperation and UnityWebRequest: only the members the add-on and its host
 * call. SendWebRequest really sends the request over HTTP and completes the operation when the
 * answer has arrived, or when sending failed.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private readonly object _gate = new object();
        private Action<AsyncOperation> _completed;
        private bool _done;

        /// <summary>
        /// A handler added after the operation has finished is called at once.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                lock (_gate)
                {
                    if (!_done) { _completed += value; return; }
                }
                value(this);
            }
            remove { lock (_gate) _completed -= value; }
        }

        protected void Complete()
        {
            Action<AsyncOperation> handlers;
            lock (_gate)
            {
                _done = true;
                handlers = _completed;
                _completed = null;
            }
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal void Finish() => Complete();
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest
    {
        private static readonly HttpClient Client = new HttpClient();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            _ = Send(operation);
            return operation;
        }

        /// <summary>
        /// Completion runs on a thread-pool thread once the exchange ends, so completed handlers
        /// run there, where Unity runs them on the main thread. Any exception is swallowed and
        /// leaves downloadHandler.text unset, with no error or result to read, which Unity's
        /// request does give.
        /// </summary>
        private async Task Send(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null) request.Content = new ByteArrayContent(uploadHandler.data);
                using (var response = await Client.SendAsync(request))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    if (downloadHandler != null) downloadHandler.text = text;
                }
            }
            catch (Exception) { }
            finally { operation.Finish(); }
        }
    }
}
