/*
 * Runs the in-game screen around the board. In Awake it subscribes to gameplay, back-button and
 * ad-start events, and in OnDestroy it unsubscribes. It answers those events by showing or hiding
 * the pause, help, game-over, no-moves and timed-ad overlays, and by enabling or disabling the
 * dice tray. Retry, quit, next-level and undo buttons go through AdsManager, which often tries an
 * interstitial and continues in its callback. The level number picks the branch throughout:
 * negative values take the endless path (share popup, collection button), and zero or above take
 * the challenge path. State that outlives the screen is kept in PlayerPrefs and SaveDataManager.
 */
using System;
using System.Collections;
using Core.Utils;
using Core.Ads;
using Core.Analytics;
using UI;
using System.Collections.Generic;
using Core.Debugging;
using Core.Market;
using TensServerObjects;
using UnityEngine;
using UnityEngine.UI;

public class GameplayScreen : UI.Screen {
	private const string ANIM_HELPOUT = "HelpOut";
	private const string ANIM_HELPIN = "HelpIn";
	private const string ANIM_POPUPIN = "PopUpIn";
	private const string ANIM_POPUPOUT = "PopUpOut";
	private const string ANIM_QUITCONFIRMATION = "QuitConfirmation";
	private const string ANIM_RESTARTCONFIRMATION = "RestartConfirmation";
	private const string ANIM_QUITCANCEL = "QuitCancel";
	private const string ANIM_RESTARTCANCEL = "RestartCancel";
	private const string ANIM_UNDOPOPUPIN = "UndoPopUpIn";
	private const string ANIM_UNDOPOPUPOUT = "UndoPopUpOut";
	private const string ANIM_TARGETSCOREMESSAGEIN = "TargetScoreMessageIN";
	private const string TIMED_POPUP_INTERSTITIAL_LOCATION = "timed_popup_interstitial_location";
	private const string AUDIO_KEY = "audio";

	[SerializeField] private UI.Screen m_startScreenPrefab;
	[SerializeField] private UI.Screen m_challengeScreenPrefab;

	[SerializeField] private GameObject m_helpButton;
	[SerializeField] private GameObject m_gameOverUI;
	[SerializeField] private GameObject m_pauseUI;
    [SerializeField] private GameObject m_helpUI;
    [SerializeField] private GameObject m_noAdsButton;
	[SerializeField] private GameObject m_collectionButton;
	[SerializeField] private UIAnimator m_helpAnimator;
	[SerializeField] private UIAnimator m_pauseAnimator;
	[SerializeField] private UIAnimator m_challengeAnimator;
	[SerializeField] private UIAnimator m_timedAdAnimator;

	[SerializeField] private GameObject m_noMovesLeftOptions;
	[SerializeField] private GameObject m_highscoreObject;
	[SerializeField] private GameObject m_options;
	[SerializeField] private GameObject m_watchVideoIcon;

	[SerializeField] private DiceGroupTray m_tray;
	[SerializeField] private GridCreator m_grid;
	[SerializeField] private ScoreBar m_scoreBar;
	[SerializeField] private UI.Screen m_collectionScreenPrefab;
	[SerializeField] private GameObject m_noConnectionPopup;
	[SerializeField] private FTUE m_ftue;

	[SerializeField] private GameObject m_timedAdPopup;

	[SerializeField] private GameObject m_shareMomentPopupModel;
	[SerializeField] private Transform m_shareMomentContainer;

	[SerializeField] private Text m_noAdsPriceText;

	[SerializeField] private Animator m_audioToggleAnim;

	[SerializeField] private GameObject m_hideAllLayout;
	[SerializeField] private GameObject m_homeLife;
	[SerializeField] private GameObject m_restartLife;

	/// <summary>
	/// Latest grid snapshot, written by OnPostRenderSnapShot and read by ShowShareMoment.
	/// </summary>
	private Texture2D m_textureSnap;
	
	private long m_timeSinceGameStart;
	/// <summary>
	/// Set when an ad starts and cleared on the next app resume, so OnApplicationPause does not
	/// open the pause menu on return from that ad.
	/// </summary>
	private bool m_interstitialPlaying;
	/// <summary>
	/// Last location passed to HandleGameOver; NoAdsFinished uses it to label where a purchase
	/// happened.
	/// </summary>
	private ScoreBar.GameoverLocation m_gameOverLocation;

