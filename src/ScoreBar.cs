/*
 * Tracks the score of a game in which tens are made on a grid, answering gameplay events that
 * Awake subscribes and OnDestroy removes. Each undo step's score sits in SaveDataManager under a
 * key built from a prefix, the level number and the undo level: Save writes it and Undo reads it
 * back. During a turn, HandleTenMade counts tens. HandleTurnComplete then queues bonus animations,
 * which PlayNextAnim runs one at a time; each one sends its bonus as a score event before the next
 * starts. Negative level numbers get a best score and crown, while zero and above are challenges
 * with star thresholds drawn as bars. HandleGameOver records the result, sends ad and analytics
 * events, resets the per-game counters and saves, while play time and turn counts for timed ad
 * popups are kept on pause and destroy.
 */
using Core.Localisation;
using Core.Facebook;
using Core.Utils;
using Core.Analytics;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UI;
using System.Collections.Generic;
using TensServerObjects;

// This script controls the score bar and animations on game over.

public class ScoreBar : BaseBehaviour
{
    [SerializeField] Text m_scoreText;
    [SerializeField] Text m_bestScoreText;
    [SerializeField] Text m_gameOverScoreText;
    /// <summary>
    /// Shows the first star threshold of a challenge; Reload sets it together with the best score
    /// text.
    /// </summary>
    [SerializeField] Text m_challengeTarget;

    [SerializeField] Text m_bonusAmount;
    [SerializeField] Text m_bonusMultiplier;
    /// <summary>
    /// Both shadow texts get the same multiplier string as m_bonusMultiplier in PlayCombo.
    /// </summary>
    [SerializeField] Text m_bonusMultiplierShadow1;
    [SerializeField] Text m_bonusMultiplierShadow2;

    [SerializeField] UIAnimator m_gameOverAnimator;
    [SerializeField] UIAnimator m_splatAnimator;
    [SerializeField] UIAnimator m_ChallengeIntroAnimator;
    [SerializeField] UIAnimator m_challengeStarsAnimator;
    /// <summary>
    /// Shown only when the level number is negative, the same case that shows the best score and
    /// collection button.
    /// </summary>
    [SerializeField] GameObject m_crown;
    [SerializeField] UIAnimator m_bonusAnimator;

    [SerializeField] GameObject m_challengeStars;
    [SerializeField] GameObject m_bestScoreUI;
    [SerializeField] GameObject m_collectionButton;
    /// <summary>
    /// Indexed by star threshold in HandleGameOver, so it needs at least as many entries as the
    /// level has thresholds.
    /// </summary>
    [SerializeField] GameObject[] m_stars;
    [SerializeField] GameObject m_lifeLostUI;
    /// <summary>
    /// Filled from level.starThresholds[i], so a level's thresholds array must be at least this
    /// long.
    /// </summary>
    [SerializeField] Text[] m_starRequirements;
    [SerializeField] Text m_previousNumLives;
    [SerializeField] Text m_newNumLives;
    /// <summary>
    /// m_restart and m_nextLevel are switched on or off by each branch of HandleGameOver to pick
    /// the buttons offered afterwards.
    /// </summary>
    [SerializeField] GameObject m_restart;
    [SerializeField] GameObject m_nextLevel;

    [SerializeField] Button m_homeButton;
    [SerializeField] Button m_restartButton;

    [SerializeField] GameObject m_homeLife;
    [SerializeField] GameObject m_restartLife;
    /// <summary>
    /// Shown only while more than one life remains, and only in a challenge with lives enabled.
    /// </summary>
    [SerializeField] GameObject m_pauseRestart;
    /// <summary>
    /// One progress bar per star threshold; UpdateTargetBars shrinks each one with a negative
    /// sizeDelta measured against its parent's width.
    /// </summary>
    [SerializeField] RectTransform[] m_targetBars;

    [SerializeField] Button m_undoButton;
    /// <summary>
    /// True only when PlayNextAnim itself turned the undo button off, so the queue re-enables the
    /// button only if it was the one that disabled it.
    /// </summary>
    bool m_disabledUndo = false;

    /// <summary>
    /// Indexes into LevelSettings.starThresholds.
    /// </summary>
    public const int FIRST_STAR = 0;
    public const int SECOND_STAR = 1;
    public const int THIRD_STAR = 2;

    /// <summary>
    /// Animation state names handed to the UIAnimator components.
    /// </summary>
    const string ANIM_BOARDCLEARED = "BoardCleared";
    const string ANIM_BOARDCLEARED1 = "BoardCleared1";
    const string ANIM_COMBO = "Combo";
    const string ANIM_MULTILINE = "MultiLine";
    const string ANIM_GAMEOVERNEWHIGHSCORE2 = "GameOverNewHighScore2";
    const string ANIM_GAMEOVER2 = "GameOver2";
    const string ANIM_STARTSTATE = "StartState";
    const string ANIM_GAMEOVERNEWHIGHSCORELOOP = "GameOverNewHighScoreLoop";
    const string ANIM_CHALLENGEFAILED = "ChallengeFailed";
    const string ANIM_CHALLENGECOMPLETE = "ChallengeComplete";
    const string ANIM_CHALLENGELIFELOST = "ChallengeLifeLost";
    const string ANIM_SCORESPLAT = "ScoreSplat";
    const string ANIM_SCORESCALE = "ScoreScale";
    const string ANIM_SCORESPLATFADE = "ScoreSplatFade";
    const string ANIM_CHALLENGESTAR1 = "ChallengeStar1";
    const string ANIM_CHALLENGESTAR2 = "ChallengeStar2";
    const string ANIM_CHALLENGESTAR3 = "ChallengeStar3";
    const string ANIM_CHALLENGESTARSTARTSTATE = "ChallengeStarStartState";
    const string ANIM_CHALLENGESTAR = "ChallengeStar";
    const string ANIM_TARGETSCOREMESSAGEIN = "TargetScoreMessageIN";
    const string ANIM_EMPTY = "Empty";
    const string ANIM_TARGETSTARMESSAGEIN = "TargetStarMessageIN";

