// Stand-in for UnityEngine.Networking: real HTTP through HttpClient; the request is done when the response is read.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture
        {
            get
            {
                Texture2D t = new Texture2D(2, 2);
                t.LoadImage(data);
                return t;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());

        public static string EscapeURL(string s) => Uri.EscapeDataString(s).Replace("%20", "+");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task task = Send();
            return new UnityWebRequestAsyncOperation { done = () => task.IsCompleted };
        }

        async Task Send()
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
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
        /// Dispose does nothing in this stub; Unity's UnityWebRequest.Dispose releases the
        /// request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }
}
