// A stand-in for the Unity engine, not a rebuild of it: a web request as a real HTTP GET, with only the members
// that src/ calls.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        string url;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest { url = uri };
        }

        /// <summary>
        /// The engine frees the request's native buffers here; this stand-in holds none, as its response is
        /// disposed once read.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// No connection gives isNetworkError; a status of 400 or more gives isHttpError.
        /// </summary>
        public AsyncOperation SendWebRequest()
        {
            return new AsyncOperation
            {
                task = Task.Run(async () =>
                {
                    try
                    {
                        using (var response = await client.GetAsync(url))
                        {
                            downloadHandler.text = await response.Content.ReadAsStringAsync();
                            isHttpError = (int)response.StatusCode >= 400;
                            error = isHttpError ? "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase : null;
                        }
                    }
                    catch (Exception exception)
                    {
                        isNetworkError = true;
                        error = exception.Message;
                    }
                })
            };
        }
    }
}
