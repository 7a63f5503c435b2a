// Stands in for the Facebook SDK for Unity (Facebook.Unity). Init succeeds at once; a login logs in
// the local user (the account running the process) and grants the permissions asked for; the
// Graph calls the game makes are answered from what was posted to this stand-in (scores, kept in
// memory); the share and app-invite dialogs complete as if the user sent them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace Facebook.Unity
{
    /// <summary>
    /// Each callback in this stub runs before the call that takes it returns, while the Facebook
    /// SDK answers Init, logins, dialogs and Graph requests asynchronously.
    /// </summary>
    public delegate void InitDelegate();

    public delegate void HideUnityDelegate(bool isUnityShown);

    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET, POST, DELETE }

    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
        string RawResult { get; }
        bool Cancelled { get; }
    }

    public interface IGraphResult : IResult
    {
        Texture2D Texture { get; }
    }

    public interface ILoginResult : IResult
    {
        AccessToken AccessToken { get; }
    }

    public interface IAppInviteResult : IResult { }

    public interface IShareResult : IResult
    {
        string PostId { get; }
    }

    internal class Result : IGraphResult, ILoginResult, IAppInviteResult, IShareResult
    {
        public string Error { get; private set; }
        public IDictionary<string, object> ResultDictionary { get; private set; }
        public string RawResult { get; private set; }
        /// <summary>
        /// Always false here; the Facebook SDK sets it when the user closes a login or share dialog
        /// without finishing it.
        /// </summary>
        public bool Cancelled { get { return false; } }
        /// <summary>
        /// Always null here; the Facebook SDK fills it when a Graph request returns an image.
        /// </summary>
        public Texture2D Texture { get { return null; } }
        public AccessToken AccessToken { get { return AccessToken.CurrentAccessToken; } }
        public string PostId { get { return ResultDictionary != null && ResultDictionary.ContainsKey("postId") ? (string)ResultDictionary["postId"] : null; } }

        public Result(Dictionary<string, object> answer)
        {
            ResultDictionary = answer;
            RawResult = JsonSerializer.Serialize(answer);
        }

        public static Result Failure(string message)
        {
            Result result = new Result(new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", message } } } });
            result.Error = message;
            return result;
        }
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }

        public string TokenString { get; internal set; }
        public DateTime ExpirationTime { get; internal set; }
        public IEnumerable<string> Permissions { get; internal set; }
        public string UserId { get; internal set; }
    }

    public static class FB
    {
        private static readonly Dictionary<string, int> s_scores = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>();
        private static int s_posts;
        // The silhouette's file is not shipped with the stand-in, so fetching it gives a blank texture.
        private const string SilhouetteUrl = "file:///facebook/silhouette.jpg";

        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }

        /// <summary>
        /// onHideUnity and authResponse are ignored in this stub.
        /// </summary>
        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            IsInitialized = true;
            if (onInitComplete != null)
            {
                onInitComplete();
            }
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            LogIn(permissions, callback);
        }

        public static void LogInWithPublishPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            LogIn(permissions, callback);
        }

        /// <summary>
        /// No login dialog is shown and every permission asked for is granted, whereas with the
        /// Facebook SDK the user may decline some of them or cancel the login.
        /// </summary>
        private static void LogIn(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
        {
            Result result;
            if (!IsInitialized)
            {
                result = Result.Failure("FB.Init() has to be called before logging in");
            }
            else
            {
                string name = Environment.UserName;
                // A stable id for the local user, made from the account name.
                string id = ((uint)name.Aggregate(17, (hash, c) => hash * 31 + c)).ToString();
                AccessToken previous = AccessToken.CurrentAccessToken;
                AccessToken.CurrentAccessToken = new AccessToken
                {
                    TokenString = Guid.NewGuid().ToString("N"),
                    ExpirationTime = DateTime.Now.AddDays(60),
                    Permissions = (previous != null ? previous.Permissions : new string[0]).Union(permissions ?? new string[0]).ToArray(),
                    UserId = id
                };
                s_names[id] = name;
                result = new Result(new Dictionary<string, object>
                {
                    { "user_id", id },
                    { "access_token", AccessToken.CurrentAccessToken.TokenString },
                    { "granted_permissions", AccessToken.CurrentAccessToken.Permissions.ToList() }
                });
            }
            if (callback != null)
            {
                callback(result);
            }
        }

        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            Result result = Answer(query.TrimStart('/').Split('?')[0].Split('/'), method, formData);
            if (callback != null)
            {
                callback(result);
            }
        }

        private static Result Answer(string[] path, HttpMethod method, IDictionary<string, string> formData)
        {
            AccessToken token = AccessToken.CurrentAccessToken;
            if (token == null)
            {
                return Result.Failure("An active access token must be used to query information about the current user.");
            }
            string node = path[0] == "me" ? token.UserId : path[0];
            string edge = path.Length > 1 ? path[1] : "";
            if (edge == "scores" && method == HttpMethod.POST && path[0] == "me")
            {
                int score;
                if (!token.Permissions.Contains("publish_actions"))
                {
                    return Result.Failure("(#200) Requires extended permission: publish_actions");
                }
                if (formData == null || !formData.ContainsKey("score") || !int.TryParse(formData["score"], out score))
                {
                    return Result.Failure("(#100) Param score must be an integer");
                }
                s_scores[node] = score;
                return new Result(new Dictionary<string, object> { { "success", true } });
            }
            if (edge == "scores" && method == HttpMethod.GET && (path[0] == "me" || path[0] == "app"))
            {
                List<object> entries = s_scores.Where(s => path[0] == "app" || s.Key == node).OrderByDescending(s => s.Value)
                    .Select(s => (object)new Dictionary<string, object>
                    {
                        { "score", s.Value },
                        { "user", new Dictionary<string, object> { { "id", s.Key }, { "name", s_names[s.Key] } } }
                    }).ToList();
                return new Result(new Dictionary<string, object> { { "data", entries } });
            }
            if (edge == "picture" && method == HttpMethod.GET && s_names.ContainsKey(node))
            {
                // No one has uploaded a picture here, so Graph answers with its default silhouette.
                return new Result(new Dictionary<string, object>
                {
                    { "data", new Dictionary<string, object> { { "height", 100 }, { "width", 100 }, { "is_silhouette", true }, { "url", SilhouetteUrl } } }
                });
            }
            return Result.Failure("(#803) Some of the aliases you requested do not exist: " + string.Join("/", path));
        }

        /// <summary>
        /// All arguments but the callback are ignored, and no share dialog appears.
        /// </summary>
        public static void ShareLink(Uri contentURL = null, string contentTitle = "", string contentDescription = "", Uri photoURL = null, FacebookDelegate<IShareResult> callback = null)
        {
            Result result = IsInitialized
                ? new Result(new Dictionary<string, object> { { "postId", (++s_posts).ToString() } })
                : Result.Failure("FB.Init() has to be called before sharing");
            if (callback != null)
            {
                callback(result);
            }
        }

        public sealed class Mobile
        {
            /// <summary>
            /// The link and image arguments are ignored, and no invite dialog appears.
            /// </summary>
            public static void AppInvite(Uri appLinkUrl, Uri previewImageUrl = null, FacebookDelegate<IAppInviteResult> callback = null)
            {
                Result result = IsInitialized
                    ? new Result(new Dictionary<string, object> { { "didComplete", true } })
                    : Result.Failure("FB.Init() has to be called before inviting");
                if (callback != null)
                {
                    callback(result);
                }
            }
        }
    }
}
