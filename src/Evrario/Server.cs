/*
 * Sends queued game-server requests one at a time from a single coroutine, posting each JSON body
 * with the stored player credentials as headers. QueueRequest may first answer from a PlayerPrefs
 * cache keyed by the body, drops waiting requests of the same group, and starts the coroutine if
 * none runs. Each answer reaches Succeed or Fail, which refresh the cache or add the body to a
 * retry list that Init resends at the next start. AuthDetails keeps the player's id and token in
 * PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Core.Utils;
using Core.Debugging;

namespace Evrario
{
    /// <summary>
    /// The player's credentials on the game server, kept across runs in PlayerPrefs.
    /// </summary>
    public class AuthDetails
    {
        private const string PLAYER_ID_KEY = "evrario_auth_player_id";
        private const string TOKEN_KEY = "evrario_auth_token";

        public string authPlayerId;
        public string authToken;
        public string authGameEditionVersion = Application.version;

        /// <summary>
        /// GetString gives an empty string for a key never saved, so a new player has an empty id
        /// and Server leaves the auth headers out.
        /// </summary>
        public AuthDetails()
        {
            authPlayerId = PlayerPrefs.GetString(PLAYER_ID_KEY);
            authToken = PlayerPrefs.GetString(TOKEN_KEY);
        }

        /// <summary>
        /// Does nothing unless the answer holds an auth table; a value in it that is missing or not
        /// a string becomes null.
        /// </summary>
        public void SaveAuth(ResponseObjectHandler response)
        {
            Hashtable auth = response.data["auth"] as Hashtable;
            if (auth == null)
            {
                return;
            }

            authPlayerId = auth["auth_player_id"] as string;
            authToken = auth["auth_token"] as string;
            PlayerPrefs.SetString(PLAYER_ID_KEY, authPlayerId);
            PlayerPrefs.SetString(TOKEN_KEY, authToken);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Sends requests to the game server one at a time, in the order queued, and answers their
    /// callbacks on the main thread. The server URL comes from the EVRARIO_SERVER_URL setting.
    /// </summary>
    public class Server : MonoSingleton<Server>
    {
        private const string SERVER_URL_SETTING = "EVRARIO_SERVER_URL";
        private const string RETRY_KEY = "evrario_retry_requests";
        private const string CACHE_KEY = "evrario_cache";

        /// <summary>
        /// The body is both what is posted and the cache key; requests rebuilt from the retry list
        /// carry only the body and the retry flag.
        /// </summary>
        private class QueuedRequest
        {
            public string body;
            public string endpoint;
            public string groupId;
            public bool cacheToDisk;
            public bool retryFromDisk;
            public string[] cacheDependencies;
            public Action<Hashtable> errorCallback;
            public Action<ResponseObjectHandler> successCallback;
        }

        private List<QueuedRequest> m_queue = new List<QueuedRequest>();
        private bool m_sending = false;
        private AuthDetails m_authDetails;
        private Hashtable m_cache;

        public AuthDetails AuthDetails
        {
            get
            {
                if (m_authDetails == null)
                {
                    m_authDetails = new AuthDetails();
                }
                return m_authDetails;
            }
        }

        protected override void Init()
        {
            // Requests that could not reach the server in an earlier run go first.
            ArrayList retries = Decode(PlayerPrefs.GetString(RETRY_KEY)) as ArrayList;
            // The list is cleared before resending, so a body that fails again survives only if
            // Fail adds it back.
            PlayerPrefs.DeleteKey(RETRY_KEY);
            if (retries != null && retries.Count > 0)
            {
                foreach (string body in retries)
                {
                    m_queue.Add(new QueuedRequest { body = body, retryFromDisk = true });
                }
                // SendQueue sets m_sending before its first yield, so a request queued later joins
                // this loop instead of starting another.
                StartCoroutine(SendQueue());
            }
        }

        public void QueueRequest(Request request, string requestGroupId, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback, Action<ResponseObjectHandler> cacheCallback, long cacheTimeOut = 0, string[] cacheDependencies = null)
        {
            string body = JSON.JsonEncode(request.ToHashtable());

            // A cached answer goes to cacheCallback before the request is queued, so the caller
            // sees stored data first and the fresh answer later through successCallback.
            if (request.cacheToDisk && cacheCallback != null)
            {
                Hashtable cached = Cache[body] as Hashtable;
                // cacheTimeOut is in seconds: 60 accepts an entry under 60000 ms old; 0 or less
                // never expires.
                if (cached != null && (cacheTimeOut <= 0 || Now() - Convert.ToInt64(cached["time"]) < cacheTimeOut * 1000))
                {
                    cacheCallback(new ResponseObjectHandler((Hashtable)cached["data"]));
                }
            }

            if (!string.IsNullOrEmpty(requestGroupId))
            {
                // The request in flight is already off the queue, so only waiting ones of the
                // group are dropped; a null or empty group replaces nothing.
                m_queue.RemoveAll(queued => queued.groupId == requestGroupId);
            }

            m_queue.Add(new QueuedRequest
            {
                body = body,
                endpoint = request.endpoint,
                groupId = requestGroupId,
                cacheToDisk = request.cacheToDisk,
                retryFromDisk = request.retryRequestFromDisk,
                cacheDependencies = cacheDependencies,
                errorCallback = errorCallback,
                successCallback = successCallback
            });

            if (!m_sending)
            {
                StartCoroutine(SendQueue());
            }
        }

        private IEnumerator SendQueue()
        {
            m_sending = true;
            while (m_queue.Count > 0)
            {
                QueuedRequest queued = m_queue[0];
                m_queue.RemoveAt(0);

                // Read for each request; when unset, the request fails with code 0, which Fail
                // treats like no answer.
                string url = Environment.GetEnvironmentVariable(SERVER_URL_SETTING);
                if (string.IsNullOrEmpty(url))
                {
                    Fail(queued, 0, SERVER_URL_SETTING + " is not set");
                    continue;
                }

                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers["Content-Type"] = "application/json";
                // Auth headers go only once a player id is known; the edition version goes with
                // every request.
                if (!string.IsNullOrEmpty(AuthDetails.authPlayerId))
                {
                    headers["Auth-Player-Id"] = AuthDetails.authPlayerId;
                    headers["Auth-Token"] = AuthDetails.authToken;
                }
                headers["Game-Edition-Version"] = AuthDetails.authGameEditionVersion;

                WWW www = new WWW(url, Encoding.UTF8.GetBytes(queued.body), headers);
                yield return www;

                Hashtable answer = Decode(www.text) as Hashtable;
                // Success needs no transport error and an answer that decodes to a JSON object.
                if (string.IsNullOrEmpty(www.error) && answer != null)
                {
                    Succeed(queued, answer);
                }
                else if (answer != null && answer.ContainsKey("code"))
                {
                    Fail(queued, Convert.ToInt32(answer["code"]), answer["status"] as string);
                }
                else
                {
                    // Here the code comes from the WWW error: "503 Service Unavailable" gives 503,
                    // while an error without a leading number, or a bad body with no error, gives
                    // 0.
                    Fail(queued, ParseStatusCode(www.error), string.IsNullOrEmpty(www.error) ? "bad answer" : www.error);
                }
            }
            m_sending = false;
        }

        private void Succeed(QueuedRequest queued, Hashtable answer)
        {
            // Dependencies alone clear stale entries, even for a request that is not cached
            // itself.
            if (queued.cacheToDisk || queued.cacheDependencies != null)
            {
                UpdateCache(queued, answer);
            }

            if (queued.successCallback != null)
            {
                // Callback exceptions are logged here; escaping, they would end SendQueue with
                // m_sending still true, and nothing more would be sent.
                try
                {
                    queued.successCallback(new ResponseObjectHandler(answer));
                }
                catch (Exception e)
                {
                    Debugger.Error(e.ToString());
                }
            }
        }

        private void Fail(QueuedRequest queued, int code, string status)
        {
            Debugger.Log("server request failed: " + code + " " + status);

            // Only requests that never got an answer are kept; the server refused the others.
            if (queued.retryFromDisk && (code == 0 || code >= 500))
            {
                // Code 503 or 0 keeps the body, 404 does not; it is appended to the list already
                // on disk.
                ArrayList retries = Decode(PlayerPrefs.GetString(RETRY_KEY)) as ArrayList ?? new ArrayList();
                retries.Add(queued.body);
                PlayerPrefs.SetString(RETRY_KEY, JSON.JsonEncode(retries));
            }

            if (queued.errorCallback != null)
            {
                Hashtable error = new Hashtable();
                error.Add("code", code);
                error.Add("status", status);
                try
                {
                    queued.errorCallback(error);
                }
                catch (Exception e)
                {
                    Debugger.Error(e.ToString());
                }
            }
        }

        private Hashtable Cache
        {
            get
            {
                if (m_cache == null)
                {
                    // Loaded from PlayerPrefs on first use; a missing or non-object value starts
                    // an empty cache.
                    m_cache = Decode(PlayerPrefs.GetString(CACHE_KEY)) as Hashtable ?? new Hashtable();
                }
                return m_cache;
            }
        }

        private void UpdateCache(QueuedRequest queued, Hashtable answer)
        {
            // Cached answers from the endpoints this one depends on are out of date now.
            if (queued.cacheDependencies != null)
            {
                // Keys are copied first because removing from the Hashtable while enumerating its
                // Keys would throw.
                foreach (object key in new ArrayList(Cache.Keys))
                {
                    if (Array.IndexOf(queued.cacheDependencies, ((Hashtable)Cache[key])["endpoint"]) >= 0)
                    {
                        Cache.Remove(key);
                    }
                }
            }

            if (queued.cacheToDisk)
            {
                Hashtable cached = new Hashtable();
                cached.Add("time", Now());
                cached.Add("endpoint", queued.endpoint);
                cached.Add("data", answer);
                // Keyed by the whole body, so the same endpoint with different args gets its own
                // entry; time is in Unix milliseconds for the expiry check.
                Cache[queued.body] = cached;
            }
            PlayerPrefs.SetString(CACHE_KEY, JSON.JsonEncode(Cache));
        }

        private static object Decode(string text)
        {
            return string.IsNullOrEmpty(text) ? null : JSON.JsonDecode(text);
        }

        private static int ParseStatusCode(string error)
        {
            // WWW errors start with the HTTP status, as "404 Not Found".
            int code = 0;
            if (!string.IsNullOrEmpty(error))
            {
                int.TryParse(error.Split(' ')[0], out code);
            }
            return code;
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
