using System.Collections;
using Core.Debugging;
using Core.Utils;
using UnityEngine;

namespace Core.Localisation
{
    /// <summary>
    /// The game's texts by key, read once from the Texts resource (a JSON object of key to text).
    /// A key with no text comes back as itself.
    /// </summary>
    public static class TextManager
    {
        private const string TEXTS_RESOURCE = "Texts";

        private static Hashtable s_texts;

        public static string Get(string key)
        {
            if (s_texts == null)
            {
                TextAsset asset = Resources.Load<TextAsset>(TEXTS_RESOURCE);
                s_texts = (asset != null ? JSON.JsonDecode(asset.text) as Hashtable : null) ?? new Hashtable();
            }

            if (key == null)
            {
                return string.Empty;
            }

            string text = s_texts[key] as string;
            if (text == null)
            {
                Debugger.Log("No text for key " + key, (int)SharedSystems.Systems.TEXT_MANAGER);
                return key;
            }

            return text;
        }
    }
}