	protected override void Awake()
	{
		base.Awake();
		// Opening the screen counts as one game toward the interstitial counters, just as each
		// later Restart event does.
		IncrementGamesPlayed();
		m_noAdsButton.SetActive(AdsManager.Instance.GetAdsEnabled());
		// The collection button appears only in endless mode, and the help button only when the
		// level number is exactly -1.
		m_collectionButton.SetActive(LevelManager.Instance.GetLevelNumber() < 0);
		m_gameOverUI.SetActive(false);
		m_pauseUI.SetActive(false);
		m_helpButton.SetActive(LevelManager.Instance.GetLevelNumber() == -1);
		
		if (m_watchVideoIcon != null)
		{
			m_watchVideoIcon.SetActive(!GameSettingsManager.Instance.ShouldBlockBombAds() && GameSettingsManager.Instance.ShowAdsIcon());
		}

		GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
		// Life icons are only touched in challenge levels; in endless they keep their scene state.
		if (LevelManager.Instance.GetLevelNumber() >= 0)
		{
			m_homeLife.SetActive(settings.livesSettings.enabled);
			m_restartLife.SetActive(settings.livesSettings.enabled);
		}


        // Each handler added here must also be removed in OnDestroy, or the events keep calling
        // into a destroyed screen.
        GameplayEvents.GameOver += HandleGameOver;
        GameplayEvents.Restart += IncrementGamesPlayed;
        GameplayEvents.NoMovesLeft += HandleNoMovesLeft;
        GameplayEvents.ActivateBomb += HandleActivateBomb;
        GameplayEvents.TurnComplete += HandleTurnComplete;
        GeneralEvents.SystemBackPressed += HandleSystemBackPressed;
        AdEvents.AdStartedShow += HandleAdStartedShow;
        AdsManager.Instance.LoadInterstitial();
	}
	
	/// <summary>
	/// Runs after every turn. The popup opens only when settings allow it for the cumulative and
	/// current game lengths and the stored turn count, the popup is not already open, and the ad it
	/// would offer is ready.
	/// </summary>
	private void TryShowTimedAdPopup()
	{
		if (GameSettingsUtils.CanDisplayTimedAdPopup(m_scoreBar.GetCumulativeGameLength(), m_scoreBar.GetCurrentGameLength(), PlayerPrefs.GetInt("TurnsCompleted", 0)) == true && m_timedAdPopup.activeInHierarchy == false && IsAdReady() == true)
		{
			m_timedAdPopup.SetActive(true);
			
			// Restarts the score bar's timed-ad clock so the popup does not come straight back.
			m_scoreBar.ResetTimedAd();
			
			m_noAdsPriceText.text = ProductManager.Instance.GetLocalisedPrice(ProductManager.Instance.GetNoAdsProductID());

			m_timedAdAnimator.PlayAnimation(ANIM_POPUPIN);

			// The tray stays locked while the popup is open; CloseTimedAdPopup unlocks it.
			m_tray.DisableAllGroups(true);

			Dispatcher.SendEvent("ad_interrupt_shown");
		}
	}

	/// <summary>
	/// Checks readiness for the same ad type that OnWatchAdInterruptPressed will show: an
	/// interstitial or a user-requested video, depending on the setting.
	/// </summary>
	private bool IsAdReady() {
		if (GameSettingsManager.Instance.GetGameSettings().timedAdIsInterstitial) {
			return AdsManager.Instance.IsInterstitialReady();
		}
		return AdsManager.Instance.CanShowUserRequestedAd();
	}

	private void CloseTimedAdPopup()
	{
		Debugger.Log("close timed ad popup", 19);
		m_timedAdPopup.SetActive(false);
		m_tray.DisableAllGroups(false);
		// Clears the stored play time for this level's key. For example, level -1 writes "0" to
		// "game_time-1".
		SaveDataManager.SetString("game_time" + LevelManager.Instance.GetLevelNumber(), "0");
	}