    public const string GAMES_PLAYED_KEY = "games_played";

    public const string HIGHSCORE_KEY = "highscore";
    /// <summary>
    /// Prefix for saved score slots; the full key appends the level number and then the undo level,
    /// so level -1 and undo level 2 give "temp_score-12".
    /// </summary>
    const string PREFS_KEY = "temp_score";

    /// <summary>
    /// PlayerPrefs keys for per-game counters; they carry no level number, so every level shares
    /// them.
    /// </summary>
    const string SAVE_TENSMADE = "tensMade";
    const string SAVE_UNDOSUSED = "undosUsed";
    const string SAVE_GAMEOVER = "gameOver";
    const string SAVE_BOMBUSED = "bombUsed";
    const string SAVE_NCOMBOS = "nCombos";
    const string SAVE_NMULTILINES = "nMultiLines";
    const string SAVE_NBOARDCLEARS = "nBoardClears";
    public const string SAVE_TURNSCOMPLETED = "TurnsCompleted";
    const string TIMES_BEATEN_KEY = "times_beaten_highscore";

    /// <summary>
    /// Last index into m_scoreSounds, and the turn score above which the loudest sound and medium
    /// haptic are used.
    /// </summary>
    const int MAX_SCORE_SOUND_INDEX = 4;

    /// <summary>
    /// Where a game over came from; it is reported in analytics, except for CHALLENGE_COMPLETE,
    /// which SendGameOverAnalytics skips.
    /// </summary>
    public enum GameoverLocation
    {
        GAME_OVER,
        PAUSE_QUIT,
        PAUSE_RETRY,
        VIDEO_NO_THANKS,
        CHALLENGE_COMPLETE
    }

    public int Score => m_score;

    /// <summary>
    /// World position of the score text, captured once in Start; before Start has run it is the
    /// zero vector.
    /// </summary>
    public static Vector3 GetPosition()
    {
        return s_position;
    }

    /// <summary>
    /// True while PlayNextAnim is working through the bonus animation queue, and shared by every
    /// instance because it is static.
    /// </summary>
    public static bool IsAnimating()
    {
        return s_animating;
    }

    protected override void Awake()
    {
        base.Awake();

        GameplayEvents.NoMovesLeft += HandleNoMovesLeft;
        GameplayEvents.TurnStarted += HandleTurnStart;
        GameplayEvents.TenMade += HandleTenMade;
        GameplayEvents.TurnComplete += HandleTurnComplete;
        GameplayEvents.AddToScore += AddScore;
        GameplayEvents.Restart += Restart;
        GameplayEvents.Save += Save;
        GameplayEvents.Undo += Undo;
        GameplayEvents.ActivateBomb += HandleActivateBomb;

        // Parent widths are cached before Reload, because Reload may call Restart, which calls
        // UpdateTargetBars, and that method needs these sizes.
        m_targetParentBarsSize = new Vector2[m_targetBars.Length];
        for (int i = 0; i < m_targetBars.Length; i++)
        {
            m_targetParentBarsSize[i] = m_targetBars[i].parent.GetComponent<RectTransform>().sizeDelta;
        }

        Reload();
    }

    /// <summary>
    /// Rebuilds the score state for the current level, either resuming saved values or starting
    /// fresh through Restart, and then restores the play-time clocks and labels.
    /// </summary>
    public void Reload()
    {
        s_animating = false;
        SetStarRequirements();
        int currentLevelNumber = LevelManager.Instance.GetLevelNumber();
        m_crown.SetActive(currentLevelNumber < 0);
        m_challengeStars.SetActive(currentLevelNumber >= 0);

        m_bestScoreUI.SetActive(currentLevelNumber < 0);
        m_collectionButton.SetActive(currentLevelNumber < 0);

        // Reset level fail.
        m_lifeLostUI.SetActive(false);
        m_homeLife.SetActive(false);
        m_restartLife.SetActive(false);
        CheckRestartVisibility();
        m_homeButton.interactable = true;
        m_restartButton.interactable = true;

        m_challengeComplete = false;
        // Games played is global, while the undo level and best score are stored per level number.
        m_gamesPlayed = SaveDataManager.GetInt(GAMES_PLAYED_KEY, 0);
        int currentUndoLevel = SaveDataManager.GetInt("current_undo" + currentLevelNumber, 0);
        m_bestScore = SaveDataManager.GetInt(HIGHSCORE_KEY + currentLevelNumber, 0);

        // Only the negative-level mode, once the tutorial flag is set, resumes a saved game; every
        // other case starts from zero.
        if (LevelManager.Instance.GetLevelNumber() < 0 && LevelManager.Instance.GetFTUECompeleted())
        {
            // The resumed score is the slot that matches the saved undo level.
            m_score = SaveDataManager.GetInt(PREFS_KEY + currentLevelNumber + currentUndoLevel, 0);

            m_tensMade = PlayerPrefs.GetInt(SAVE_TENSMADE, 0);
            m_undosUsed = PlayerPrefs.GetInt(SAVE_UNDOSUSED, 0);
            m_gameOver = (PlayerPrefs.GetInt(SAVE_GAMEOVER, 0) == 1);
            m_bombUsed = (PlayerPrefs.GetInt(SAVE_BOMBUSED, 0) == 1);
            m_nCombos = PlayerPrefs.GetInt(SAVE_NCOMBOS, 0);
            m_nMultiLines = PlayerPrefs.GetInt(SAVE_NMULTILINES, 0);
            m_nBoardClears = PlayerPrefs.GetInt(SAVE_NBOARDCLEARS, 0);
            m_turnsCompleted = PlayerPrefs.GetInt(SAVE_TURNSCOMPLETED, 0);
        }
        else
        {
            Restart();
        }

        // When nothing is stored the default is now; if parsing fails, TryParse leaves 0.
        long.TryParse(SaveDataManager.GetString("time_stamp_started" + currentLevelNumber, Date.GetEpochTimeMills().ToString()), out m_timeStampStarted);
        long.TryParse(SaveDataManager.GetString("game_time" + currentLevelNumber, "0"), out m_previousGameTime);
        // Session time restarts here; play time from earlier sessions comes from the stored
        // game_time.
        m_currentSessionStarted = Date.GetEpochTimeMills();

        m_scoreText.text = string.Format("{0}", m_score);
        m_bestScoreText.text = string.Format("{0}", m_bestScore);

        LevelSettings level = LevelManager.Instance.GetCurrentLevel();
        // A positive first threshold marks a challenge, so the best score label is hidden until
        // the intro animation ends and then shows the target instead.
        if (level.starThresholds != null && level.starThresholds[0] > 0)
        {
            m_bestScoreText.gameObject.SetActive(false);
            m_bestScoreText.text = m_challengeTarget.text = level.starThresholds[FIRST_STAR].ToString();
            m_ChallengeIntroAnimator.gameObject.SetActive(true);
            m_ChallengeIntroAnimator.PlayAnimation(ANIM_TARGETSTARMESSAGEIN,
                delegate ()
                {
                    m_ChallengeIntroAnimator.gameObject.SetActive(false);
                    m_bestScoreText.gameObject.SetActive(true);
                }, 0f);
        }

    }

