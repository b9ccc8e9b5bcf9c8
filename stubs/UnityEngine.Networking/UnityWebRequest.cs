// Stand-in for UnityEngine.Networking (UnityWebRequest, WWWForm): the stand-in has no network, so every request
// completes on the next frame with a connection error and an empty response.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Form fields of a POST request, kept as given.</summary>
    public class WWWForm
    {
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public void AddField(string fieldName, string value) => fields[fieldName] = value;

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) => fields[fieldName] = contents;
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text => string.Empty;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST") { form = formData };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public WWWForm form { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Sends nothing: the request fails as an unreachable host would.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.completed += _ =>
            {
                if (isDone) return;
                isDone = true;
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (no network in the stand-in)";
            };
            return operation;
        }

        public void Abort()
        {
            if (isDone) return;
            isDone = true;
            result = Result.ConnectionError;
            error = "Request aborted";
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose frees the request's native resources
        /// and its handlers.
        /// </summary>
        public void Dispose() { }
    }
}
