using System.Collections.Generic;
using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// Plays sound effects by clip name from Resources. The screens keep the player's sound
    /// setting and pass it in through MusicEnabled and SfxEnabled.
    /// </summary>
    public class AudioManager : MonoSingleton<AudioManager>
    {
        private AudioSource m_sfxSource;
        private Dictionary<string, AudioClip> m_clips = new Dictionary<string, AudioClip>();
        private bool m_sfxEnabled = true;

        public bool MusicEnabled { get; set; } = true;

        public bool SfxEnabled
        {
            get { return m_sfxEnabled; }
            set
            {
                m_sfxEnabled = value;
                if (!value)
                {
                    StopSoundEffect();
                }
            }
        }

        protected override void Init()
        {
            m_sfxSource = gameObject.AddComponent<AudioSource>();
        }

        public void PlayAudioClip(string clipName)
        {
            if (!m_sfxEnabled || string.IsNullOrEmpty(clipName))
            {
                return;
            }

            AudioClip clip;
            if (!m_clips.TryGetValue(clipName, out clip))
            {
                clip = Resources.Load<AudioClip>(clipName);
                m_clips[clipName] = clip;
            }

            if (clip != null)
            {
                m_sfxSource.PlayOneShot(clip);
            }
        }

        /// <summary>
        /// Cuts off every sound effect still playing, such as the bomb's fuse loop.
        /// </summary>
        public void StopSoundEffect()
        {
            if (m_sfxSource != null)
            {
                m_sfxSource.Stop();
            }
        }
    }
}
