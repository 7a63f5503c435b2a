using System;
using System.Collections;
using Core.Utils;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Plays states on the Animator of its object and calls back when a state has ended.
    /// </summary>
    public class UIAnimator : BaseBehaviour
    {
        private Animator m_animator;
        private string m_currentAnim;

        public string GetCurrentAnim()
        {
            return m_currentAnim;
        }

        /// <summary>
        /// onComplete runs once the state has played (a frame later) and delay more seconds have passed.
        /// </summary>
        public void PlayAnimation(string anim, Action onComplete = null, float delay = 0f)
        {
            if (m_animator == null)
            {
                m_animator = GetComponent<Animator>();
                if (m_animator == null)
                {
                    m_animator = gameObject.AddComponent<Animator>();
                }
            }

            m_currentAnim = anim;
            m_animator.Play(anim);

            if (onComplete == null)
            {
                return;
            }

            // An inactive object cannot run the state, so it counts as ended at once.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(CallWhenEnded(onComplete, delay));
            }
            else
            {
                onComplete();
            }
        }

        private IEnumerator CallWhenEnded(Action onComplete, float delay)
        {
            yield return null;

            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            onComplete();
        }
    }
}