	public void OnWatchAdInterruptPressed()
	{
		PlayAudioClip("ButtonPositive");
		Dispatcher.SendEvent("ad_interrupt_watch_ad");
		Debugger.Log("Watch timed ad to continue", 19);

		GameSettings gameSettings = GameSettingsManager.Instance.GetGameSettings();
		// On the interstitial path the popup closes in the ad's callback with no out-animation. On
		// the video path it closes only after a Finished result; a skipped or failed video leaves
		// it open.
		if (gameSettings.timedAdIsInterstitial) {
			AdsManager.Instance.TryToShowInterstitial(TIMED_POPUP_INTERSTITIAL_LOCATION, CloseTimedAdPopup);
		} else {
            AdsManager.Instance.ShowUserRequestedAd(result => {
                 if (result == AdsManager.VideoResult.Finished) {
                     Dispatcher.SendEvent("ad_video_continue");
                    m_timedAdAnimator.PlayAnimation(ANIM_POPUPOUT, CloseTimedAdPopup, 0f);
                }
            });
		}
	}

	public void ToggleSFX(bool isOn)
	{
		// A single switch drives both music and sound effects.
		AudioManager.Instance.MusicEnabled = isOn;
		AudioManager.Instance.SfxEnabled = isOn;

		if (isOn) {
			m_audioToggleAnim.Play("AudioOff2On");
		} else {
			m_audioToggleAnim.Play("AudioOn2Off");
		}

		// Reads as (stored == 1) != isOn, so storage and analytics change only when the stored
		// state differs. A missing key reads as 0 here, so switching on with nothing stored writes
		// 1 and sends the event.
		if (PlayerPrefs.GetInt(AUDIO_KEY) == 1 != isOn)
		{
			if (isOn)
			{
				PlayerPrefs.SetInt(AUDIO_KEY, 1);
			}
			else
			{
				PlayerPrefs.SetInt(AUDIO_KEY, 0);
			}

			Dispatcher.SendEvent("pause_menu_sound", "enabled", isOn);
		}
	}

	protected override void Start()
	{
		base.Start();
		m_ftue.TryBeginFTUE();
	}

	/// <summary>
	/// Endless games and challenges use separate counters. Both are incremented here and never
	/// reset by this class.
	/// </summary>
	private void IncrementGamesPlayed()
	{
		if (LevelManager.Instance.GetLevelNumber() >= 0)
		{
			int challengesSinceLast = PlayerPrefs.GetInt("challenges_since_last_interstitial", 0) + 1;
			PlayerPrefs.SetInt("challenges_since_last_interstitial", challengesSinceLast);
		}
		else
		{
			int count = PlayerPrefs.GetInt("games_since_last_interstitial", 0) + 1;
			PlayerPrefs.SetInt("games_since_last_interstitial", count);
		}
	}

	public override void TransitionedIn()
	{
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		GameplayEvents.GameOver -= HandleGameOver;
		GameplayEvents.NoMovesLeft -= HandleNoMovesLeft;
		GameplayEvents.Restart -= IncrementGamesPlayed;
		GameplayEvents.ActivateBomb -= HandleActivateBomb;
		GameplayEvents.TurnComplete -= HandleTurnComplete;
		GeneralEvents.SystemBackPressed -= HandleSystemBackPressed;
		AdEvents.AdStartedShow -= HandleAdStartedShow;
	}

	private void HandleTurnComplete()
	{
		TryShowTimedAdPopup();
	}

	private void HandleSystemBackPressed()
	{
		// Back closes an open pause or help overlay. Otherwise it opens pause, but only once FTUE
		// is done and the game-over panel is hidden.
		if (m_pauseUI.activeInHierarchy || m_helpUI.activeInHierarchy) {
			OnResumePressed();
		} else if (LevelManager.Instance.GetFTUECompeleted() && !m_gameOverUI.activeInHierarchy) {
			OnPausedPressed();
		}
	}

	private void HandleAdStartedShow()
	{
		m_interstitialPlaying = true;
		// The timed-ad clock restarts so the timed popup does not follow right after an ad.
		m_scoreBar.ResetTimedAd();
	}

	private void HandleNoMovesLeft()
	{
		// Captures the grid for the share popup that HandleGameOver shows if the player declines
		// the video.
		DoScreenShot();
		
		// Shows the game-over panel in its no-moves variant, with continue options and without
		// highscore, options or no-ads. The tray stays locked until a bomb is activated or the
		// game restarts.
		m_noMovesLeftOptions.SetActive(true);
		m_noAdsButton.SetActive(false);
		m_options.SetActive(false);
		m_highscoreObject.SetActive(false);
		m_gameOverUI.SetActive(true);
		m_tray.DisableAllGroups(true);
	}
	
	private void HandleActivateBomb()
	{
		m_tray.DisableAllGroups(false);
	}

