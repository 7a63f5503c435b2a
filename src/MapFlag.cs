/*
 * Plays a milestone flag state from level progress. Configure stores the milestone level once and
 * starts a check, and every later enable runs the check again so a reshown flag catches up.
 */
using Core.Analytics;
using Core.Debugging;
using Core.Localisation;
using Core.Utils;
using System.Collections;
using UI;
using UnityEngine;

public class MapFlag : BaseBehaviour
{
    private const string ANIM_FLAGLOOP = "FlagLoop";
    private const string ANIM_FLAGUP = "FlagUp";
    private const string ANIM_FLAGDOWN = "FlagDown";

    private const float ANIM_WAIT_TIME = 0.5f;

    private UIAnimator m_animator;

    private int m_milestoneNumber;
    private bool m_configured;

    protected override void Awake()
    {
        base.Awake();
        m_animator = GetComponent<UIAnimator>();
    }


    protected override void OnEnable()
    {
        base.OnEnable();
        if(m_configured)
        {
            StartCoroutine(CalculateFlagState());
        }
    }

    //
    //
    // SETUP
    //
    //
    public void Configure(int level)
    {
        // Later calls are ignored, so the milestone number never changes after the first call.
        if(!m_configured)
        {
            m_milestoneNumber = level;
            m_configured = true;
            StartCoroutine(CalculateFlagState());
        }
        
    }

    //
    //
    // STATE
    //
    //
    private IEnumerator CalculateFlagState()
    {
        // After a 0.5 s wait, the flag rises when the milestone equals the just-completed or the
        // current unlocked level, with a sound named like the animation. It loops when the current
        // level is past the milestone and rolls down otherwise. With milestone 15, a current level
        // of 15 rises, 20 loops and 10 rolls down.
        yield return new WaitForSeconds(ANIM_WAIT_TIME);
        // if we have just completed the level, play the animation
        if (MonoSingleton<LevelManager>.Instance.GetJustCompletedLevel() == m_milestoneNumber ||
            MonoSingleton<LevelManager>.Instance.GetCurrentUnlockedLevel() == m_milestoneNumber)
        {
            MonoSingleton<AudioManager>.Instance.PlayAudioClip(ANIM_FLAGUP);
            m_animator.PlayAnimation(ANIM_FLAGUP);
        }
        // if we have already completed the level, play the looping idel animnation
        else if (MonoSingleton<LevelManager>.Instance.GetCurrentUnlockedLevel() > m_milestoneNumber)
        {
            m_animator.PlayAnimation(ANIM_FLAGLOOP);
        }
        else// else if we havent got to it yet, roll down the animation
        {
            m_animator.PlayAnimation(ANIM_FLAGDOWN);
        }
    }

}
