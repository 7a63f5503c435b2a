// Stands in for Unity's WWW (over HttpClient) and its Android bridge (AndroidJavaClass/AndroidJavaObject, recording the calls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using UnityHost;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction
    {
        private static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Task<(byte[] body, string error, Dictionary<string, string> headers)> m_task;
        private Texture2D m_texture;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            m_task = Fetch(url, postData, headers);
        }

        private static async Task<(byte[], string, Dictionary<string, string>)> Fetch(string url, byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
                if (postData != null)
                {
                    request.Content = new ByteArrayContent(postData);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
                }
                if (headers != null)
                    foreach (var h in headers)
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                        {
                            request.Content.Headers.Remove(h.Key);
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                using HttpResponseMessage response = await s_client.SendAsync(request).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key.ToUpperInvariant()).ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value));
                string error = response.IsSuccessStatusCode ? null : $"{(int)response.StatusCode} {response.ReasonPhrase}";
                return (body, error, responseHeaders);
            }
            catch (Exception ex)
            {
                return (new byte[0], ex.InnerException?.Message ?? ex.Message, new Dictionary<string, string>());
            }
        }

        public bool isDone => m_task.IsCompleted;
        public override bool keepWaiting => !isDone;
        private (byte[] body, string error, Dictionary<string, string> headers) Result => m_task.Result;
        private byte[] bytes => isDone ? Result.body : new byte[0];
        public string text => isDone ? System.Text.Encoding.UTF8.GetString(Result.body) : "";
        public string error => isDone ? Result.error : null;

        // Pixels are not decoded: a PNG gives a blank texture of its size, anything else (or a failed fetch) a small blank one.
        public Texture2D texture
        {
            get
            {
                if (m_texture != null) return m_texture;
                byte[] b = bytes;
                bool png = error == null && b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
                int w = png ? (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19] : 8, h = png ? (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23] : 8;
                return m_texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            }
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
    }

    // Records each native call it is given (Engine.AndroidCalls); a field asked for answers an object standing for it.
    public class AndroidJavaObject
    {
        private readonly string m_className;

        internal AndroidJavaObject(string className) { m_className = className; }

        public void CallStatic(string methodName, params object[] args) => Record(methodName, args);
        /// <summary>
        /// No Java code runs: the call is only recorded and default(T) comes back, where Unity
        /// would invoke the method and return its result.
        /// </summary>
        public T Call<T>(string methodName, params object[] args) { Record(methodName, args); return default; }

        private void Record(string methodName, object[] args) =>
            Engine.AndroidCalls.Add($"{m_className}.{methodName}({string.Join(", ", args.Select(a => a?.ToString() ?? "null"))})");

        public T GetStatic<T>(string fieldName) =>
            typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(m_className + "." + fieldName) : default;
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
