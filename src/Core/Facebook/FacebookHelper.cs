/*
 * Every public call goes through Init. Init runs the given action at once when the SDK is ready;
 * otherwise it queues the action and starts FB.Init a single time, then empties and runs the queue
 * when the SDK answers. Graph requests and dialogs report back through Answer, which logs a
 * failure on the Facebook channel and picks the success or failure callback.
 */
using System;
using System.Collections.Generic;
using Core.Debugging;
using Facebook.Unity;

namespace Core.Facebook
{
    /// <summary>
    /// The Facebook features the game uses: the scores leaderboard through the Graph API, app
    /// invites and link shares. The SDK is initialised on first use.
    /// </summary>
    public class FacebookHelper
    {
        private const int LEADERBOARD_SIZE = 50;

        /// <summary>
        /// Set before FB.Init is called and never cleared, so any Init call while it runs only
        /// queues its action.
        /// </summary>
        private static bool s_initStarted;
        private static Action s_onInitialised;

        /// <summary>
        /// Starts initialisation as a side effect, so a first call can answer false and a later one
        /// true.
        /// </summary>
        public static bool IsInitialized()
        {
            Init(null);
            return FB.IsInitialized;
        }

        /// <summary>
        /// Checks FB.IsInitialized first so the login state is not read from an SDK that is not
        /// ready; unlike IsInitialized it starts nothing.
        /// </summary>
        public static bool IsLoggedIn()
        {
            return FB.IsInitialized && FB.IsLoggedIn;
        }

        public static void Init(Action onInitialised)
        {
            if (FB.IsInitialized)
            {
                if (onInitialised != null)
                {
                    onInitialised();
                }
                return;
            }
            // Queued before the started check so callers arriving while FB.Init runs are also run;
            // adding null leaves the queue as it was.
            s_onInitialised += onInitialised;
            if (!s_initStarted)
            {
                s_initStarted = true;
                FB.Init(delegate
                {
                    // Taken and cleared before running, so each queued action runs once.
                    Action waiting = s_onInitialised;
                    s_onInitialised = null;
                    if (waiting != null)
                    {
                        waiting();
                    }
                });
            }
        }

        /// <summary>
        /// Answers the raw Graph JSON of the app's scores for the player and friends, highest first.
        /// </summary>
        public static void GetLeaderboard(Action<string> onSuccess, Action onFailed)
        {
            Init(() => FB.API("/app/scores?fields=score,user&limit=" + LEADERBOARD_SIZE, HttpMethod.GET, result => Answer(result, onSuccess, onFailed)));
        }

        public static void GetMyLeaderboardScore(Action<string> onSuccess, Action onFailed)
        {
            Init(() => FB.API("/me/scores", HttpMethod.GET, result => Answer(result, onSuccess, onFailed)));
        }

        /// <summary>
        /// The callback runs once the post is answered, whether or not the score was stored.
        /// </summary>
        public static void PostLeaderboardScore(int score, Action onPosted)
        {
            Dictionary<string, string> formData = new Dictionary<string, string> { { "score", score.ToString() } };
            // onPosted goes in as Answer's onAnswered, which runs after either outcome.
            Init(() => FB.API("/me/scores", HttpMethod.POST, result => Answer(result, null, null, onPosted), formData));
        }

        public static void SendAppInvite(string appLinkUrl, string previewImageUrl, Action<bool> onFinished)
        {
            Uri previewImage;
            // Leaves previewImage null when the text is not an absolute URI, so the invite goes
            // without a preview; appLinkUrl must be absolute, since new Uri throws otherwise.
            Uri.TryCreate(previewImageUrl, UriKind.Absolute, out previewImage);
            Init(() => FB.Mobile.AppInvite(new Uri(appLinkUrl), previewImage, result => onFinished(Answer(result, null, null))));
        }

        public static void ShareLink(Uri link, string title, Action<bool> onFinished)
        {
            Init(() => FB.ShareLink(link, title ?? "", callback: result => onFinished(Answer(result, null, null))));
        }

        /// <summary>
        /// Success means no error text and not cancelled; the returned flag is what the dialog
        /// callers pass to onFinished.
        /// </summary>
        private static bool Answer(IResult result, Action<string> onSuccess, Action onFailed, Action onAnswered = null)
        {
            bool succeeded = string.IsNullOrEmpty(result.Error) && !result.Cancelled;
            if (!succeeded)
            {
                Debugger.Log("Facebook: " + (result.Cancelled ? "cancelled" : result.Error), Debugger.Channel.Facebook);
            }
            if (succeeded && onSuccess != null)
            {
                onSuccess(result.RawResult);
            }
            else if (!succeeded && onFailed != null)
            {
                onFailed();
            }
            if (onAnswered != null)
            {
                onAnswered();
            }
            return succeeded;
        }
    }
}
