// Stands in for the game's backend (the maker's "Evrario" game server): a small HTTP server on
// 127.0.0.1 that keeps players, their saves and the analytics events in memory. Every request is
// a POST of one JSON object {method, endpoint, uriObject, action, args, payload}, with the
// player's credentials in the Auth-Player-Id and Auth-Token headers. Every answer is a JSON object
// with "code" and "status" (the HTTP status), and "hits" (the documents) and "auth" where the call
// has them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
    public class BackendServer
    {
        private class RequestError : Exception
        {
            public int code;
            public RequestError(int code, string status) : base(status) { this.code = code; }
        }

        private HttpListener m_listener;
        private Thread m_thread;
        private readonly object m_lock = new object();
        private readonly Dictionary<string, JsonObject> m_players = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, string> m_tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, JsonObject> m_saves = new Dictionary<string, JsonObject>();
        private readonly List<JsonObject> m_events = new List<JsonObject>();
        private readonly List<JsonObject> m_requests = new List<JsonObject>();

        public string Url { get; private set; }

        // When set before Start, what the server holds is read from this file and written back
        // after every call, so a host's next run finds its players again.
        public string DataFile { get; set; }

        // Copies of what the server holds and received, for tests.
        public List<JsonObject> Players { get { lock (m_lock) return m_players.Values.Select(Copy).ToList(); } }
        public Dictionary<string, JsonObject> Saves { get { lock (m_lock) return m_saves.ToDictionary(s => s.Key, s => Copy(s.Value)); } }
        public List<JsonObject> AnalyticsEvents { get { lock (m_lock) return m_events.Select(Copy).ToList(); } }
        public List<JsonObject> Requests { get { lock (m_lock) return m_requests.Select(Copy).ToList(); } }

        public JsonObject GetPlayer(string playerId)
        {
            lock (m_lock) return m_players.TryGetValue(playerId, out JsonObject player) ? Copy(player) : null;
        }

        // Changes a player's save on the server side, as another device would.
        public void SetSave(string playerId, JsonObject data)
        {
            lock (m_lock)
            {
                m_saves[playerId] = Copy(data);
                // Kept in the data file too, so a restart's server finds it as it would the game's own saves.
                if (DataFile != null) File.WriteAllText(DataFile, Snapshot().ToJsonString());
            }
        }

        public void Start(int port = 0)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            if (DataFile != null && File.Exists(DataFile))
            {
                Load(JsonNode.Parse(File.ReadAllText(DataFile)).AsObject());
            }
            Url = "http://127.0.0.1:" + port + "/";
            m_listener = new HttpListener();
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            m_thread = new Thread(Listen) { IsBackground = true, Name = "BackendServer" };
            m_thread.Start();
        }

        public void Stop()
        {
            if (m_listener != null)
            {
                m_listener.Close();
                m_thread.Join();
                m_listener = null;
            }
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            JsonObject reply;
            int code = 200;
            string status = "ok";
            try
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JsonObject request = JsonNode.Parse(text) as JsonObject;
                if (request == null)
                {
                    throw new RequestError(400, "the request is not a JSON object");
                }
                string playerId = context.Request.Headers["Auth-Player-Id"];
                string token = context.Request.Headers["Auth-Token"];
                lock (m_lock)
                {
                    JsonObject received = Copy(request);
                    received["authPlayerId"] = playerId;
                    m_requests.Add(received);
                    string authed = playerId != null && m_tokens.TryGetValue(playerId, out string known) && known == token ? playerId : null;
                    reply = Handle(request, authed);
                    if (DataFile != null)
                    {
                        File.WriteAllText(DataFile, Snapshot().ToJsonString());
                    }
                }
            }
            catch (RequestError e)
            {
                reply = new JsonObject();
                code = e.code;
                status = e.Message;
            }
            catch (Exception e)
            {
                reply = new JsonObject();
                code = 400;
                status = e.Message;
            }

            reply["code"] = code;
            reply["status"] = status;
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            try
            {
                context.Response.StatusCode = code;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        private JsonObject Handle(JsonObject request, string authed)
        {
            string method = Text(request["method"]);
            string endpoint = Text(request["endpoint"]);
            string uriObject = Text(request["uriObject"]);
            string action = Text(request["action"]);
            JsonObject args = request["args"] as JsonObject ?? new JsonObject();
            JsonObject payload = request["payload"] as JsonObject ?? new JsonObject();

            switch (endpoint + " " + method + " " + action)
            {
                case "users POST ":
                    return CreatePlayer(Text(payload["locale"]));
                case "users GET ":
                    RequireAuth(authed, null);
                    JsonArray ids = args["player_ids"] as JsonArray ?? new JsonArray();
                    return Hits(ids.Select(id => Text(id)).Where(m_players.ContainsKey).Select(id => (JsonNode)Copy(m_players[id])));
                case "users PUT ":
                    RequireAuth(authed, uriObject);
                    return UpdatePlayer(m_players[uriObject], args);
                case "users POST facebook-authenticate":
                    RequireAuth(authed, Text(payload["auth_player_id"]));
                    return FacebookAuthenticate(m_players[authed], payload);
                case "analytics_events POST new_game_installation":
                    JsonObject install = Copy(payload);
                    install["anonymous"] = true;
                    m_events.Add(install);
                    return new JsonObject();
                case "analytics_events POST ":
                    RequireAuth(authed, null);
                    foreach (JsonNode analyticsEvent in args["events"] as JsonArray ?? new JsonArray())
                    {
                        JsonObject stored = Copy((JsonObject)analyticsEvent);
                        stored["player_id"] = authed;
                        m_events.Add(stored);
                    }
                    return new JsonObject();
                case "saves GET ":
                    RequireAuth(authed, uriObject);
                    return m_saves.TryGetValue(uriObject, out JsonObject save) ? Hits(new JsonNode[] { SaveDocument(uriObject, save) }) : Hits(new JsonNode[0]);
                case "saves PUT ":
                    RequireAuth(authed, uriObject);
                    m_saves[uriObject] = Copy(args["data"] as JsonObject ?? throw new RequestError(400, "no save data"));
                    return Hits(new JsonNode[] { SaveDocument(uriObject, m_saves[uriObject]) });
            }
            throw new RequestError(404, "no such call: " + method + " " + endpoint + " " + action);
        }

        private JsonObject Snapshot()
        {
            return new JsonObject
            {
                ["players"] = new JsonArray(m_players.Values.Select(p => (JsonNode)Copy(p)).ToArray()),
                ["tokens"] = new JsonObject(m_tokens.Select(t => new KeyValuePair<string, JsonNode>(t.Key, t.Value))),
                ["saves"] = new JsonObject(m_saves.Select(s => new KeyValuePair<string, JsonNode>(s.Key, Copy(s.Value)))),
                ["events"] = new JsonArray(m_events.Select(e => (JsonNode)Copy(e)).ToArray())
            };
        }

        private void Load(JsonObject data)
        {
            foreach (JsonNode player in data["players"].AsArray())
            {
                m_players[Text(player["id"])] = Copy(player.AsObject());
            }
            foreach (KeyValuePair<string, JsonNode> token in data["tokens"].AsObject())
            {
                m_tokens[token.Key] = Text(token.Value);
            }
            foreach (KeyValuePair<string, JsonNode> save in data["saves"].AsObject())
            {
                m_saves[save.Key] = Copy(save.Value.AsObject());
            }
            m_events.AddRange(data["events"].AsArray().Select(e => Copy(e.AsObject())));
        }

        private JsonObject CreatePlayer(string locale)
        {
            string id = Guid.NewGuid().ToString("N");
            JsonObject player = new JsonObject
            {
                ["id"] = id,
                ["locale"] = locale,
                ["country"] = null,
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            m_players[id] = player;
            m_tokens[id] = Guid.NewGuid().ToString("N");
            return WithAuth(Hits(new JsonNode[] { Copy(player) }), id);
        }

        private JsonObject UpdatePlayer(JsonObject player, JsonObject args)
        {
            foreach (string key in new[] { "country", "name", "facebook_id", "facebook_business_token" })
            {
                if (args.ContainsKey(key))
                {
                    player[key] = Text(args[key]);
                }
            }

            // A player has no acquisition until the first is recorded; one replaces the record of
            // the same campaign (organic ones have none).
            if (args["acquisition"] is JsonObject acquisition)
            {
                JsonArray list = player["acquisition"] as JsonArray ?? (JsonArray)(player["acquisition"] = new JsonArray());
                string campaignHash = Text(acquisition["campaign_hash"]);
                JsonNode same = list.FirstOrDefault(item => Text(item["campaign_hash"]) == campaignHash && (campaignHash != null || Text(item["status"]) == Text(acquisition["status"])));
                if (same != null)
                {
                    list.Remove(same);
                }
                list.Add(Copy(acquisition));
            }
            return Hits(new JsonNode[] { Copy(player) });
        }

        private JsonObject FacebookAuthenticate(JsonObject player, JsonObject payload)
        {
            // A Facebook account already tied to another player signs this device in as that player.
            string facebookId = Text(payload["facebook_id"]);
            if (string.IsNullOrEmpty(facebookId))
            {
                throw new RequestError(400, "no facebook_id");
            }
            JsonObject owner = m_players.Values.FirstOrDefault(p => Text(p["facebook_id"]) == facebookId);
            if (owner == null)
            {
                owner = player;
                owner["facebook_id"] = facebookId;
                owner["facebook_business_token"] = Text(payload["facebook_business_token"]);
            }
            return WithAuth(Hits(new JsonNode[] { Copy(owner) }), Text(owner["id"]));
        }

        private void RequireAuth(string authed, string playerId)
        {
            if (authed == null)
            {
                throw new RequestError(401, "not authenticated");
            }
            if (playerId != null && playerId != authed)
            {
                throw new RequestError(403, "belongs to another player");
            }
            if (!m_players.ContainsKey(authed))
            {
                throw new RequestError(404, "no such player");
            }
        }

        private JsonObject WithAuth(JsonObject reply, string playerId)
        {
            reply["auth"] = new JsonObject { ["auth_player_id"] = playerId, ["auth_token"] = m_tokens[playerId] };
            return reply;
        }

        private static JsonObject SaveDocument(string playerId, JsonObject data)
        {
            return new JsonObject { ["id"] = playerId, ["data"] = Copy(data) };
        }

        private static JsonObject Hits(IEnumerable<JsonNode> hits)
        {
            return new JsonObject { ["hits"] = new JsonArray(hits.ToArray()) };
        }

        private static JsonObject Copy(JsonObject value)
        {
            return (JsonObject)value.DeepClone();
        }

        private static string Text(JsonNode node)
        {
            return node == null ? null : node.ToString();
        }
    }
}