	private IEnumerator OnPostRenderSnapShot(Action callback)
	{
		// Waits for the end of the frame so the grid has rendered before the canvas snapshot is
		// taken.
		yield return new WaitForEndOfFrame();

		RectTransform rectT = (RectTransform)m_grid.transform;
		// The callback runs only after the texture is stored, so a follow-up such as
		// ShowShareMoment reads the new snapshot.
		SnapShot.TakeCanvasSnapshot(rectT, texture2d => {
			m_textureSnap = texture2d;
			if (callback != null) {
				callback();
			}
		});
	}

	private void DoScreenShot(Action callback = null)
	{
		StartCoroutine(OnPostRenderSnapShot(callback));
	}


	private void ShowShareMoment()
	{
		PopupShareMoment.ShowPopup(m_textureSnap, m_scoreBar.Score, m_shareMomentContainer, m_shareMomentPopupModel);
	}

	private void HandleGameOver(bool triggerUI, ScoreBar.GameoverLocation location)
	{
		m_gameOverLocation = location;
		// The share popup appears only in endless mode. GAME_OVER takes a fresh snapshot first;
		// VIDEO_NO_THANKS reuses the one taken in HandleNoMovesLeft.
		if (LevelManager.Instance.GetLevelNumber() < 0)
		{
			if (location == ScoreBar.GameoverLocation.GAME_OVER) {
				DoScreenShot(ShowShareMoment);
			} else if (location == ScoreBar.GameoverLocation.VIDEO_NO_THANKS) {
				ShowShareMoment();
			}
		}
		
		// Switches the panel to its standard variant, with highscore, options and no-ads shown if
		// ads are on.
		m_noMovesLeftOptions.SetActive(false);
		m_noAdsButton.SetActive(AdsManager.Instance.GetAdsEnabled());
		m_highscoreObject.SetActive(true);
		m_options.SetActive(true);
		m_gameOverUI.SetActive(true);
		m_scoreBar.HandleGameOver(triggerUI, location);
	}

	public void OnUndoPressed()
	{
		// Ignored while a bomb animates. If undo ads are not blocked, the first undo (flag
		// "first_undo", default 1) after FTUE or in a challenge opens a confirmation in the pause
		// UI instead of undoing. Later undos run at once.
		if (!Counter.IsBombAnimating()) {
			if (GameSettingsManager.Instance.ShouldBlockUndoAds()) {
				m_grid.OnUndoPressed();
            } else if (SaveDataManager.GetInt("first_undo", 1) == 1 && (LevelManager.Instance.GetFTUECompeleted() || LevelManager.Instance.GetLevelNumber() >= 0)) {
                m_pauseUI.SetActive(true);
                m_pauseAnimator.PlayAnimation(ANIM_UNDOPOPUPIN);
			} else {
				m_grid.OnUndoPressed();
			}
		}
	}

	public void OnUndoConfirm()
	{
        // Clearing the flag means later undos skip the confirmation.
        SaveDataManager.SetInt("first_undo", 0);
		m_grid.OnUndoPressed();
		m_pauseAnimator.PlayAnimation(ANIM_UNDOPOPUPOUT, () => {
			m_pauseUI.SetActive(false);
		}, 0f);
	}

	public void OnUndoCancel()
	{
		m_pauseAnimator.PlayAnimation(ANIM_UNDOPOPUPOUT, () => {
			m_pauseUI.SetActive(false);
		}, 0f);
	}

	public void OnCollectionScreenPressed()
	{
		if (!Counter.IsBombAnimating()) {
			// Replaces this screen with the collection screen and tells it to replace rather than
			// pop when back is pressed.
			ShopScreen screen = ScreenManager.Instance.ReplaceScreen(m_collectionScreenPrefab) as ShopScreen;
			screen.SetReplaceOnBackClicked();
		}
	}
	
	private void StartNewLevel()
	{
		m_challengeAnimator.gameObject.SetActive(true);
		PlayAudioClip("ChallengeStartWithWoosh");
		// Reloads grid and score bar for the level already set by OnNextLevelPressed, and reports
		// the transition as a win.
		m_challengeAnimator.PlayAnimation(ANIM_TARGETSCOREMESSAGEIN);
		m_grid.ReloadGrid();
		m_gameOverUI.SetActive(false);
		m_scoreBar.Reload();

		SendAdventureEndAnalyitics("next_level", true);
	}

