using UnityEngine;

namespace Core.Utils
{
    public class NativeShare
    {
        public static void PostUrl(string url, string message)
        {
            #if UNITY_IOS
            IOSNativeXShare.postUrl(url, message);
            #else
            AndroidNativeShare.PostUrl(url, message);
            #endif
        }
        
        public static void PostImage(string url, Texture2D image)
        {
            var bytes = image.EncodeToJPG();
#if UNITY_IOS
            IOSNativeXShare.postImage(url, bytes);
#else
            AndroidNativeShare.PostImage(url, bytes);
#endif
        }
    }
}
