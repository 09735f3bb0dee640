// Plain stand-in for UnityWebRequest and WWWForm, with real HTTP. The setting UNITY_WEB_BASE (such
// as http://127.0.0.1:8080) replaces the scheme and host of every request, so that the addresses
// written in the scripts reach a local stand-in and nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class WWWForm
    {
        readonly List<string> fields = new List<string>();

        public void AddField(string fieldName, string value) =>
            fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value ?? ""));

        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        /// <summary>The url-encoded body, exactly as it is sent.</summary>
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Requests give up after 30 seconds in this stub, while a UnityWebRequest's default
        /// timeout of zero never gives up.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        static readonly List<Task> pending = new List<Task>();
        public static string redirectBase = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");

        readonly HttpRequestMessage request;
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }

        UnityWebRequest(HttpMethod method, string uri)
        {
            request = new HttpRequestMessage(method, Redirect(uri));
        }

        static string Redirect(string uri)
        {
            if (string.IsNullOrEmpty(redirectBase)) return uri;
            var u = new Uri(uri);
            return redirectBase.TrimEnd('/') + u.PathAndQuery;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(HttpMethod.Get, uri);

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(HttpMethod.Post, uri);
            r.request.Content = new ByteArrayContent(formData.data);
            r.request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
            return r;
        }

        /// <summary>
        /// A header that .NET holds on the content, such as Content-Type, is dropped without notice
        /// here, where Unity sends it.
        /// </summary>
        public void SetRequestHeader(string name, string value) => request.Headers.TryAddWithoutValidation(name, value);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { task = Send() };
            lock (pending) pending.Add(op.task);
            return op;
        }

        async Task Send()
        {
            try
            {
                using (var response = await client.SendAsync(request))
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        isHttpError = true;
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
        }

        /// <summary>Fast mode: the frame waits for the requests in flight, as a zero-latency network.</summary>
        internal static void WaitForPending()
        {
            Task[] tasks;
            lock (pending)
            {
                tasks = pending.ToArray();
                pending.Clear();
            }
            Task.WaitAll(tasks, TimeSpan.FromSeconds(30));
        }

        public void Dispose() => request.Dispose();
    }
}