	public void OnNextLevelPressed()
	{
		PlayAudioClip("ButtonPositive");
		// The level advances before any ad or reload, so StartNewLevel loads the new level.
		LevelManager.Instance.SetNextLevel();
		GridPiece.ResetDiceOnGrid();
		// StartNewLevel runs exactly once, from the callback: when the interstitial finishes, or at
		// once if none was shown.
		if (AdsManager.Instance.TryToShowInterstitial("interstitial_next_level", StartNewLevel)) {
			// The interstitial time is recorded only when an ad actually shows.
			InterstitialStartedShow();
		}
	}

	public void OnContinuePressed()
	{
		// Records that the continue video was offered; OnRetry and OnQuitEvents reset this flag to
		// 0.
		SaveDataManager.SetInt("video_offered", 1);

		// When bomb ads are blocked, the bomb is granted at once with no video.
		if (GameSettingsManager.Instance.ShouldBlockBombAds())
		{
			m_noMovesLeftOptions.gameObject.SetActive(false);
			m_gameOverUI.SetActive(false);
			m_tray.DisableAllGroups(false);
			
			GameplayEvents.SendActivateBombEvent();
		}
		else
		{
			bool networkReachable = (Application.internetReachability != NetworkReachability.NotReachable);

			// Without network the no-connection popup opens and no ad is requested.
			if (!networkReachable)
			{
				m_noConnectionPopup.SetActive(true);
				return;
			}

			// Only a Finished video hides the panel, unlocks the tray and grants the bomb. Any
			// other result leaves the no-moves options in place.
			AdsManager.Instance.ShowUserRequestedAd(result => {
					if (result == AdsManager.VideoResult.Finished)
					{
                         Dispatcher.SendEvent("ad_video_continue");
						m_noMovesLeftOptions.gameObject.SetActive(false);
						m_gameOverUI.SetActive(false);
						m_tray.DisableAllGroups(false);
						
						GameplayEvents.SendActivateBombEvent();
					}
				});
			}
	}

	public void OnNoThanksPressed()
	{
		PlayAudioClip("ButtonPositive");
		// This event reaches HandleGameOver, which shows the share popup in endless mode and
		// switches to the standard game-over panel.
		GameplayEvents.SendGameOverEvent(true, ScoreBar.GameoverLocation.VIDEO_NO_THANKS);
		Dispatcher.SendEvent("game_over_no_thanks_pressed");
	}

	public void OnPauseQuitSelected()
	{
		PlayAudioClip("ButtonPositive");
		m_pauseAnimator.PlayAnimation(ANIM_QUITCONFIRMATION);
	}

	public void OnPauseRestartSelected()
	{
		PlayAudioClip("ButtonPositive");
		m_pauseAnimator.PlayAnimation(ANIM_RESTARTCONFIRMATION);
	}

	public void OnGameOverRetryPressed()
	{
		PlayAudioClip("ButtonPositive");
		// The game is reset before the interstitial attempt, so the board is already fresh when
		// the ad closes.
		OnRetry();
        PopupShareMoment.HidePopup();

        if (AdsManager.Instance.TryToShowInterstitial("interstitial_game_over_retry", InterstitialStartedShow)) {
			InterstitialStartedShow();
		}

		int levelNumber = LevelManager.Instance.GetLevelNumber();
		if (levelNumber < 0)
		{
			SendGameOverRetryPressedAnalytics();
		}
		else
		{
			// Counts as a win when the current level equals the level just completed.
			SendAdventureEndAnalyitics("retry", LevelManager.Instance.GetLevelNumber() == LevelManager.Instance.GetJustCompletedLevel());
		}
	}

	public void OnPauseMenuRetryPressed()
	{
		PlayAudioClip("ButtonPositive");
		int levelNumber = LevelManager.Instance.GetLevelNumber();
		// Records the abandoned game without score-bar UI. HandleGameOver still turns the
		// game-over panel on, and OnRetry below turns it off again, so this order matters.
		GameplayEvents.SendGameOverEvent(false, ScoreBar.GameoverLocation.PAUSE_RETRY);
		OnRetry();
		
		if (AdsManager.Instance.TryToShowInterstitial("interstitial_pause_retry")) {
			InterstitialStartedShow();
		}
		SendPauseMenuRetryPressedAnalytics(levelNumber);
	}

