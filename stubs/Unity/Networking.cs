// Stand-in for Unity's UnityWebRequest: sends through HttpClient; the caller polls isDone.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient();
        private readonly string url, method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.data);
                        if (headers.TryGetValue("Content-Type", out var type)) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                    }
                    foreach (var header in headers)
                        if (header.Key != "Content-Type") request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    var response = await client.SendAsync(request);
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null) downloadHandler.text = await response.Content.ReadAsStringAsync();
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Does nothing here; Unity's UnityWebRequest frees its native request and handlers on
        /// Dispose.
        /// </summary>
        public void Dispose() { }
    }
}
