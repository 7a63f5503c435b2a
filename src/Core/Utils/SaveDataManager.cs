/*
 * Keeps game save data in one in-memory Hashtable singleton, stored on disk as a single JSON
 * string in PlayerPrefs and synced with a server through virtual hooks. Typed getters look in the
 * table first, then in a separate PlayerPrefs key of the same name, then return the default.
 * Setters only change the table and mark it unsaved for both disk and cloud. Save writes the JSON
 * when anything has changed and calls the server hook only for an authenticated player; it also
 * runs on pause and on quit. Init loads from disk before the server, so CompareData merges server
 * data into the disk copy.
 */
using System.Collections;

using UnityEngine;
using Core.Debugging;
using System;

namespace Core.Utils
{
    /// <summary>
    /// Saved all local game data in real time
    /// </summary>
    public class SaveDataManager : MonoSingleton<SaveDataManager>
    {
        /// <summary>
        /// Set by LoadFromServer; when true, CompareData replaces local data with the server's and
        /// then resets the flag.
        /// </summary>
        protected bool m_forceKeepDataFromServer = false;

        /// <summary>
        /// Suffixes added to a key to store the low and high 32-bit halves of a long as two int
        /// entries.
        /// </summary>
        private const string LONG_KEY_A = "_A_Part";
        private const string LONG_KEY_B = "_B_Part";

        protected Hashtable m_data = new Hashtable();
        /// <summary>
        /// Dirty flags: true means the table has not changed since it was last written. SetValue
        /// clears both.
        /// </summary>
        private bool m_savedToDisk = true;
        protected bool m_savedToCloud = true;
        private string DISK_URI = "saveDataDisk";

        /// <summary>
        /// Disk loads first so that a later server merge has the local data to compare against.
        /// </summary>
        protected override void Init()
        {
            Debugger.Log("Load all (INIT)");
            LoadFromDisk();

            if (PlayerHandler.Instance.HasAuthPlayer())
            {
                LoadFromServer();
            }           
        }

        #region Get/Put Values