	private void OnRetry()
	{
		// Preloads the next interstitial, hides both panels, resets the continue offer, and fires
		// Restart, which also increments the games-played counters.
		AdsManager.Instance.LoadInterstitial();

		m_gameOverUI.SetActive(false);
		m_pauseAnimator.PlayAnimation(ANIM_POPUPOUT, () => {
			m_pauseUI.SetActive(false);
		}, 0f);
		SaveDataManager.SetInt("video_offered", 0);
		GameplayEvents.SendRestartEvent();
	}

    public bool IsMenuPopupActive() {
        // Uses each panel's own active flag, not activeInHierarchy.
        return m_pauseUI.activeSelf || m_gameOverUI.activeSelf;
    }

	public void OnGameOverHomePressed()
	{
		// Restart and quit analytics fire first. When an ad shows, m_hideAllLayout covers the
		// screen until OnQuit navigates in the ad callback.
		OnQuitEvents();
		PlayAudioClip("ButtonPositive");
		// OnQuit runs from the callback: when the ad closes, or at once if no ad shows.
		if (AdsManager.Instance.TryToShowInterstitial("interstitial_game_over_home", OnQuit))
		{
			m_hideAllLayout.SetActive(true);
			InterstitialStartedShow();
		}
		
		int levelNumber = LevelManager.Instance.GetLevelNumber();
		if (levelNumber < 0)
		{
			SendGameOverHomePressedAnalytics();
		}
		else
		{
			SendAdventureEndAnalyitics("home", LevelManager.Instance.GetLevelNumber() == LevelManager.Instance.GetJustCompletedLevel());
		}
	}
	
	public void OnPauseMenuQuitPressed()
	{
		PlayAudioClip("ButtonPositive");
		// Unlike the game-over home button, this navigates straight away rather than waiting for
		// the ad to close.
		GameplayEvents.SendGameOverEvent(false, ScoreBar.GameoverLocation.PAUSE_QUIT);
		if (AdsManager.Instance.TryToShowInterstitial("interstitial_pause_quit")) {
			InterstitialStartedShow();
		}
		OnQuitEvents();
		OnQuit();
	}

	private void InterstitialStartedShow()
	{
		// Only challenges record the interstitial time, as epoch milliseconds.
		if (LevelManager.Instance.GetLevelNumber() >= 0)
		{
			GameSettingsUtils.SetInterstialTimeChallenges(Date.GetEpochTimeMills());
		}
	}
	
	private void OnQuitEvents()
	{
		SaveDataManager.SetInt("video_offered", 0);
		GameplayEvents.SendRestartEvent();
		SendQuitPressedAnalytics();
	}

	private void OnQuit()
	{
		// Challenges return to the challenge screen. Endless pops back if another screen is
		// underneath; with a stack count of 1 it replaces itself with the start screen.
		if (LevelManager.Instance.GetLevelNumber() >= 0)
		{
			ScreenManager.Instance.ReplaceScreen(m_challengeScreenPrefab);
		}
		else if (ScreenManager.Instance.GetScreenStackCount() > 1)
		{
			ScreenManager.Instance.PopScreen();
		}
		else
		{
			ScreenManager.Instance.ReplaceScreen(m_startScreenPrefab);
		}
	}

	public void OnPausedPressed()
	{
		if (!Counter.IsBombAnimating()) {
			m_pauseUI.SetActive(true);
			// Re-applies the stored audio state, treating a missing key as on (1), so the toggle
			// animation matches it.
			ToggleSFX(PlayerPrefs.GetInt(AUDIO_KEY, 1) == 1);
			m_pauseAnimator.PlayAnimation(ANIM_POPUPIN);
			PlayAudioClip("ButtonPositive");
			SendPausePressedAnalytics();
		}
	}

	public void OnResumePressed()
	{
		PlayAudioClip("ButtonNegative");

		// Help takes priority and unlocks the tray; closing pause leaves the tray as it was. Each
		// panel is deactivated once its out-animation ends.
		if (m_helpUI.activeInHierarchy)
		{
			m_tray.DisableAllGroups(false);
			m_helpAnimator.PlayAnimation(ANIM_HELPOUT, () => {
				m_helpUI.SetActive(false);
			}, 0f);
		}
		else if (m_pauseUI.activeInHierarchy)
		{
			m_pauseAnimator.PlayAnimation(ANIM_POPUPOUT, () => {
				m_pauseUI.SetActive(false);
			}, 0f);
		}
	}

