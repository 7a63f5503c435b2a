// Stands in for the AppsFlyer SDK for Unity: it keeps the key and app id, records the in-app events
// tracked, and on the frame after init sends the install's conversion data to the callbacks object
// by method name, as the native SDK does with UnitySendMessage. No campaign led to this install,
// so AppsFlyer reports it as organic.
using System.Collections.Generic;
using UnityEngine;

public static class AFInAppEvents
{
    public const string PURCHASE = "af_purchase";
    public const string REVENUE = "af_revenue";
    public const string CURRENCY = "af_currency";
    public const string CONTENT_ID = "af_content_id";
}

public class AppsFlyer
{
    // What the SDK would have sent to AppsFlyer's servers: each event with its values.
    public static readonly List<KeyValuePair<string, Dictionary<string, string>>> TrackedEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();

    private static string s_devKey;
    private static string s_appId;

    public static void setAppsFlyerKey(string key)
    {
        s_devKey = key;
    }

    public static void setAppID(string appId)
    {
        s_appId = appId;
    }

    public static void init(string devKey, string callbackObject)
    {
        s_devKey = devKey;
        GameObject holder = new GameObject("AppsFlyer");
        Object.DontDestroyOnLoad(holder);
        holder.AddComponent<AppsFlyerConversion>().m_callbackObject = callbackObject;
    }

    public static void trackRichEvent(string eventName, Dictionary<string, string> eventValues)
    {
        TrackedEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(eventName, new Dictionary<string, string>(eventValues)));
    }
}

internal class AppsFlyerConversion : MonoBehaviour
{
    internal string m_callbackObject;
    private int m_frame = Time.frameCount;

    private void Update()
    {
        if (Time.frameCount == m_frame)
        {
            return;
        }
        GameObject callbacks = GameObject.Find(m_callbackObject);
        if (callbacks != null)
        {
            callbacks.SendMessage("didReceiveConversionData", "{\"af_status\":\"Organic\",\"af_message\":\"organic install\"}");
        }
        Destroy(gameObject);
    }
}