    /// <summary>
    /// Changes nothing outside challenges with lives enabled, so there the pause restart button
    /// keeps whatever state it already had.
    /// </summary>
    void CheckRestartVisibility()
    {
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        int currentLevelNumber = LevelManager.Instance.GetLevelNumber();
        if (currentLevelNumber >= 0 && settings.livesSettings.enabled)
        {
            m_pauseRestart.SetActive(LivesManager.Instance.GetNumLives() > 1);
        }
    }

    void SetStarRequirements()
    {
        LevelSettings level = LevelManager.Instance.GetCurrentLevel();
        if (level.starThresholds != null)
        {
            for (int i = 0; i < m_starRequirements.Length; i++)
            {
                m_starRequirements[i].text = level.starThresholds[i].ToString();
            }
        }
    }

    /// <summary>
    /// Adds stored play time to this session's time in milliseconds; for example, 60000 stored plus
    /// 30000 elapsed gives 90000.
    /// </summary>
    public long GetCumulativeGameLength()
    {
        return m_previousGameTime + GetCurrentGameLength();
    }

    /// <summary>
    /// Measured from m_currentSessionStarted, which Reload, resuming from pause and ResetTimedAd
    /// set to now.
    /// </summary>
    public long GetCurrentGameLength()
    {
        return Date.GetEpochTimeMills() - m_currentSessionStarted;
    }

    protected override void Start()
    {
        base.Start();
        s_position = m_scoreText.transform.position;
    }

    /// <summary>
    /// Removes every handler added in Awake, then stores cumulative play time and the turns count
    /// so the next Reload can continue from them.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        GameplayEvents.NoMovesLeft -= HandleNoMovesLeft;
        GameplayEvents.TurnStarted -= HandleTurnStart;
        GameplayEvents.TenMade -= HandleTenMade;
        GameplayEvents.TurnComplete -= HandleTurnComplete;
        GameplayEvents.AddToScore -= AddScore;
        GameplayEvents.Restart -= Restart;
        GameplayEvents.Save -= Save;
        GameplayEvents.Undo -= Undo;
        GameplayEvents.ActivateBomb -= HandleActivateBomb;
        int currentLevelNumber = LevelManager.Instance.GetLevelNumber();

