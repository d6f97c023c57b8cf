// Stand-in for the Unity engine, which can't run here: only the members that ChatGPTIntegration calls.
// Debug writes to the console; UnityWebRequest sends a real HTTP request with HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private string method;
        private string url;

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public static UnityWebRequest Post(string uri, string postData)
        {
            // Unity's Post form-encodes the string, sends it as form data and attaches a
            // DownloadHandlerBuffer. This stub sends the UTF-8 bytes unchanged, with no content
            // type and no download handler, so the reply text is kept only if the caller assigns a
            // handler.
            return new UnityWebRequest { method = "POST", url = uri, uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData)) };
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Send());

        private async Task Send()
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), url);
            request.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            try
            {
                using var response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null)
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                }
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            catch (HttpRequestException ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
        }

        // The stand-in's handlers hold nothing that needs freeing.
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        private readonly Task operation;

        public UnityWebRequestAsyncOperation(Task operation)
        {
            this.operation = operation;
        }

        public bool isDone => operation.IsCompleted;
    }

    public class UploadHandlerRaw
    {
        public readonly byte[] data;

        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandlerBuffer
    {
        public string text { get; set; }
    }
}
