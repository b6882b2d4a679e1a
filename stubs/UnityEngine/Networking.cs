// Stand-in for Unity's web requests (not Unity's code): handed on to .NET's HttpClient, one client so that cookies persist.
using UnityEngine.Networking;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal Task task;
        public bool isDone => task.IsCompleted;
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new();
        public void AddField(string fieldName, string value) => fields.Add(new(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text = "";
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new();
        HttpRequestMessage request;
        public DownloadHandler downloadHandler = new();
        public bool isNetworkError, isHttpError;
        public string error;

        public static UnityWebRequest Get(string uri) => new() { request = new(HttpMethod.Get, uri) };

        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            new() { request = new(HttpMethod.Post, uri) { Content = new FormUrlEncodedContent(formData.fields) } };

        public AsyncOperation SendWebRequest() => new() { task = Send() };

        public void Dispose() => request.Dispose();

        async Task Send()
        {
            try
            {
                var response = await client.SendAsync(request);
                downloadHandler.text = await response.Content.ReadAsStringAsync();
                isHttpError = !response.IsSuccessStatusCode;
                if (isHttpError) error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception exception)
            {
                isNetworkError = true;
                error = exception.Message;
            }
        }
    }
}