	public void OnPurchaseNoAds()
	{
		PlayAudioClip("ButtonPositive");
		bool networkReachable = (Application.internetReachability != NetworkReachability.NotReachable);

		if (!networkReachable)
		{
			m_noConnectionPopup.SetActive(true);
			return;
		}

		// NoAdsFinished receives the purchase result.
		ProductManager.Instance.BuyProduct(ProductManager.Instance.GetNoAdsProductID(), NoAdsFinished);
	}

	private void OnApplicationPause(bool paused)
	{
		// On Android, returning from the background opens the pause menu, except after an ad, when
		// a panel is already open, or before FTUE is done.
		if (Application.platform == RuntimePlatform.Android && !paused && !m_interstitialPlaying && !m_pauseUI.activeInHierarchy && !m_gameOverUI.activeInHierarchy && LevelManager.Instance.GetFTUECompeleted()) {
			OnPausedPressed();
		}

		// Cleared on every resume, so only the first resume after an ad start is skipped.
		if (!paused) {
			m_interstitialPlaying = false;
		}
	}

	private void NoAdsFinished(ProductManager.PurchaseResult result)
	{
		// On success, ads are turned off, an open timed-ad popup is animated closed, and the
		// purchase is reported by context: the popup first, otherwise the last game-over location.
		// Failure is only logged.
		if (result == ProductManager.PurchaseResult.SUCCESS)
		{
			AdsManager.Instance.OnPurchasedNoAds();
			if (m_timedAdPopup.activeInHierarchy)
			{
				Dispatcher.SendEvent("no_ads_purchased", "location", "ad_interrupt");
				m_timedAdAnimator.PlayAnimation(ANIM_POPUPOUT, CloseTimedAdPopup, 0f);
			}
			else if (m_gameOverLocation == ScoreBar.GameoverLocation.CHALLENGE_COMPLETE)
			{
				Dispatcher.SendEvent("no_ads_purchased", "location", "challenge_complete");
			}
			else if (m_gameOverLocation == ScoreBar.GameoverLocation.GAME_OVER || m_gameOverLocation == ScoreBar.GameoverLocation.VIDEO_NO_THANKS)
			{
				if (LevelManager.Instance.GetLevelNumber() < 0)
				{
					Dispatcher.SendEvent("no_ads_purchased", "location", "endless_failed");
				}
				else
				{
					Dispatcher.SendEvent("no_ads_purchased", "location", "challenge_failed");
				}
			}

			m_noAdsButton.SetActive(false);
		}
		else
		{
			Debugger.Error("Purchase failure", -1);
		}
	}

	public void ShowHelp()
    {
		if (!Counter.IsBombAnimating()) {
			m_helpUI.SetActive(true);
			// The tray stays locked while help is open; OnResumePressed unlocks it.
			m_tray.DisableAllGroups(true);
			m_helpAnimator.PlayAnimation(ANIM_HELPIN);
			PlayAudioClip("ButtonPositive");
			SendHelpPressedAnalytics();
		}
    }

	private void SendAdventureEndAnalyitics(string action, bool win)
	{
		// The win flag only picks the event name. For example, ("retry", false) on level 3 sends
		// "adventure_failed_next" with action "retry" and level_number 3.
		Dispatcher.Param[] param = new Dispatcher.Param[2];
		param[0] = new Dispatcher.Param{name = "action", value = action};
		param[1] = new Dispatcher.Param{name = "level_number", value = LevelManager.Instance.GetLevelNumber()};
		if (win) {
			Dispatcher.SendEvent("adventure_complete_next", param);
		} else {
			Dispatcher.SendEvent("adventure_failed_next", param);
		}
	}

	private void SendGameOverRetryPressedAnalytics()
	{
		Dispatcher.SendEvent("game_over_retry_pressed");
	}

	private void SendGameOverHomePressedAnalytics()
	{
		Dispatcher.SendEvent("game_over_home_pressed");
	}

	private void SendHelpPressedAnalytics()
	{
		Dispatcher.SendEvent("pause_menu_help_pressed");
	}

	private void SendPausePressedAnalytics()
	{
		Dispatcher.SendEvent("pause_pressed");
	}

	private void SendQuitPressedAnalytics()
	{
		Dispatcher.SendEvent("pause_menu_quit_pressed");
	}

	private void SendPauseMenuRetryPressedAnalytics(int levelNumber)
	{
		// The level is passed in because the caller reads it before firing the game-over and
		// restart events.
		Dispatcher.SendEvent("pause_menu_restart_pressed", "challenge", levelNumber);
	}
}
