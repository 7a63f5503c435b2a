using Core.Utils;

namespace UI
{
    /// <summary>
    /// A screen ScreenManager keeps on its stack. TransitionedIn runs once the screen is in place
    /// and again whenever the screen above it is popped.
    /// </summary>
    public class Screen : BaseBehaviour
    {
        protected UIAnimator m_uiAnimator;

        protected override void Awake()
        {
            base.Awake();
            m_uiAnimator = GetComponent<UIAnimator>();
        }

        public virtual void TransitionedIn() { }

        protected void PlayAudioClip(string clipName)
        {
            MonoSingleton<AudioManager>.Instance.PlayAudioClip(clipName);
        }
    }
}
