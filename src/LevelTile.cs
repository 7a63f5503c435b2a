/*
 * Drives one map tile from the player's progress. A tile past the current unlocked level is locked
 * and unclickable, and the tile right after a just-completed level plays a delayed unlock. Any
 * other reachable tile shows its saved star count, animated when it is the level just completed.
 * Star counts come from saved data through GetNumberStars, and delayed effects run as coroutines
 * that wait and then play a sound and an animation. Awake must fetch the UIAnimator before
 * Configure runs.
 */
using Core.Localisation;
using Core.Utils;
using System;
using System.Collections;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class LevelTile : MonoBehaviour
{
    [SerializeField]
    private UnityEngine.UI.Text m_levelName;
    [SerializeField]
    private UnityEngine.UI.Text m_debugLevelName;
    [SerializeField]
    private UnityEngine.UI.Button m_button;
    [SerializeField]
    private UIAnimator[] m_stars;

    private int m_levelIndex;
    private Action<int> m_onLevelClicked;
    /// <summary>
    /// Invoked when the animated star transition ends; MapChunk passes it only to its last tile, so
    /// it is null on the others.
    /// </summary>
    private Action m_onCompletedChunk;
    private UIAnimator m_uiAnimator;

    private const string ANIM_LOCKED = "Locked";
    private const string ANIM_ACTIVE = "Active";
    private const string ANIM_HIGHLIGHTED = "Highlighted";
    private const string ANIM_MASTERED = "Mastered";
    private const string ANIM_STAR_1TO2 = "Star-1to2";
    private const string ANIM_STAR_1TO3 = "Star-1to3";
    private const string ANIM_STAR_2TO3 = "Star-2to3";
    private const string ANIM_UNLOCKING = "Unlocking";

    private const string ANIM_2STAR = "2Star";
    private const string ANIM_STAR_1 = "Star - 1";
    private const string ANIM_1STAR = "1Star";
    private const string ANIM_FULL = "Full";
    private const string ANIM_EMPTY = "Empty";

    /// <summary>
    /// Delays in seconds: the unlock plays 1.2 s after Configure, and star i is awarded at 0.5 +
    /// 0.2·i s, so three stars land at 0.5, 0.7 and 0.9 s.
    /// </summary>
    private const float UNLOCK_DELAY = 1.2f;
    private const float STAR_DELAY = 0.5f;
    private const float BETWEEN_STARS_DELAY = 0.2f;

    //
    // CONFIGUATION
    //

    public void Awake()
    {
        m_uiAnimator = GetComponent<UIAnimator>();
    }

    public void Configure(int levelIndex, TensServerObjects.LevelSettings levelSettings, Action<int> onLevelClicked, Action onCompletedChunk)
    {
        // get the level we are currently on
        int currentLevelIndex = LevelManager.Instance.GetCurrentUnlockedLevel();


        m_onLevelClicked = onLevelClicked;
        m_levelIndex = levelIndex;
        m_onCompletedChunk = onCompletedChunk;

        // Example: with current unlocked level 5, tile 6 locks while tiles 0 to 5 stay clickable.
        if (levelIndex > currentLevelIndex)
        {
            m_uiAnimator.PlayAnimation(ANIM_LOCKED);
            m_button.interactable = false;
        }
        else
        {
            // get the level we have just told the game we have completed
            int justCompletedLeveIndex = LevelManager.Instance.GetJustCompletedLevel();

            // Only the tile directly after the just-completed level plays the unlock, and only
            // when it is also the current unlocked level. With just-completed 4 and current 5,
            // tile 5 unlocks after the delay and tile 4 animates its stars. This branch leaves the
            // stars and the base animation untouched.
            if (justCompletedLeveIndex + 1 == m_levelIndex && m_levelIndex == currentLevelIndex)
            {// the level we are configuring, was the last level we completed, so lets configure it as being the previously locked level, and then animate it unlocking
                StartCoroutine(PlayAnimDelayed(m_uiAnimator, UNLOCK_DELAY, ANIM_UNLOCKING, "LevelUnlocked"));
            }
            else
            {// a standard un-locked level

                // Null settings, as for tiles beyond the level array, count as zero stars without
                // reading saved data.
                int numberStars = levelSettings == null ? 0 : GetNumberStars(levelIndex, levelSettings);
                ConfigureAnims(numberStars, justCompletedLeveIndex == m_levelIndex);
                ConfigureStars(numberStars, justCompletedLeveIndex == m_levelIndex);
            }
            m_levelName.text = (levelIndex + 1).ToString();
            m_button.interactable = true;
        }
        // The debug label is set on every tile, locked ones included, while the visible name is
        // set only on reachable tiles.
        m_debugLevelName.text = (levelIndex + 1).ToString();
    }

    /// <summary>
    /// Waits for the delay, then plays the named audio clip and the animation together.
    /// </summary>
    private IEnumerator PlayAnimDelayed(UIAnimator animator, float delay, string anim, string audio)
    {
        yield return new WaitForSeconds(delay);
        MonoSingleton<AudioManager>.Instance.PlayAudioClip(audio);
        animator.PlayAnimation(anim);
    }

    //
    // ANIMATION
    //
    private void ConfigureStars(int nStars, bool animated)
    {
        // When animated, earned stars fill one by one, each with its own numbered award sound, and
        // unearned stars go empty at once. Otherwise every star is set straight to Full or Empty.
        if (animated)
        {

            for (int i = 0; i < m_stars.Length; i++)
            {
                if (i < nStars)
                {
                    float delay = STAR_DELAY + BETWEEN_STARS_DELAY * i;
                    StartCoroutine(PlayAnimDelayed(m_stars[i], delay, ANIM_1STAR, "StarAwarded" + (i + 1).ToString()));
                }
                else
                {
                    m_stars[i].PlayAnimation(ANIM_EMPTY);
                }

            }
        }
        else
        {
            for (int i = 0; i < m_stars.Length; i++)
            {
                string anim = i < nStars ? ANIM_FULL : ANIM_EMPTY;
                m_stars[i].PlayAnimation(anim);
            }
        }
    }
    private void ConfigureAnims(int nStars, bool animated)
    {
        if (animated)
        {
            // Zero stars plays nothing here, so no chunk callback fires; for one to three stars,
            // the end of the transition calls CompletedStarAnimation.
            switch (nStars)
            {
                case 0:
                    break;
                case 1:
                    m_uiAnimator.PlayAnimation(ANIM_STAR_1, CompletedStarAnimation);
                    break;
                case 2:
                    m_uiAnimator.PlayAnimation(ANIM_STAR_1TO2, CompletedStarAnimation);
                    break;
                case 3:
                    m_uiAnimator.PlayAnimation(ANIM_STAR_1TO3, CompletedStarAnimation);
                    break;
            }
        }
        else
        {
            switch (nStars)
            {
                case 0:
                    m_uiAnimator.PlayAnimation(ANIM_ACTIVE);
                    break;
                case 1:
                    m_uiAnimator.PlayAnimation(ANIM_ACTIVE);
                    break;
                case 2:
                    m_uiAnimator.PlayAnimation(ANIM_2STAR);
                    break;
                case 3:
                    m_uiAnimator.PlayAnimation(ANIM_MASTERED);
                    break;
            }
        }
    }

    private void CompletedStarAnimation()
    {
        m_onCompletedChunk?.Invoke();
    }

    public static int GetNumberStars(int levelNumber, TensServerObjects.LevelSettings level)
    {
        // get the level we are currently on
        int currentLevelIndex = LevelManager.Instance.GetCurrentUnlockedLevel();

        // Saved under maxStars plus the index. With nothing saved, a level below the current
        // unlocked one counts as one star and any other level as zero, so level 2 with current 5
        // gives 1. Values above 3 are cut to 3.
        int numberStars = SaveDataManager.GetInt("maxStars" + levelNumber, levelNumber < currentLevelIndex ? 1 : 0);

        if (numberStars > 3)
            numberStars = 3;

        return numberStars;
    }
    //
    //
    // INTERACTION
    //
    //
    public void OnPressedCell()
    {
        // Pressing plays no sound and does nothing until Configure supplies a callback.
        if (m_onLevelClicked != null)
        {
            MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
            m_onLevelClicked(m_levelIndex);
        }
    }

}