        SaveDataManager.SetString("game_time" + currentLevelNumber, GetCumulativeGameLength().ToString());
        PlayerPrefs.SetInt(SAVE_TURNSCOMPLETED, m_turnsCompleted);
    }

    /// <summary>
    /// On pause, play time and turns are written out; on resume they are read back and the session
    /// clock restarts, so time spent in the background is not counted.
    /// </summary>
    void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            int currentLevelNumber = LevelManager.Instance.GetLevelNumber();

            PlayerPrefs.SetInt(SAVE_TURNSCOMPLETED, m_turnsCompleted);
            SaveDataManager.SetString("game_time" + currentLevelNumber, GetCumulativeGameLength().ToString());
        }
        else
        {
            int currentLevelNumber = LevelManager.Instance.GetLevelNumber();

            long.TryParse(SaveDataManager.GetString("game_time" + currentLevelNumber, "0"), out m_previousGameTime);
            m_turnsCompleted = PlayerPrefs.GetInt(SAVE_TURNSCOMPLETED, 0);
            m_currentSessionStarted = Date.GetEpochTimeMills();
        }
    }

    /// <summary>
    /// Each counter is reset only when the settings use it as the trigger for the timed ad popup.
    /// </summary>
    public void ResetTimedAd()
    {
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        int currentLevelNumber = LevelManager.Instance.GetLevelNumber();
        if (settings.useDicePlacedForTimedAdPopup)
        {
            m_turnsCompleted = 0;
            PlayerPrefs.SetInt(SAVE_TURNSCOMPLETED, m_turnsCompleted);
        }

        if (settings.useGameTimeForTimedAdPopup)
        {
            m_previousGameTime = 0;
            SaveDataManager.SetString("game_time" + currentLevelNumber, "0");
            m_currentSessionStarted = Date.GetEpochTimeMills();
        }
    }

    /// <summary>
    /// Zeroes the score slots 0 to numUndos-1 for this level, clears every per-game counter, and
    /// ends by saving score 0 into slot 0.
    /// </summary>
    private void Restart()
    {
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        int currentLevelNumber = LevelManager.Instance.GetLevelNumber();
        for (int i = 0; i < settings.numUndos; i++)
            SaveDataManager.SetInt(PREFS_KEY + LevelManager.Instance.GetLevelNumber() + i, 0);

        CheckRestartVisibility();
        m_scoreText.text = "0";
        m_score = 0;
        m_tensMade = 0;
        m_undosUsed = 0;
        m_gameOver = false;
        m_bombUsed = false;
        m_challengeComplete = false;

        m_nCombos = 0;
        m_nMultiLines = 0;
        m_nBoardClears = 0;

        m_turnsCompleted = 0;
        ResetTimedAd();

        // Star state and target bars exist only for challenges, which have level number zero or
        // more.
        if (currentLevelNumber >= 0)
        {
            m_challengeStarsAnimator.PlayAnimation(ANIM_CHALLENGESTARSTARTSTATE);
            UpdateTargetBars(0);
        }

        Save(m_undosUsed);
    }

    /// <summary>
    /// Loads the score of an earlier undo slot and passes the change, often negative, to
    /// UpdateTargetBars. Going from 120 back to 90 passes -30, so a star at 100 counts as crossed
    /// downward.
    /// </summary>
    void Undo(int undoLevel)
    {
        int currentScore = m_score;
        m_score = SaveDataManager.GetInt(PREFS_KEY + LevelManager.Instance.GetLevelNumber() + undoLevel, 0);
        m_scoreText.text = string.Format("{0}", m_score);
        m_undosUsed++;
        PlayerPrefs.SetInt(SAVE_UNDOSUSED, m_undosUsed);

        UpdateTargetBars(m_score - currentScore);
    }

    void Save(int undoLevel)
    {
        SaveDataManager.SetInt(PREFS_KEY + LevelManager.Instance.GetLevelNumber() + undoLevel, m_score);
    }

    /// <summary>
    /// Ignored once the game is over. Bonus scores arriving from the animation queue pass through
    /// here as well and add to m_scoreThisTurn.
    /// </summary>
    public void AddScore(int score)
    {
        if (m_gameOver)
            return;

        m_score += score;
        m_scoreThisTurn += score;
        // The turn score picks the sound: 1 to 4 use clips 0 to 3, and 5 or more use clip 4.
        if (m_scoreThisTurn > MAX_SCORE_SOUND_INDEX)
        {
            AudioManager.Instance.PlayAudioClip(m_scoreSounds[MAX_SCORE_SOUND_INDEX]);
            HapticFeedbackManager.MEDIUM_IMPACT_HAPTIC.Trigger();
        }
        else
        {
            AudioManager.Instance.PlayAudioClip(m_scoreSounds[m_scoreThisTurn - 1]);
            HapticFeedbackManager.LIGHT_IMPACT_HAPTIC.Trigger(m_scoreThisTurn != MAX_SCORE_SOUND_INDEX);
        }

        m_scoreText.text = m_score.ToString();

        // The first point shows the splat. Further points while it is showing play the scale
        // animation and then start StopSplat, which fades it unless more score arrives.
        if (!m_newSplat)
        {
            m_splatAnimator.PlayAnimation(ANIM_SCORESPLAT);
        }
        else
        {
            m_splatAnimator.PlayAnimation(ANIM_SCORESCALE,
            delegate ()
            {
                StartCoroutine(StopSplat());
            }, 0f);
        }

        m_newSplat = true;

        // Activate any reward that depends upon certain points reached
        ThemeManager.Instance.CheckPointsReward(m_score);

        // Check for challenge completion.
        LevelSettings level = LevelManager.Instance.GetCurrentLevel();
        // Reaching the first threshold marks the challenge complete. Because of the else, the
        // third-star game over is checked only on a later AddScore call, never the one that first
        // reaches the first star.
        if (!m_challengeComplete && level.starThresholds != null && level.starThresholds[FIRST_STAR] > 0 && m_score >= level.starThresholds[FIRST_STAR])
        {
            m_challengeComplete = true;
        }
        else if (m_challengeComplete && level.starThresholds != null && level.starThresholds[THIRD_STAR] > 0 && m_score >= level.starThresholds[THIRD_STAR])
        {
            GameplayEvents.SendGameOverEvent(true, GameoverLocation.CHALLENGE_COMPLETE);
            SendChallengeCompleteAdEvents();
        }

        UpdateTargetBars(score);
    }

    /// <summary>
    /// Each bar covers the span from the previous threshold to its own. With thresholds 100, 200
    /// and 300 and a score of 150, bar 0 is full, bar 1 is half cut back and bar 2 is fully cut
    /// back.
    /// </summary>
    void UpdateTargetBars(int scoreThisFrame)
    {
        LevelSettings level = LevelManager.Instance.GetCurrentLevel();
        bool anyActive = false;
        if (level.starThresholds != null && level.starThresholds[FIRST_STAR] > 0)
        {
            float lastTarget = 0;
            for (int i = 0; i < m_targetBars.Length; i++)
            {
                // A remaining fraction of 0 leaves the bar at its full width, and 1 shrinks it by
                // the whole parent width.
                float amnt = 1f - Mathf.Clamp((m_score - lastTarget) / (level.starThresholds[i] - lastTarget), 0f, 1f);
                m_targetBars[i].sizeDelta = new Vector2(-m_targetParentBarsSize[i].x * amnt, 0f);
                lastTarget = level.starThresholds[i];

                // The score crossed this threshold upward in this change, so the star is awarded.
                if ((m_score >= level.starThresholds[i]) && ((m_score - scoreThisFrame) < level.starThresholds[i]))
                {
                    AudioManager.Instance.PlayAudioClip("StarAwarded1");
                    m_challengeStarsAnimator.PlayAnimation(ANIM_CHALLENGESTAR + (i + 1));
                }

                // The score fell below this threshold in this change, as after an undo. Only the
                // first such threshold resets the stars to the one before it, so falling below the
                // second threshold plays "ChallengeStar1".
                if (!anyActive && ((m_score - scoreThisFrame) >= level.starThresholds[i]) && ((m_score < level.starThresholds[i])))
                {
                    anyActive = true;
                    if (i == FIRST_STAR)
                    {
                        m_challengeStarsAnimator.PlayAnimation(ANIM_CHALLENGESTARSTARTSTATE);
                    }
                    else
                    {
                        m_challengeStarsAnimator.PlayAnimation(ANIM_CHALLENGESTAR + i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the flag and waits 0.1 seconds; the fade plays only if no AddScore set the flag again
    /// in the meantime.
    /// </summary>
    IEnumerator StopSplat()
    {
        m_newSplat = false;
        yield return new WaitForSeconds(0.1f);
        if (!m_newSplat)
        {
            m_splatAnimator.PlayAnimation(ANIM_SCORESPLATFADE);
        }
    }

    /// <summary>
    /// Resets the per-turn counters that HandleTenMade and HandleTurnComplete use.
    /// </summary>
    void HandleTurnStart()
    {
        // -1 as it's actually the 2nd columm/row cleared when we compate in turnComplete.
        m_multilinesMadeThisTurn = -1;
        m_scoreThisTurn = 0;
        // -1 as it's actually the 0th combo of the turn in turnComplete.
        m_tenComboThisTurn = -1;
        // Zero means no ten has been made yet this turn.
        m_lastCombo = 0f;
    }

    /// <summary>
    /// Tens made at the same Time.time count as a multiline, and tens made at different times count
    /// as combo steps. Two tens at time t give multiline 1 and combo 0, and a third ten at a later
    /// time raises combo to 1.
    /// </summary>
    void HandleTenMade()
    {
        m_tensMade++;
        HapticFeedbackManager.MEDIUM_IMPACT_HAPTIC.Trigger(false);
        HapticFeedbackManager.LIGHT_IMPACT_HAPTIC.Trigger(false);

        if (m_lastCombo != Time.time)
            m_tenComboThisTurn++;

        if (m_lastCombo == Time.time || m_lastCombo == 0f)
            m_multilinesMadeThisTurn++;

        m_lastCombo = Time.time;
    }

    /// <summary>
    /// Queues the bonuses in the order multiline, combo, empty board; the empty-board bonus applies
    /// only to negative level numbers.
    /// </summary>
    void HandleTurnComplete()
    {
        if (m_multilinesMadeThisTurn > 0)
        {
            m_animsToPlay.Add(PlayMultiline);
            m_nMultiLines += m_multilinesMadeThisTurn;
        }

        if (m_tenComboThisTurn > 0)
        {
            m_animsToPlay.Add(PlayCombo);
            m_nCombos += m_tenComboThisTurn;
        }

        if (GridPiece.GetNumDiceOnGrid() == 0 && (LevelManager.Instance.GetLevelNumber() < 0))
        {
            m_animsToPlay.Add(PlayEmptyBoard);
            m_nBoardClears++;
        }

        m_turnsCompleted++;
        m_disabledUndo = false;
        // Starts the queue, then stores the counters, including the turn just counted.
        PlayNextAnim();
        SaveAnalyticVariables();
    }

    void SaveAnalyticVariables()
    {
        PlayerPrefs.SetInt(SAVE_UNDOSUSED, m_undosUsed);
        PlayerPrefs.SetInt(SAVE_TENSMADE, m_tensMade);
        PlayerPrefs.SetInt(SAVE_GAMEOVER, m_gameOver ? 1 : 0);
        PlayerPrefs.SetInt(SAVE_BOMBUSED, m_bombUsed ? 1 : 0);
        PlayerPrefs.SetInt(SAVE_NCOMBOS, m_nCombos);
        PlayerPrefs.SetInt(SAVE_NMULTILINES, m_nMultiLines);
        PlayerPrefs.SetInt(SAVE_NBOARDCLEARS, m_nBoardClears);
        PlayerPrefs.SetInt(SAVE_TURNSCOMPLETED, m_turnsCompleted);
    }

    /// <summary>
    /// Using a bomb clears the game-over flag, so AddScore accepts points again.
    /// </summary>
    void HandleActivateBomb()
    {
        m_bombUsed = true;
        m_gameOver = false;
    }

    /// <summary>
    /// Each bonus animation's callback calls this method again, so the queue drains one entry at a
    /// time. When it is empty, the bonus view is hidden and the undo button is restored.
    /// </summary>
    void PlayNextAnim()
    {
        if (m_animsToPlay.Count > 0)
        {
            if (m_undoButton.interactable)
            {
                m_undoButton.interactable = false;
                m_disabledUndo = true;
            }

            s_animating = true;

            m_bonusAnimator.gameObject.SetActive(true);
            // Takes the first queued action and removes it before running it, because running it
            // may lead straight back here.
            System.Action nextAnim = m_animsToPlay[0];
            m_animsToPlay.Remove(nextAnim);
            nextAnim();
        }
        else
        {
            m_bonusAnimator.gameObject.SetActive(false);
            s_animating = false;
            if (m_disabledUndo)
            {
                m_undoButton.interactable = true;
                m_disabledUndo = false;
            }
        }
    }

    /// <summary>
    /// Fixed bonus of 5, sent as a score event when the animation finishes.
    /// </summary>
    void PlayMultiline()
    {
        m_bonusAmount.text = "5";
        m_bonusAnimator.PlayAnimation(ANIM_MULTILINE, delegate ()
        {
            GameplayEvents.SendAddToScoreEvent(5);
            PlayNextAnim();
        }, 0f);
    }

    /// <summary>
    /// Bonus is combos times the turn score minus 5 per multiline; with combo 2, turn score 30 and
    /// 1 multiline that gives 2 × 25 = 50, shown as a ×3 multiplier.
    /// </summary>
    void PlayCombo()
    {
        int bonusScore = m_tenComboThisTurn * (m_scoreThisTurn - 5 * m_multilinesMadeThisTurn);
        m_bonusAmount.text = bonusScore.ToString();
        string multiplierText = string.Format(TextManager.Get("GameplayScreen.ComboMultiplier"), m_tenComboThisTurn + 1);
        m_bonusMultiplier.text = m_bonusMultiplierShadow1.text = m_bonusMultiplierShadow2.text = multiplierText;
        m_bonusAnimator.PlayAnimation(ANIM_COMBO, delegate ()
        {
            GameplayEvents.SendAddToScoreEvent(bonusScore);
            PlayNextAnim();
        }, 0f);
    }

    /// <summary>
    /// Fixed bonus of 10 for an empty grid.
    /// </summary>
    void PlayEmptyBoard()
    {
        m_bonusAmount.text = "10";
        m_bonusAnimator.PlayAnimation(ANIM_BOARDCLEARED1, delegate ()
        {
            GameplayEvents.SendAddToScoreEvent(10);
            PlayNextAnim();
        }, 0f);
    }

    /// <summary>
    /// Has three branches: a new best in negative levels, any other negative-level result, and a
    /// challenge. After them it reports analytics, resets the per-game counters and saves.
    /// </summary>
    public void HandleGameOver(bool triggerUI, GameoverLocation location)
    {
        m_gameOver = true;

        m_gameOverScoreText.text = m_score.ToString();
        m_gamesPlayed++;
        SaveDataManager.SetInt(GAMES_PLAYED_KEY, m_gamesPlayed);

        // Ad Events
        SendGameoverAdEvents();

        // The best score is updated here only for negative level numbers; challenges keep theirs
        // in the last branch.
        if (m_score > m_bestScore && LevelManager.Instance.GetLevelNumber() < 0)
        {
            m_bestScore = m_score;
            m_bestScoreText.text = string.Format("{0}", m_bestScore);
            SaveDataManager.SetInt(HIGHSCORE_KEY + LevelManager.Instance.GetLevelNumber(), m_bestScore);
            HapticFeedbackManager.NOTIFICATION_HAPTIC.Trigger(HapticFeedbackManager.HapticNotifier.Type.SUCCESS);
            AudioManager.Instance.PlayAudioClip("NewHighScore");
            if (triggerUI)
            {
                m_gameOverAnimator.PlayAnimation(ANIM_GAMEOVERNEWHIGHSCORE2);
            }

            // Post the score to the facebook leaderboard if logged in.
            if (LevelManager.Instance.GetLevelNumber() == -1 && FacebookHelper.IsLoggedIn())
            {
                FacebookHelper.PostLeaderboardScore(m_score, null);
            }

            int timesBeatenHighscore = SaveDataManager.GetInt(TIMES_BEATEN_KEY);
            timesBeatenHighscore++;
            SaveDataManager.SetInt(TIMES_BEATEN_KEY, timesBeatenHighscore);

            MenuObserver.Instance.FireTrigger(MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, timesBeatenHighscore);

            m_nextLevel.SetActive(false);
            m_restart.SetActive(true);
        }
        else if (LevelManager.Instance.GetLevelNumber() < 0)
        {
            if (triggerUI)
            {
                m_gameOverAnimator.PlayAnimation(ANIM_GAMEOVER2);
            }

            m_nextLevel.SetActive(false);
            m_restart.SetActive(true);
        }
        else // Challenge
        {
            m_bestScore = Mathf.Max(m_score, m_bestScore);
            SaveDataManager.SetInt(HIGHSCORE_KEY + LevelManager.Instance.GetLevelNumber(), m_bestScore);

            GameSettings settings = GameSettingsManager.Instance.GetGameSettings();

            // Counts every threshold the score meets. With thresholds 100, 200 and 300 and a score
            // of 250, two stars light up, so restart is offered and next level is hidden.
            if (m_challengeComplete)
            {
                LevelSettings level = LevelManager.Instance.GetCurrentLevel();
                int numStars = 0;

                for (int i = 0; i < level.starThresholds.Length; i++)
                {
                    m_stars[i].SetActive(m_score >= level.starThresholds[i]);

                    if (m_score >= level.starThresholds[i])
                        numStars++;
                }

                // With homeOnlyThreeStars set, a three-star finish hides both buttons.
                if (settings.homeOnlyThreeStars && numStars == 3)
                {
                    m_nextLevel.SetActive(false);
                    m_restart.SetActive(false);
                }
                else
                {
                    m_nextLevel.SetActive(numStars == 3);
                    m_restart.SetActive(!(numStars == 3));
                }

                LevelManager.Instance.SetCurrentLevelComplete(numStars);
                
                if (triggerUI)
                {
                    AudioManager.Instance.PlayAudioClip("YouWin");
                    m_gameOverAnimator.PlayAnimation(ANIM_CHALLENGECOMPLETE);
                }

                HapticFeedbackManager.NOTIFICATION_HAPTIC.Trigger(HapticFeedbackManager.HapticNotifier.Type.SUCCESS);

                MenuObserver.Instance.FireTrigger(MenuObserver.Triggers.COMPLETED_CHALLENGE);
            }
            else
            {
                m_nextLevel.SetActive(false);
                m_restart.SetActive(true);

                m_gameOverScoreText.text = m_score.ToString();

                // Need this as we want to re-unlock hint should we fail first time as it will be reregistered.
                LevelManager.Instance.ResetJustCompleted();

                AudioManager.Instance.PlayAudioClip("GameOver");

                // Shows the lives before and after deducting one; at zero lives both restart and
                // next level are hidden.
                if (settings.livesSettings.enabled)
                {
                    m_previousNumLives.text = LivesManager.Instance.GetNumLives().ToString();
                    LivesManager.Instance.DeductLife();
                    m_newNumLives.text = LivesManager.Instance.GetNumLives().ToString();

                    if (LivesManager.Instance.GetNumLives() == 0)
                    {
                        m_nextLevel.SetActive(false);
                        m_restart.SetActive(false);
                    }

                    // Home and restart stay disabled until the life-lost animation that follows
                    // the failure animation has finished.
                    if (triggerUI)
                    {
                        m_homeButton.interactable = false;
                        m_restartButton.interactable = false;

                        m_gameOverAnimator.PlayAnimation(ANIM_CHALLENGEFAILED,
                        delegate ()
                        {
                            m_lifeLostUI.SetActive(true);
                            AudioManager.Instance.PlayAudioClip("LifeLost");
                            m_gameOverAnimator.PlayAnimation(ANIM_CHALLENGELIFELOST,
                            delegate ()
                            {
                                m_homeButton.interactable = true;
                                m_restartButton.interactable = true;
                            }, 0f);
                        }, 0f);
                    }
                }
                else
                {
                    if (triggerUI)
                    {
                        m_gameOverAnimator.PlayAnimation(ANIM_CHALLENGEFAILED);
                    }
                }
            }
        }

        SaveDataManager.SetInt(PREFS_KEY + LevelManager.Instance.GetLevelNumber(), 0);
        // Sent before the counters below are reset, so it reports this game's values.
        SendGameOverAnalytics(location);

        m_tensMade = 0;
        m_undosUsed = 0;
        m_gameOver = false;
        m_bombUsed = false;

        m_nCombos = 0;
        m_nMultiLines = 0;
        m_nBoardClears = 0;

        m_turnsCompleted = 0;

        // m_undosUsed is 0 by now, so this writes the final score, which is not reset, into undo
        // slot 0.
        Save(m_undosUsed);
        SaveAnalyticVariables();
        // Saved as not over for the next game; this one takes no more score until a restart or a bomb.
        m_gameOver = true;

        // Activate any reward that depends upon certain stars reached
        ThemeManager.Instance.CheckStarReward(StarsCount());

        // Saves after the star reward check, so the reward state is included.
        TensSaveManager.Instance.Save();
    }

    /// <summary>
    /// Adds the stars of every unlocked level; the challenges array needs at least that many
    /// entries.
    /// </summary>
    int StarsCount()
    {
        LevelSettings[] challenges = LevelManager.Instance.GetChallenges();
        int levelsUnlocks = LevelManager.Instance.GetCurrentUnlockedLevel();
        int count = 0;
        for (int i = 0; i < levelsUnlocks; i++)
        {
            count += LevelTile.GetNumberStars(i, challenges[i]);
        }
        return count;
    }

    private void SendGameoverAdEvents()
    {
        // The checks do not exclude each other. A score of 600 sends the 100, 200, 300 and 500
        // events, and a score of exactly 100 sends the 100 one.
        if (m_score >= 100)
        {
            Dispatcher.SendAdEvent("score_100_or_more");
        }

        if (m_score >= 200)
        {
            Dispatcher.SendAdEvent("score_200_or_more");
        }

        if (m_score >= 300)
        {
            Dispatcher.SendAdEvent("score_300_or_more");
        }

        if (m_score >= 500)
        {
            Dispatcher.SendAdEvent("score_500_or_more");
        }

        if (m_score >= 750)
        {
            Dispatcher.SendAdEvent("score_750_or_more");
        }

        if (m_score >= 1000)
        {
            Dispatcher.SendAdEvent("score_1000_or_more");
        }

        if (m_score >= 1500)
        {
            Dispatcher.SendAdEvent("score_1500_or_more");
        }

        if (m_score >= 2000)
        {
            Dispatcher.SendAdEvent("score_2000_or_more");
        }

        // Games-played events check for exact counts, so each one fires only on the game that
        // reaches that count.
        if (m_gamesPlayed == 5)
        {
            Dispatcher.SendAdEvent("played_5_games");
        }

        if (m_gamesPlayed == 10)
        {
            Dispatcher.SendAdEvent("played_10_games");
        }

        if (m_gamesPlayed == 25)
        {
            Dispatcher.SendAdEvent("played_25_games");
        }

        if (m_gamesPlayed == 50)
        {
            Dispatcher.SendAdEvent("played_50_games");
        }

        if (m_gamesPlayed == 75)
        {
            Dispatcher.SendAdEvent("played_75_games");
        }

        if (m_gamesPlayed == 100)
        {
            Dispatcher.SendAdEvent("played_100_games");
        }
    }

    private void SendChallengeCompleteAdEvents()
    {
        // Level numbers start at zero, so level 4 is reported as challenge 5; this runs from
        // AddScore when the third threshold is reached.
        if (LevelManager.Instance.GetLevelNumber() == 4)
        {
            Dispatcher.SendAdEvent("complete_challange_5");
        }

        if (LevelManager.Instance.GetLevelNumber() == 9)
        {
            Dispatcher.SendAdEvent("complete_challange_10");
        }

        if (LevelManager.Instance.GetLevelNumber() == 14)
        {
            Dispatcher.SendAdEvent("complete_challange_15");
        }

        if (LevelManager.Instance.GetLevelNumber() == 19)
        {
            Dispatcher.SendAdEvent("complete_challange_20");
        }
    }

    /// <summary>
    /// Only shows the score and plays the game-over animation; it neither sets m_gameOver nor
    /// saves.
    /// </summary>
    void HandleNoMovesLeft()
    {
        m_gameOverScoreText.text = m_score.ToString();
        m_gameOverAnimator.PlayAnimation(ANIM_GAMEOVER2);
    }

    void SendGameOverAnalytics(GameoverLocation location)
    {
        if (location == GameoverLocation.CHALLENGE_COMPLETE)
            return;

        // Ten fields, filled with the values current before HandleGameOver resets its counters.
        Dispatcher.Param[] parameters = new Dispatcher.Param[10];
        parameters[0] = new Dispatcher.Param()
        {
            name = "score",
            value = m_score
        };
        parameters[1] = new Dispatcher.Param()
        {
            name = "tens_made",
            value = m_tensMade
        };
        parameters[2] = new Dispatcher.Param()
        {
            name = "undos_used",
            value = m_undosUsed
        };
        parameters[3] = new Dispatcher.Param()
        {
            name = "bomb_used",
            value = m_bombUsed
        };
        parameters[4] = new Dispatcher.Param()
        {
            name = "level_number",
            value = LevelManager.Instance.GetLevelNumber()
        };
        parameters[5] = new Dispatcher.Param()
        {
            name = "location",
            value = location.ToString()
        };
        parameters[6] = new Dispatcher.Param()
        {
            name = "time_started",
            value = m_timeStampStarted
        };
        parameters[7] = new Dispatcher.Param()
        {
            name = "combos_done",
            value = m_nCombos
        };
        parameters[8] = new Dispatcher.Param()
        {
            name = "multiline_done",
            value = m_nMultiLines
        };
        parameters[9] = new Dispatcher.Param()
        {
            name = "clears_done",
            value = m_nBoardClears
        };

        Dispatcher.SendEvent("tens_game_over", parameters);
    }
    
    /// <summary>
    /// Five clips, indexed by the turn score in AddScore.
    /// </summary>
    string[] m_scoreSounds = { "TenMadePhase5-1", "TenMadePhase5-2", "TenMadePhase5-3", "TenMadePhase5-4", "TenMadePhase5-5" };

    // Animation variable
    List<System.Action> m_animsToPlay = new List<System.Action>();
    /// <summary>
    /// Time.time of the last ten made this turn; 0 means none yet.
    /// </summary>
    float m_lastCombo;
    /// <summary>
    /// Epoch milliseconds when the level's game began, read from save data and sent as
    /// time_started.
    /// </summary>
    long m_timeStampStarted;
    /// <summary>
    /// Epoch milliseconds when the current session's timing began.
    /// </summary>
    long m_currentSessionStarted;
    /// <summary>
    /// Points added since the turn started, bonuses included; it picks the score sound and feeds
    /// the combo bonus.
    /// </summary>
    int m_scoreThisTurn;
    /// <summary>
    /// Starts at -1, so the first ten in a frame brings it to 0.
    /// </summary>
    int m_multilinesMadeThisTurn;
    /// <summary>
    /// Starts at -1, so the first frame with a ten brings it to 0.
    /// </summary>
    int m_tenComboThisTurn;
    int m_score;
    int m_bestScore;
    int m_undosUsed;
    int m_tensMade;
    int m_gamesPlayed;
    Vector2[] m_targetParentBarsSize;
    /// <summary>
    /// True while the score splat is showing; StopSplat clears it and fades the splat unless
    /// AddScore sets it again.
    /// </summary>
    bool m_newSplat;
    bool m_comboBonus;
    /// <summary>
    /// Set when the first star threshold is reached; it decides whether HandleGameOver treats the
    /// challenge as won.
    /// </summary>
    bool m_challengeComplete;
    /// <summary>
    /// Blocks AddScore; HandleGameOver leaves it true, and Restart or a bomb clear it.
    /// </summary>
    bool m_gameOver;
    bool m_bombUsed;

    long m_previousGameTime; // in ms

    /// <summary>
    /// Per-game totals, stored in PlayerPrefs and sent with the game-over analytics.
    /// </summary>
    int m_nMultiLines;
    int m_nCombos;
    int m_nBoardClears;

    /// <summary>
    /// Counts turns for the timed ad popup; it is stored under the public TurnsCompleted key.
    /// </summary>
    int m_turnsCompleted;

    // STATICS
    static Vector3 s_position;
    /// <summary>
    /// Static, so IsAnimating reflects whichever instance last changed it.
    /// </summary>
    static bool s_animating;
}
