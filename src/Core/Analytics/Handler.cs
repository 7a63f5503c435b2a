using System;
using System.Collections;
using UnityEngine;
using Core.Utils;
using Evrario;
using SysaLia;

namespace Core.Analytics
{
    /// <summary>
    /// Keeps the analytics events and sends them in batches once the player is known: when enough
    /// have gathered, every few seconds, and when the app pauses or quits. The new-install event
    /// goes once per install, with no player.
    /// </summary>
    public class Handler : MonoSingleton<Handler>
    {
        private const int BATCH_SIZE = 20;
        private const float BATCH_INTERVAL = 10f;
        private const string INSTALL_SENT_KEY = "analytics_install_sent";

        private ArrayList m_events = new ArrayList();
        private string m_authPlayerId;
        private float m_lastSendTime;

        public static void Initialize(string authPlayerId)
        {
            Instance.m_authPlayerId = authPlayerId;
            Instance.SendBatch();
        }

        public static void AddEvent(Hashtable analyticsEvent)
        {
            Instance.m_events.Add(analyticsEvent);
            if (Instance.m_events.Count >= BATCH_SIZE)
            {
                Instance.SendBatch();
            }
        }

        protected override void Init()
        {
            // A returning player's id is already stored; a new one arrives through Initialize.
            m_authPlayerId = Server.Instance.AuthDetails.authPlayerId;

            if (PlayerPrefs.GetInt(INSTALL_SENT_KEY, 0) == 0)
            {
                Hashtable installEvent = new Hashtable();
                installEvent.Add("name", "new_game_installation");
                installEvent.Add("time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                installEvent.Add("platform", Application.platform.ToString());
                EvrarioAnalytics.SendAnonymous(installEvent, null, response => PlayerPrefs.SetInt(INSTALL_SENT_KEY, 1));
            }
        }

        protected override void Update()
        {
            base.Update();

            if (Time.realtimeSinceStartup - m_lastSendTime >= BATCH_INTERVAL)
            {
                SendBatch();
            }
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                SendBatch();
            }
        }

        private void OnApplicationQuit()
        {
            SendBatch();
        }

        private void SendBatch()
        {
            m_lastSendTime = Time.realtimeSinceStartup;
            if (m_events.Count == 0 || string.IsNullOrEmpty(m_authPlayerId))
            {
                return;
            }

            // A batch that cannot reach the server is kept by the Server and sent at the next start.
            ArrayList batch = m_events;
            m_events = new ArrayList();
            EvrarioAnalytics.Send(new EvrarioAnalytics.AnalyticsOptions(batch), null, null);
        }
    }
}
