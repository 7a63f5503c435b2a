// Stands in for Unity's UnityEngine.SceneManagement and UnityEngine.Networking (scenes are built by the host).
using UnityHost;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequest
    {
        public static string EscapeURL(string s) => WWW.EscapeURL(s);
    }
}
