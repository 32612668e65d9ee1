// Stand-in for UnityEngine.Networking's UnityWebRequest and its handlers (Unity can't be had here): the request
// really goes out through HttpClient; the operation SendWebRequest returns is done when the answer is in.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        /// <summary>
        /// This stub always decodes the data as UTF-8. Unity's handler uses the charset the
        /// response names and falls back to UTF-8.
        /// </summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new HttpClient();
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            _ = Send(op);
            return op;
        }

        private async Task Send(UnityWebRequestAsyncOperation op)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null) request.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var h in _headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using (var response = await Http.SendAsync(request))
                {
                    responseCode = (long)response.StatusCode;
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    if (downloadHandler != null) downloadHandler.data = body;
                    bool ok = response.IsSuccessStatusCode;
                    Finish(op, ok ? Result.Success : Result.ProtocolError, ok ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}");
                }
            }
            catch (Exception e)
            {
                Finish(op, Result.ConnectionError, e.Message);
            }
        }

        private void Finish(UnityWebRequestAsyncOperation op, Result r, string err)
        {
            result = r;
            error = err;
            op.isDone = true;
        }

        /// <summary>
        /// Unlike Unity's Dispose, this does not abort a request still in flight. The send carries
        /// on and can still fill the download handler and the result.
        /// </summary>
        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
