// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, its handlers and async operation)
// and UnityEngine.WWWForm: real HTTP through one HttpClient, run on the thread pool.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>Fields sent as application/x-www-form-urlencoded (UTF-8, spaces as '+').</summary>
    public class WWWForm
    {
        private readonly List<string> fields = new List<string>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(WebUtility.UrlEncode(fieldName) + "=" + WebUtility.UrlEncode(value));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(CultureInfo.InvariantCulture));
        }

        internal byte[] data
        {
            get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        /// <summary>
        /// The shared HttpClient keeps its default 100-second timeout, so a slower request ends as
        /// ConnectionError, while Unity's default timeout of zero sets no limit.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly string url;
        private readonly string method;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }

        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST);
            request.uploadHandler = new UploadHandlerRaw(form.data);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            return request;
        }

        /// <summary>URL-escapes as Unity does (spaces become '+').</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            // The request runs as a thread-pool task, so result and the handler's data are written
            // from a pool thread, unlike Unity, where requests complete on the main thread.
            Task.Run(() => Send(operation));
            return operation;
        }

        public void Dispose()
        {
            cancel.Cancel();
        }

        private async Task Send(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                }
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using HttpResponseMessage response = await client.SendAsync(message, cancel.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                string handlerError = downloadHandler?.Receive(body);
                if (!response.IsSuccessStatusCode)
                {
                    result = Result.ProtocolError;
                }
                else if (handlerError != null)
                {
                    result = Result.DataProcessingError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            finally
            {
                operation.Finish();
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }

        public string text
        {
            get { return data == null ? null : Encoding.UTF8.GetString(data); }
        }

        /// <summary>Keeps the body; returns an error text when the handler cannot use it.</summary>
        internal virtual string Receive(byte[] body)
        {
            data = body;
            return null;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Reads the size of a received PNG into a Texture2D.</summary>
    public class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D texture;

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerTexture)?.texture;
        }

        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            // Only PNG headers are read, so a JPEG body, which Unity would decode, ends as
            // DataProcessingError here.
            texture = Texture2D.FromPng(body);
            return texture == null ? "Failed to decode texture (not a PNG)" : null;
        }
    }
}
