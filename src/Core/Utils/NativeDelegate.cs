using System;
using System.Collections;
using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// An object a native plugin answers by name (UnitySendMessage): its JSON answer goes to the
    /// callback once, then the object is destroyed.
    /// </summary>
    public class NativeDelegate : MonoBehaviour
    {
        private static int s_count;

        private Action<Hashtable> m_callback;

        public static NativeDelegate CreateNativeDelegate(Action<Hashtable> callback)
        {
            GameObject holder = new GameObject("NativeDelegate" + (++s_count));
            DontDestroyOnLoad(holder);
            NativeDelegate nativeDelegate = holder.AddComponent<NativeDelegate>();
            nativeDelegate.m_callback = callback;
            return nativeDelegate;
        }

        public void CallDelegateFromNative(string message)
        {
            if (m_callback != null)
            {
                m_callback(JSON.JsonDecode(message) as Hashtable);
            }
            Destroy(gameObject);
        }
    }
}
