using System;
using System.Linq;
using Facebook.Unity;

namespace Core.Facebook
{
    /// <summary>
    /// Logs in to Facebook and asks for the read permissions (profile, friends) or the publish
    /// permission (scores) a feature needs, logging in first when there is no session.
    /// </summary>
    public class FacebookAuth
    {
        public enum LoginType
        {
            LOGIN = 0,
            PERMISSION_ADD = 1
        }

        private static readonly string[] READ_PERMISSIONS = { "public_profile", "user_friends" };
        private static readonly string[] PUBLISH_PERMISSIONS = { "publish_actions" };

        public static void Login(Action onFailed, Action<LoginType> onSuccess)
        {
            CheckPermissionsOrLogin(READ_PERMISSIONS, false, onFailed, onSuccess);
        }

        /// <summary>
        /// Logs in again without asking the player anything back, for a player who logged in on an
        /// earlier launch.
        /// </summary>
        public static void TryReLogin()
        {
            Login(null, null);
        }

        public static void CheckReadPermissionsOrLogin(Action onFailed, Action<LoginType> onSuccess)
        {
            CheckPermissionsOrLogin(READ_PERMISSIONS, false, onFailed, onSuccess);
        }

        public static void CheckPublishPermissionsOrLogin(Action onFailed, Action<LoginType> onSuccess)
        {
            CheckPermissionsOrLogin(PUBLISH_PERMISSIONS, true, onFailed, onSuccess);
        }

        /// <summary>
        /// A session that already has the permissions succeeds at once as PERMISSION_ADD, as does
        /// one that only had to grant more; LOGIN means the session started just now.
        /// </summary>
        private static void CheckPermissionsOrLogin(string[] permissions, bool publish, Action onFailed, Action<LoginType> onSuccess)
        {
            FacebookHelper.Init(delegate
            {
                LoginType type = FB.IsLoggedIn ? LoginType.PERMISSION_ADD : LoginType.LOGIN;
                if (HasPermissions(permissions))
                {
                    Finish(true, type, onFailed, onSuccess);
                    return;
                }
                FacebookDelegate<ILoginResult> answer = delegate (ILoginResult result)
                {
                    bool granted = string.IsNullOrEmpty(result.Error) && !result.Cancelled && HasPermissions(permissions);
                    Finish(granted, type, onFailed, onSuccess);
                };
                if (publish)
                {
                    FB.LogInWithPublishPermissions(permissions, answer);
                }
                else
                {
                    FB.LogInWithReadPermissions(permissions, answer);
                }
            });
        }

        private static bool HasPermissions(string[] permissions)
        {
            AccessToken token = AccessToken.CurrentAccessToken;
            return FB.IsLoggedIn && token != null && permissions.All(p => token.Permissions.Contains(p));
        }

        private static void Finish(bool granted, LoginType type, Action onFailed, Action<LoginType> onSuccess)
        {
            if (granted && onSuccess != null)
            {
                onSuccess(type);
            }
            else if (!granted && onFailed != null)
            {
                onFailed();
            }
        }
    }
}