        public static long GetLong(string key, long defaultValue = 0) { return Instance.GetLongInternal(key, defaultValue); }
        public static bool GetBool(string key, bool defaultValue = false) { return Instance.GetBoolInternal(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0.0f) { return Instance.GetFloatInternal(key, defaultValue); }
        public static string GetString(string key, string defaultValue = null) { return Instance.GetStringInternal(key, defaultValue); }
        public static int GetInt(string key, int defaultValue = 0) { return Instance.GetIntInternal(key, defaultValue); }

        public static void SetBool(string key, bool value) { Instance.SetBoolInternal(key, value); }

        public static void SetLong(string key, long value)
        {
            Instance.SetLongInternal(key, value);
        }

        public static void SetFloat(string key, float value) { Instance.SetFloatInternal(key, value); }

        public static void SetString(string key, string value) { Instance.SetStringInternal(key, value); }
        public static void SetInt(string key, int value) { Instance.SetIntInternal(key, value); }

        // *** Internal ***

        private bool GetBoolInternal(string key, bool defaultValue)
        {
            // Bools are stored as 1 or 0; any other stored int reads as false.
            return GetIntInternal(key, defaultValue ? 1 : 0) == 1;
        }

        private void SetBoolInternal(string key, bool value)
        {
            SetValue(key, value ? 1 : 0);
        }

        private float GetFloatInternal(string key, float defaultValue)
        {
            // The unboxing cast works only if the stored object is a boxed float.
            if (m_data.ContainsKey(key))
                return (float)m_data[key];

            // The PlayerPrefs fallback only reads the value; it is not copied into m_data.
            if (PlayerPrefs.HasKey(key))
            {
                return PlayerPrefs.GetFloat(key);
            }

            return defaultValue;
        }

        private void SetFloatInternal(string key, float value)
        {
            SetValue(key, value);
        }

        public string GetStringInternal(string key, string defaultValue)
        {
            if (m_data.ContainsKey(key))
                return (string)m_data[key];

            if (PlayerPrefs.HasKey(key))
            {
                return PlayerPrefs.GetString(key);
            }

            return defaultValue;
        }

        private void SetStringInternal(string key, string value)
        {
            SetValue(key, value);
        }

        private int GetIntInternal(string key, int defaultValue)
        {
            if (m_data.ContainsKey(key))
                return (int)m_data[key];

            if (PlayerPrefs.HasKey(key))
            {
                return PlayerPrefs.GetInt(key);
            }

            return defaultValue;
        }
        
        //Long doesn't serialize! We must save a and b parts from the whole long then save in one id
        //a is first 32 bits(from least significant end) of the long, b is is the last 32 bits
        private long GetLongInternal(string key, long defaultValue)
        {            
            // A long is found only if both halves exist, and unlike the other getters it has no
            // PlayerPrefs fallback.
            if (m_data.ContainsKey(key + LONG_KEY_A) &&m_data.ContainsKey(key + LONG_KEY_B))
            {
                var a = (int)m_data[key + LONG_KEY_A];
                var b = (int)m_data[key + LONG_KEY_B];
                // Casting through uint stops the sign from spreading into the high bits. For
                // example, 5000000000 is stored as a = 705032704 and b = 1, and (1 << 32) |
                // 705032704 gives back 5000000000.
                long valHiddenShiftedToFront = ((long)unchecked((uint)b)) << 32;
                long valShiftedToEnd = (uint)a;
                long outputUnion = valHiddenShiftedToFront | valShiftedToEnd;
                return outputUnion;
            }

            return defaultValue;
        }
        
        private void SetLongInternal(string key, long value)
        {
            // The mask keeps the bit pattern, so a half with its top bit set is stored as a
            // negative int.
            var a = (int)(value & 0xFFFFFFFF);
            var b = (int)((value >> 32) & 0xFFFFFFFF);
            SetValue(key + LONG_KEY_A , a);
            SetValue(key + LONG_KEY_B, b);
        }

        private void SetIntInternal(string key, int value)
        {
            SetValue(key, value);
        }
        
        #endregion

        /// <summary>
        /// Use this to set value in game code
        /// </summary>
        private void SetValue(string key, System.Object value)
        {
            // Either branch leaves one entry per key and replaces an existing value of any type.
            if (m_data.ContainsKey(key))
            {
                m_data[key] = value;
            }
            else
            {
                m_data.Add(key, value);
            }

            m_savedToDisk = m_savedToCloud = false;
        }


        /// <summary>
        /// Save for all monobehaviour classes which inherited from this class
        /// </summary>
        public void Save()
        {
            SaveToDisk();

            if (PlayerHandler.Instance.HasAuthPlayer())
            {
                SaveToServer();
            }            
        }

        #region Disk

        public void SaveToDisk()
        {
            // JSON is written only if something changed; the flag ends up true either way.
            if (!m_savedToDisk)
            {
                var jsonData = GenerateJson();
                PlayerPrefs.SetString(DISK_URI, jsonData);
            }

            m_savedToDisk = true;
        }

        void OnApplicationPause(bool pause)
        {
            // pause is true when the app goes to the background, so data is saved then as well as
            // on quit.
            if (pause)
            {
                Save();
            }
        }

        void OnApplicationQuit()
        {

            Save();

        }

        private string GenerateJson()
        {
            return JSON.JsonEncode(m_data);
        }

        public static void DeleteKey(string key)
        {
            Instance.DeleteKeyInternal(key);
        }

        private void DeleteKeyInternal(string key)
        {
            if (m_data.ContainsKey(key))
            {
                // The table lost an entry, so the disk copy is marked stale and rewritten right
                // away.
                m_data.Remove(key);
                m_savedToDisk = false;
                SaveToDisk();
            }

            // A same-named PlayerPrefs key is the getters' fallback, so it must go too or the old
            // value would come back.
            if (PlayerPrefs.HasKey(key))
            {
                PlayerPrefs.DeleteKey(key);
            }
        }

        public static void DeleteAll()
        {
            Instance.DeleteAllInternal();
        }

        private void DeleteAllInternal()
        {
            // Clear does not set the dirty flag, so SaveToDisk may skip writing;
            // PlayerPrefs.DeleteAll then removes the stored JSON along with every fallback key.
            m_data.Clear();
            SaveToDisk();
            PlayerPrefs.DeleteAll();
        }

        #endregion

        #region Server

        protected void CompareData(Hashtable serverData)
        {
            // The server data changes m_data outside SetValue, so the disk copy is out of date.
            m_savedToDisk = false;

            // When the local table is null or empty, or the server is forced to win, the server
            // table replaces it by reference. This branch does not call Save, but the cleared disk
            // flag makes the next Save write it.
            if( m_data == null || m_data.Count == 0 || m_forceKeepDataFromServer )
            {
                // Server is only source of truth
                m_data = serverData;
                m_forceKeepDataFromServer = false;
            }
            else
            {
                // Merge data (client is source of truth) 
                // 1. Copy non-existing keys first
                CopyNonExistingKeys( serverData );
                
                // 2. Compare data
                CompareWithLocalData( serverData );
                Save();
            }
                       
        }

        /// <summary>
        /// Adds only keys missing locally; keys present on both sides keep their local values here
        /// and are left to CompareWithLocalData.
        /// </summary>
        protected void CopyNonExistingKeys( Hashtable serverData )
        {
            foreach(DictionaryEntry entry in serverData)
            {
                if (!m_data.Contains(entry.Key))
                {
                    m_data.Add(entry.Key, entry.Value);
                }
            }
        }

        public void LoadFromDisk()
        {
            var jsonData = PlayerPrefs.GetString(DISK_URI);
            if (!string.IsNullOrEmpty(jsonData))
            {
                // If the JSON decodes to something other than a Hashtable, m_data becomes null;
                // CompareData checks for that case.
                m_data = JSON.JsonDecode(jsonData) as Hashtable;
            }         
        }

        // Net functions, can be overriden
        public virtual void LoadFromServer( bool forceKeepServerData = false, Action finishLoadCallback = null )
        {            
            // The base version only stores the flag that CompareData reads.
            m_forceKeepDataFromServer = forceKeepServerData; 
        }

        /// <summary>
        /// Empty hook; Save calls it for an authenticated player.
        /// </summary>
        public virtual void SaveToServer()
        {
        }

        /// <summary>
        /// Empty hook that CompareData calls in the merge branch, after missing keys have been
        /// copied.
        /// </summary>
        protected virtual void CompareWithLocalData(Hashtable serverData)
        {
        }

        #endregion
    }
}
