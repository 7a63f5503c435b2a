/*
 * Runs the game's start screen: choosing between normal and expert mode, opening the gameplay,
 * challenge and shop screens, the settings popup, the no-ads and expert-mode purchases, the
 * Facebook ranking, and the release-notes, rating and dice-unlock popups. Awake creates the
 * ranking and rating widgets, subscribes to static events for products, country code, rate prompts
 * and high scores, and decides whether to show release notes. OnEnable runs each time the screen
 * appears and restores the audio state, the selected mode and any earlier Facebook login. The mode
 * lives in the static s_expertMode, so it outlives a single screen instance; it picks which saved
 * high score is shown and which level ID Play sets. Purchases show a loader that the purchase
 * callback hides, or that CancelLoader hides after ten seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using Core.Utils;
using Core.Analytics;
using Core.Localisation;
using Core.Ads;
using Core.Market;
using Core.Facebook;
using Core.Debugging;
using TensServerObjects;
using UI;

public class StartScreen : UI.Screen
{
    /// <summary>
    /// PlayerPrefs keys, each holding 1 or 0. The logged-in flag makes OnEnable attempt a re-login,
    /// and the banned flag keeps the ranking button turned off across launches.
    /// </summary>
    public const string FB_LOGGED_IN_KEY = "fb_logged_in";
    public const string FB_BANNED_KEY = "fb_banned";

    /// <summary>
    /// HandleRecievedCountryCodeNetwork compares the upper-cased network country code with both of
    /// these constants, so the two-letter and the three-letter form both count as a match.
    /// </summary>
    private const string CHINA_COUNTRY_CODE = "CN";
    private const string CHINA_COUNTRY_CODE_ALT = "CHN";

    private const string ONE_LINK = "http://onelink.to/example";

    private const string ELLAVIO_FACEBOOK = "https://www.facebook.com/ExampleGame/";
    private const string ELLAVIO_TWITTER = "https://twitter.com/Example_Game";

    private const string ANIM_PLAYTRANSITION = "PlayTransition";
    private const string ANIM_POPUPNOADS = "PopUpNoAds";
    private const string ANIM_POPUPNOADS_OUT = "PopUpNoAdsOut";
    private const string ANIM_POPUPEXPERTIN = "PopUpExpertIn";
    private const string ANIM_POPUPEXPERTOUT = "PopUpExpertOut";

    private const string ANIM_NORMAL = "Normal";
    private const string ANIM_HIGHLIGHTED = "Highlighted";

    private const string ANIM_RANKINGBUTTONTURNOFF = "RankingButtonTurnOff";
    private const string ANIM_RANKINGBUTTONTURNON = "RankingButtonTurnOn";

    private const string ANIM_SETTINGSIN = "SettingsIn";
    private const string ANIM_SETTINGSOUT = "SettingsOut";

    private const string ANIM_EXPERTCOLORWIPE = "ExpertColorWipe";
    private const string ANIM_EXPERT = "Expert";

    private const string ANIM_NORMALCOLORWIPE = "NormalColorWipe";

    /// <summary>
    /// PlayerPrefs key for the combined music and effects setting: 1 is on, 0 is off, and a missing
    /// key is read as on where a default of 1 is passed.
    /// </summary>
    private const string AUDIO_KEY = "audio";

    /// <summary>
    /// Saves whose stored version precedes this one get the release-notes popup once; see
    /// CheckForReleaseNotesPopup.
    /// </summary>
    private const string RELEASE_NOTES_POPUP_VERSION = "1.3";

    private const string PLAYPHOTO_URL = "https://play.google.com/store/apps/details?id=com.example.game&hl=en_GB";

    [SerializeField]
    private LoadingBarSpinnerWidget m_loader;
    [SerializeField]
    private Text m_highScoreText;
    [SerializeField]
    private UIAnimator m_animator;
    [SerializeField]
    private GameObject m_restorePurchasesButton;
    [SerializeField]
    private UIAnimator m_expert;
    [SerializeField]
    private UIAnimator m_normal;
    [SerializeField]
    private UIAnimator m_ranking;
    [SerializeField]
    private UIAnimator m_settings;
    [SerializeField]
    private GameObject m_releaseNotes;
    [SerializeField]
    private RectTransform m_canvasTransform;

    [Header("No Ads")]
    [SerializeField]
    private GameObject m_noAdsButton;
    [SerializeField]
    private Text m_noAdsText;

    [Header("Expert Mode")]
    [SerializeField]
    private Text m_expertModePriceText;

    [Header("Player ID")]
    [SerializeField]
    private Text m_playerIdText;

    [Header("Ranking")]
    [SerializeField]
    private RankingWidget m_rankingWidgetPrefab;

    [Header("Rating")]
    [SerializeField]
    private RatingWidget m_ratingWidgetPrefab;

    [SerializeField]
    private UI.Screen m_gameplayScreen;
    [SerializeField]
    private UI.Screen m_challengeScreen;
    [SerializeField]
    private UI.Screen m_shopScreen;

    [Header("Other Games")]
    [SerializeField]
    private OtherGameCell[] m_otherGamesCells = null;
    [SerializeField]
    private OtherGameCell m_otherGamesCellPrefab = null;
    [SerializeField]
    private Transform m_otherGamesContainer = null;
    [SerializeField]
    private GameObject m_otherGamesWidget = null;

    [SerializeField]
    private GameObject m_noConnectionPopup = null;

    [SerializeField]
    private Animator m_audioToggle = null;

    [SerializeField]
    private PopupDiceUnlockWidget m_unlockedNewDiceWidget = null;

    [SerializeField]
    private Image m_currentDice = null;

    [Header("Settings popup")]
    [SerializeField]
    private GameObject m_settingsButtonInviteFriends = null;
    [SerializeField]
    private GameObject m_settingsButtonConnectFb = null;
    [SerializeField]
    private GameObject m_popupSettings = null;

    [Header("Release Notes popup")]
    [SerializeField]
    private Text m_featureTitle1 = null;
    [SerializeField]
    private Text m_featureTitle2 = null;

    private RankingWidget m_rankingWidget;
    private RatingWidget m_ratingWidget;

    /// <summary>
    /// Set by the navigation buttons and cleared in TransitionedIn, so a double tap cannot push or
    /// replace a screen twice while a transition is still running.
    /// </summary>
    private bool m_buttonPressed;

    /// <summary>
    /// Mirrors FB_BANNED_KEY. While it is true, OnNormalModePressed leaves the ranking button off
    /// and OnEnable skips the Facebook re-login.
    /// </summary>
    private bool m_facebookBanned;

    /// <summary>
    /// Static, so the chosen mode survives this screen being disabled or recreated; OnEnable reads
    /// it to restore expert mode.
    /// </summary>
    private static bool s_expertMode;

    /// <summary>
    /// True while the buy-expert popup is showing, so the back button can dismiss it; the popup's
    /// animation state cannot be read for this.
    /// </summary>
    private bool m_isPopupBuyExpertMode;

    public StartScreen() : base()
    {

    }

    /// <summary>
    /// Subscriptions made here are only removed in OnDestroy, so these handlers keep firing while
    /// the screen is disabled under another screen.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        m_restorePurchasesButton.SetActive(MonoSingleton<AdsManager>.Instance.GetAdsEnabled());
        m_noAdsButton.SetActive(MonoSingleton<AdsManager>.Instance.GetAdsEnabled());
        m_restorePurchasesButton.SetActive(false);

        m_rankingWidget = Instantiate(m_rankingWidgetPrefab, m_canvasTransform, false);
        m_rankingWidget.gameObject.SetActive(false);

        m_ratingWidget = Instantiate(m_ratingWidgetPrefab, m_canvasTransform, false);
        m_ratingWidget.gameObject.SetActive(false);

        m_animator = GetComponent<UIAnimator>();

        MarketEvents.ProductsFetched += HandleProductsFetched;
        DeviceSettings.RecievedCountryCodeNetwork += HandleRecievedCountryCodeNetwork;
        GeneralEvents.ShowRateApp += HandleShowRateApp;
        TensSaveManager.HighScoreUpdated += HandleScoreUpdated;

        MonoSingleton<DeviceSettingsManager>.Instance.Settings.RequestCountryCodeFromNetwork();

        // Reads the cached ban flag so the ranking button is off right away, before the network
        // country code arrives and HandleRecievedCountryCodeNetwork confirms or clears it.
        m_facebookBanned = PlayerPrefs.GetInt(FB_BANNED_KEY, 0) == 1;
        if( m_facebookBanned == true )
        {
            m_ranking.PlayAnimation(ANIM_RANKINGBUTTONTURNOFF);
        }

        CheckForReleaseNotesPopup();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // The returned settings are not used here; the call only asks for them early, so
        // OnSettingsOpened can read the same GetGameSettings call later.
        MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

        // Subscribed here and removed in OnDisable, so the back button only reaches this screen
        // while it is active.
        GeneralEvents.SystemBackPressed += OnSystemBackButtonPressed;

        ToggleSFX(PlayerPrefs.GetInt(AUDIO_KEY, 1) == 1);

        m_animator.PlayAnimation(ANIM_NORMAL);

        List<ShopDiceSkin> recentlyUnlocked = MonoSingleton<ThemeManager>.Instance.GetRecentlyUnlocked();

        if (recentlyUnlocked != null)
        {
            PlayRecentlyUnlockedAnimation(recentlyUnlocked);
        }

        m_currentDice.sprite = MonoSingleton<ThemeManager>.Instance.GetCurrentDiceSkin().sprite;

        // The flag must be cleared before OnExpertModePressed is called, because that method does
        // nothing while s_expertMode is already true; this re-applies the expert score and button
        // states for this instance.
        if (s_expertMode == true)
        {
            s_expertMode = false;
            OnExpertModePressed();
        }
        else
        {
            m_highScoreText.text = SaveDataManager.GetInt("highscore-1", 0).ToString();
            m_normal.PlayAnimation(ANIM_HIGHLIGHTED);
        }

        // Tries a re-login only when an earlier session stored a login and the player is not
        // marked banned.
        if (PlayerPrefs.GetInt(FB_LOGGED_IN_KEY, 0) == 1 && m_facebookBanned == false)
        {
            StartCoroutine(WaitForFBInitAndLogin());
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        GeneralEvents.SystemBackPressed -= OnSystemBackButtonPressed;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        MarketEvents.ProductsFetched -= HandleProductsFetched;
        DeviceSettings.RecievedCountryCodeNetwork -= HandleRecievedCountryCodeNetwork;
        GeneralEvents.ShowRateApp -= HandleShowRateApp;
        GeneralEvents.SystemBackPressed -= OnSystemBackButtonPressed;
        TensSaveManager.HighScoreUpdated -= HandleScoreUpdated;
    }

    /// <summary>
    /// Compares the stored save version with the current version string and then overwrites it, so
    /// the popup shows at most once per upgrade. A null or empty stored version, as on a fresh
    /// install, shows nothing. A version that PrecedesVersion reports as older than
    /// RELEASE_NOTES_POPUP_VERSION shows the popup.
    /// </summary>
    private void CheckForReleaseNotesPopup()
    {
        string lastSaveVersion = SaveDataManager.GetString("save_version", null);

        if (lastSaveVersion != "1.3.0.1902" && string.IsNullOrEmpty(lastSaveVersion) == false && Core.Utils.AppVersion.PrecedesVersion(lastSaveVersion, RELEASE_NOTES_POPUP_VERSION) == true)
        {
            ShowReleaseNotesPopup();
        }

        SaveDataManager.SetString("save_version", "1.3.0.1902");
    }

    private void ShowReleaseNotesPopup()
    {
        m_releaseNotes.SetActive(true);

        // The localised title is split on commas. Exactly two parts fill the two title texts, for
        // example "NEW MODE,MORE DICE" gives "NEW MODE" and "MORE DICE". Any other count puts the
        // whole title in the first text, lets it overflow vertically and hides the second text.
        string title = TextManager.Get("StartScreen.FeaturePopupTitle").ToUpper();
        string[] titles = title.Split(',');

        if (titles.Length == 2)
        {
            m_featureTitle1.text = titles[0];
            m_featureTitle2.text = titles[1];
        }
        else
        {
            m_featureTitle1.verticalOverflow = VerticalWrapMode.Overflow;
            m_featureTitle1.alignment = TextAnchor.UpperCenter;
            m_featureTitle1.text = title;

            m_featureTitle2.enabled = false;
        }

        Dispatcher.SendEvent("adventure_mode_info");
    }

    public override void TransitionedIn()
    {
        base.TransitionedIn();
        m_buttonPressed = false;
    }

    /// <summary>
    /// Writes the reported score as received, whichever mode is currently selected.
    /// </summary>
    private void HandleScoreUpdated(int score)
    {
        m_highScoreText.text = score.ToString();
    }

    /// <summary>
    /// Closes the top-most open popup in a fixed order: settings, no-connection, buy-expert, then
    /// no-ads. The no-ads popup is detected by whether its text is active in the hierarchy. When
    /// none is open, the Android activity is sent to the background with moveTaskToBack instead of
    /// quitting.
    /// </summary>
    private void OnSystemBackButtonPressed()
    {
        if (m_settings.gameObject.activeInHierarchy == true)
        {
            OnSettingsClosed();
        }
        else if(m_noConnectionPopup.gameObject.activeInHierarchy == true)
        {
            OnCloseNoConnectionPopup();
        }        
        else if(m_isPopupBuyExpertMode == true)
        {
            OnCancelPurchaseExpertMode();
        }
        else if (m_noAdsText.gameObject.activeInHierarchy == true)
        {
            OnCancelNoAdsPopup();
        }
        else
        {
            AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var activity = unity.GetStatic<AndroidJavaObject>("currentActivity");
            activity.Call<bool>("moveTaskToBack", true);
        }
    }

    private void PlayRecentlyUnlockedAnimation(List<ShopDiceSkin> skins)
    {
        m_unlockedNewDiceWidget.gameObject.SetActive(true);

        m_unlockedNewDiceWidget.Configure(skins);
    }

    /// <summary>
    /// The no-ads button is shown only while the no-ads product has not been purchased; this
    /// overrides the ads-enabled state set in Awake once products arrive.
    /// </summary>
    private void HandleProductsFetched()
    {
        m_noAdsButton.SetActive(!MonoSingleton<ProductManager>.Instance.HasPurchasedNoAds());
    }

    /// <summary>
    /// A matching country code turns ranking off and persists the ban. Any other code clears the
    /// ban and turns ranking back on, unless expert mode is selected, because expert mode keeps
    /// ranking off on its own.
    /// </summary>
    private void HandleRecievedCountryCodeNetwork(string code)
    {
        if(code.ToUpper() == CHINA_COUNTRY_CODE || code.ToUpper() == CHINA_COUNTRY_CODE_ALT)
        {
            m_ranking.PlayAnimation(ANIM_RANKINGBUTTONTURNOFF);

            PlayerPrefs.SetInt(FB_BANNED_KEY, 1);
            m_facebookBanned = true;
        }
        else
        {
            // A ban cached from an earlier session turned ranking off in Awake.
            if (m_facebookBanned && !s_expertMode)
            {
                m_ranking.PlayAnimation(ANIM_RANKINGBUTTONTURNON);
            }
            PlayerPrefs.SetInt(FB_BANNED_KEY, 0);
            m_facebookBanned = false;
        }
    }

    /// <summary>
    /// The connect button stays non-interactable until Login calls back. The first callback only
    /// re-enables it; the second swaps the connect button for the invite button.
    /// </summary>
    public void OnConnectToFacebook()
    {
        Button fbConnectButton = m_settingsButtonConnectFb.GetComponentInChildren<Button>();
        fbConnectButton.interactable = false;
        FacebookAuth.Login(
            delegate
            {
                fbConnectButton.interactable = true;
            },
            delegate
            {
                m_settingsButtonConnectFb.SetActive(false);
                m_settingsButtonInviteFriends.SetActive(true);
            });
    }

    /// <summary>
    /// The first callback does nothing, so if permissions or login do not succeed, no invite is
    /// sent.
    /// </summary>
    public void OnInviteFriends()
    {
        FacebookAuth.CheckReadPermissionsOrLogin(
            delegate
            {
            },
            delegate (FacebookAuth.LoginType result)
            {
                FacebookHelper.SendAppInvite("https://fb.me/YOUR_APP_LINK_ID", TextManager.Get("ShopScreen.FacebookInviteImageURL"),OnFinishInvitedFriends);
            }
        );
    }

    private void OnFinishInvitedFriends(bool invited)
    {
        Debugger.Log("Invited friends = " + invited, Debugger.Channel.Facebook);
    }

    private void HandleShowRateApp()
    {
        m_ratingWidget.gameObject.SetActive(true);
    }

    private void ToggleModeVisual()
    {
        Theme theme = MonoSingleton<ThemeManager>.Instance.GetCurrentTheme();

        if (theme.isExpert == true)
        {
            m_animator.PlayAnimation(ANIM_EXPERTCOLORWIPE);
        }
        else
        {
            m_animator.PlayAnimation(ANIM_NORMALCOLORWIPE);
        }
    }
    
    /// <summary>
    /// The level ID depends on the mode: -2 when expert mode is selected, otherwise -1. The
    /// gameplay screen is then pushed on top of this one.
    /// </summary>
    public void OnPlayPressed()
    {
        if (m_buttonPressed == true) return;

        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

        m_buttonPressed = true;

        if (s_expertMode == true)
        {
            MonoSingleton<LevelManager>.Instance.SetCurrentLevel(-2);
        }
        else
        {
            MonoSingleton<LevelManager>.Instance.SetCurrentLevel(-1);
        }

        MonoSingleton<ScreenManager>.Instance.PushScreen(m_gameplayScreen, true);
        SendPlayPressedAnalytics();
    }

    /// <summary>
    /// Replace rather than push, so this screen leaves the stack when the challenge screen opens.
    /// </summary>
    public void OnAdventurePressed()
    {
        if (m_buttonPressed == true) return;

        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

        Dispatcher.SendEvent("adventure_pressed");

        m_buttonPressed = true;

        MonoSingleton<ScreenManager>.Instance.ReplaceScreen(m_challengeScreen, false);
    }

    /// <summary>
    /// Has an effect only while normal mode is selected. If product 14 is not owned, the buy popup
    /// opens with its localised price. Otherwise the method switches to expert mode: it shows the
    /// "highscore-2" save, swaps the button highlights and turns ranking off. ExpertModePurchased
    /// calls it again after a successful purchase, and the owned branch is taken then.
    /// </summary>
    public void OnExpertModePressed()
    {
        if(s_expertMode == false)
        {
            if(MonoSingleton<ProductManager>.Instance.HasPurchasedProduct(14) == false)
            {
                m_expertModePriceText.text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(14);

                m_animator.PlayAnimation(ANIM_POPUPEXPERTIN);
                m_isPopupBuyExpertMode = true;
            }
            else
            {
                s_expertMode = true;
                MonoSingleton<ThemeManager>.Instance.SetExpertMode(true);

                m_highScoreText.text = SaveDataManager.GetInt("highscore-2", 0).ToString();
                m_expert.PlayAnimation(ANIM_HIGHLIGHTED);
                m_normal.PlayAnimation(ANIM_NORMAL);

                m_ranking.PlayAnimation(ANIM_RANKINGBUTTONTURNOFF);
            }

            MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

            Dispatcher.SendEvent("expert_mode_pressed");
        }
    }

    /// <summary>
    /// The reverse of the owned branch of OnExpertModePressed. Ranking is turned back on only when
    /// the player is not banned.
    /// </summary>
    public void OnNormalModePressed()
    {
        if(s_expertMode == true)
        {
            s_expertMode = false;

            m_highScoreText.text = SaveDataManager.GetInt("highscore-1", 0).ToString();

            MonoSingleton<ThemeManager>.Instance.SetExpertMode(false);

            m_normal.PlayAnimation(ANIM_HIGHLIGHTED);
            m_expert.PlayAnimation(ANIM_NORMAL);
            if(m_facebookBanned == false)
            {
                m_ranking.PlayAnimation(ANIM_RANKINGBUTTONTURNON);
            }

            MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
        }
    }

    public void OnShop()
    {
        if (m_buttonPressed == true) return;

        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

        m_buttonPressed = true;

        MonoSingleton<ScreenManager>.Instance.PushScreen(m_shopScreen, true);

        Dispatcher.SendEvent("shop_pressed");
    }

    /// <summary>
    /// Each opening refreshes the audio toggle and the Facebook buttons from the current login
    /// state, then rebuilds the other-games list from the game settings. The list appears only when
    /// the internet is reachable and at least one entry exists; otherwise the method returns early.
    /// Because that check reads activeInHierarchy, an inactive parent also counts as hidden.
    /// </summary>
    public void OnSettingsOpened()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

        m_popupSettings.SetActive(true);

        ToggleSFX(PlayerPrefs.GetInt(AUDIO_KEY, 1) == 1);

        m_settings.PlayAnimation(ANIM_SETTINGSIN);

        m_settingsButtonConnectFb.SetActive(!FacebookHelper.IsLoggedIn());
        m_settingsButtonInviteFriends.SetActive(FacebookHelper.IsLoggedIn());

        GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        GameSettings.OtherGameInfo[] information = gameSettings.otherGameInfos;

        bool isConnectedToInternet = UnityEngine.Application.internetReachability != NetworkReachability.NotReachable;
        bool hasOtherGameInfo = information != null && information.Length > 0;
        m_otherGamesWidget.SetActive(isConnectedToInternet && hasOtherGameInfo);

        if (m_otherGamesWidget.activeInHierarchy == false) return;

        // Clear existing cells in case any exist from a previous instance of the player's session of the app
        for (int i = 0; i < m_otherGamesCells.Length; i++)
        {
            Destroy(m_otherGamesCells[i].gameObject);
        }
        
        // Instantiate the required number of cells
        m_otherGamesCells = new OtherGameCell[information.Length];
        for (int i = 0; i < information.Length; i++)
        {
            m_otherGamesCells[i] = Instantiate(m_otherGamesCellPrefab, m_otherGamesContainer, false);
            m_otherGamesCells[i].Configure(information[i]);
        }

        Dispatcher.SendEvent("settings_opened");
    }

    public void OnCloseNoConnectionPopup()
    {
        m_noConnectionPopup.SetActive(false);
    }

    /// <summary>
    /// The settings object is deactivated only when the out animation finishes, so the back-button
    /// check still sees it as open during the animation.
    /// </summary>
    public void OnSettingsClosed()
    {
        PlayAudioClip("ButtonNegative");

        m_settings.PlayAnimation(ANIM_SETTINGSOUT, FinishedClosingSettings);
    }

    private void FinishedClosingSettings()
    {
        m_settings.gameObject.SetActive(false);
    }

    /// <summary>
    /// The loader is hidden only by CancelLoader; PurchasesRestored does not touch it.
    /// </summary>
    public void OnRestorePurchases()
    {
        m_loader.gameObject.SetActive(true);
        m_loader.StartProgress(0);
        MonoSingleton<ProductManager>.Instance.RestorePurchases(PurchasesRestored);

        StartCoroutine(CancelLoader());
    }

    /// <summary>
    /// Fires when the app resumes, so skins unlocked while it was in the background, for example
    /// through the review page, get their unlock popup.
    /// </summary>
    void OnApplicationPause(bool paused)
    {
        if(paused == false)
        {
            List<ShopDiceSkin> recentlyUnlocked = MonoSingleton<ThemeManager>.Instance.GetRecentlyUnlocked();

            if (recentlyUnlocked != null)
            {
                PlayRecentlyUnlockedAnimation(recentlyUnlocked);
            }
        }
    }

    /// <summary>
    /// Opens the review page, then grants the rate-us dice skin once if it has not been unlocked
    /// yet.
    /// </summary>
    public void OnRateUsPressed()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
        MonoSingleton<RateAppManager>.Instance.GoToReviewPage();

        ShopDiceSkin diceSkin = MonoSingleton<ThemeManager>.Instance.GetRateUsDiceSkin();
        if (MonoSingleton<ThemeManager>.Instance.HasUnlockedDiceSkin(diceSkin) == false)
        {
            StartCoroutine(UnlockDiceNextFrame(diceSkin));
        }
    }

    /// <summary>
    /// Waits one frame, then unlocks the skin and shows the popup with whatever GetRecentlyUnlocked
    /// returns at that point.
    /// </summary>
    private IEnumerator UnlockDiceNextFrame(ShopDiceSkin diceSkin)
    {
        yield return null;

        MonoSingleton<ThemeManager>.Instance.UnlockSkin(diceSkin);

        m_unlockedNewDiceWidget.gameObject.SetActive(true);
        m_unlockedNewDiceWidget.Configure(MonoSingleton<ThemeManager>.Instance.GetRecentlyUnlocked());
    }

    #region No ads
    public void OnNoAdsPressed()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
        // The localised question is a format string whose first placeholder receives the localised
        // price of the no-ads product.
        m_noAdsText.text = string.Format(TextManager.Get("StartScreen.BuyQuestion"), MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(MonoSingleton<ProductManager>.Instance.GetNoAdsProductID()));
        m_animator.PlayAnimation(ANIM_POPUPNOADS);

        SendNoAdsPressedAnalytics();
    }

    public void OnCancelNoAdsPopup()
    {
        m_animator.PlayAnimation(ANIM_POPUPNOADS_OUT);
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonNegative");
    }

    /// <summary>
    /// Without a connection only the no-connection popup opens. Otherwise the loader starts, a
    /// ten-second CancelLoader begins, and NoAdsFinished receives the result.
    /// </summary>
    public void OnPurchaseNoAds()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
        if (UnityEngine.Application.internetReachability == NetworkReachability.NotReachable)
        {
            m_noConnectionPopup.SetActive(true);
        }
        else
        {
            m_loader.gameObject.SetActive(true);
            m_loader.StartProgress(0);

            StartCoroutine(CancelLoader());

            MonoSingleton<ProductManager>.Instance.BuyProduct(MonoSingleton<ProductManager>.Instance.GetNoAdsProductID(), NoAdsFinished);
        }
    }
    #endregion

    #region Expert Mode
    public void OnCancelPurchaseExpertMode()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonNegative");

        m_animator.PlayAnimation(ANIM_POPUPEXPERTOUT);
        m_isPopupBuyExpertMode = false;

        Dispatcher.SendEvent("expert_mode_no_thanks");
    }

    /// <summary>
    /// Works the same way as OnPurchaseNoAds, but buys product 14, the product that
    /// OnExpertModePressed checks for ownership.
    /// </summary>
    public void OnPurchaseExpertMode()
    {
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");

        if (UnityEngine.Application.internetReachability == NetworkReachability.NotReachable)
        {
            m_noConnectionPopup.SetActive(true);
        }
        else
        {
            m_loader.gameObject.SetActive(true);
            m_loader.StartProgress(0);

            StartCoroutine(CancelLoader());

            MonoSingleton<ProductManager>.Instance.BuyProduct(14, ExpertModePurchased);
        }
    }
    #endregion

    #region Ranking
    /// <summary>
    /// Ranking is blocked in expert mode. The full-screen loading request opened here is closed in
    /// every callback. Each failure callback also hides the ranking widget again, while a success
    /// leaves it visible for CheckLeaderboardAndUpdate to fill.
    /// </summary>
    public void OnRankingPressed()
    {
        if (s_expertMode == true) return;

        m_rankingWidget.gameObject.SetActive(true);

        PlayAudioClip("ButtonPositive");

        Dispatcher.SendEvent("ranking_pressed");

        MonoSingleton<FullScreenLoading>.Instance.RequestSent();
        FacebookAuth.CheckReadPermissionsOrLogin(
            delegate
            {
                MonoSingleton<FullScreenLoading>.Instance.RequestReceived();
                m_rankingWidget.gameObject.SetActive(false);
            },
            delegate (FacebookAuth.LoginType readConnectType)
            {
                // Every login type except PERMISSION_ADD counts as a fresh connection. Only then
                // is FB_LOGGED_IN_KEY stored, and that is what makes later OnEnable calls
                // re-login.
                bool justConnected = readConnectType != FacebookAuth.LoginType.PERMISSION_ADD;

                FacebookAuth.CheckPublishPermissionsOrLogin(
                    delegate
                    {
                        MonoSingleton<FullScreenLoading>.Instance.RequestReceived();
                        m_rankingWidget.gameObject.SetActive(false);
                    },
                    delegate (FacebookAuth.LoginType publishConnectType)
                    {
                        MonoSingleton<FullScreenLoading>.Instance.RequestReceived();

                        if (justConnected == true)
                        {
                            PlayerPrefs.SetInt(FB_LOGGED_IN_KEY, 1);
                        }

                        CheckLeaderboardAndUpdate();
                    }
                    );
            }
        );
    }

    /// <summary>
    /// Reconciles the Facebook leaderboard with the normal-mode high score. For example, with a
    /// local 120 and a remote 150, the remote score is adopted and saved locally. With a remote
    /// 100, an empty result or an error, the local 120 is posted. Every path then asks the ranking
    /// widget to fetch data.
    /// </summary>
    private void CheckLeaderboardAndUpdate()
    {
        int highScore = SaveDataManager.GetInt("highscore-1", 0);

        FacebookHelper.GetMyLeaderboardScore(
            delegate (string score)
            {
                FBLeaderboardData fbRankingData = JsonUtility.FromJson<FBLeaderboardData>(score);

                if (fbRankingData.data != null && fbRankingData.data.Length > 0 && fbRankingData.data[0].score > highScore)
                {
                    m_highScoreText.text = fbRankingData.data[0].score.ToString();
                    SaveDataManager.SetInt("highscore-1", fbRankingData.data[0].score);
                    m_rankingWidget.FetchData();
                }
                else
                {
                    FacebookHelper.PostLeaderboardScore(highScore, delegate ()
                    {
                        m_rankingWidget.FetchData();
                    });
                }
            },
            delegate
            {
                FacebookHelper.PostLeaderboardScore(highScore, delegate ()
                {
                    m_rankingWidget.FetchData();
                });
            }
        );
    }

    /// <summary>
    /// Waits for the Facebook SDK to report that it is initialised before checking the login,
    /// because the login state cannot be relied on before that.
    /// </summary>
    private IEnumerator WaitForFBInitAndLogin()
    {
        yield return new WaitUntil(FacebookHelper.IsInitialized);

        if(FacebookHelper.IsLoggedIn() == false)
        {
            FacebookAuth.TryReLogin();
        }
    }
    #endregion

    /// <summary>
    /// Runs ten seconds after a purchase or restore starts and hides the loader whether or not a
    /// result has arrived. If the buy-expert popup is still the current animation, it is closed as
    /// well. Each purchase starts its own copy, so an earlier copy can hide the loader of a later
    /// purchase.
    /// </summary>
    private IEnumerator CancelLoader()
    {
        yield return new WaitForSeconds(10f);

        if(m_animator.GetCurrentAnim() == ANIM_POPUPEXPERTIN)
        {
            m_animator.PlayAnimation(ANIM_POPUPEXPERTOUT);
            m_isPopupBuyExpertMode = false;
        }

        m_loader.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only a successful restore hides the restore button. Ads are switched off only if the
    /// restored purchases include no-ads.
    /// </summary>
    private void PurchasesRestored(ProductManager.PurchaseResult result)
    {
        if(result == ProductManager.PurchaseResult.SUCCESS)
        {
            m_restorePurchasesButton.SetActive(false);

            if (MonoSingleton<ProductManager>.Instance.HasPurchasedNoAds())
            {
                MonoSingleton<AdsManager>.Instance.OnPurchasedNoAds();
            }
        }
    }


    /// <summary>
    /// The loader is hidden on any result. The popup stays open on failure, so the player can retry
    /// or cancel.
    /// </summary>
    private void NoAdsFinished(ProductManager.PurchaseResult result)
    {
        m_loader.gameObject.SetActive(false);
        if (result == ProductManager.PurchaseResult.SUCCESS)
        {
            MonoSingleton<AdsManager>.Instance.OnPurchasedNoAds();

            Dispatcher.SendEvent("no_ads_purchased", "location", "home_screen");

            m_animator.PlayAnimation(ANIM_POPUPNOADS_OUT);
            m_noAdsButton.SetActive(false);
        }
        else
        {
            Debugger.Error("Purchase failure", Debugger.Channel.Ellavio);
        }
    }

    /// <summary>
    /// On success, closes the popup and calls OnExpertModePressed, which now sees product 14 as
    /// owned and switches to expert mode.
    /// </summary>
    void ExpertModePurchased(ProductManager.PurchaseResult result)
    {
        m_loader.gameObject.SetActive(false);

        if (result == ProductManager.PurchaseResult.SUCCESS)
        {
            m_animator.PlayAnimation(ANIM_POPUPEXPERTOUT);
            m_isPopupBuyExpertMode = false;

            Dispatcher.SendEvent("expert_mode_purchased", "location", "home_screen");

            OnExpertModePressed();
        }
        else
        {
            Debugger.Error("Purchase failure", Debugger.Channel.Ellavio);
        }
    }

    private void SendPlayPressedAnalytics()
    {
        Dispatcher.SendEvent("play_pressed");
    }

    private void SendNoAdsPressedAnalytics()
    {
        Dispatcher.SendEvent("no_ads_pressed");
    }

    /// <summary>
    /// A single flag drives both music and effects. The stored value is read with GetInt's default
    /// of 0, so a missing key paired with isOn true counts as a change. PlayerPrefs is written, and
    /// the analytics event sent, only when the stored value differs from isOn; repeated calls with
    /// the same value only replay the toggle animation.
    /// </summary>
    public void ToggleSFX(bool isOn)
    {
        MonoSingleton<AudioManager>.Instance.MusicEnabled = isOn;
        MonoSingleton<AudioManager>.Instance.SfxEnabled = isOn;

        if (isOn == true)
        {
            m_audioToggle.Play("AudioOff2On");
        }
        else
        {
            m_audioToggle.Play("AudioOn2Off");
        }

        if (PlayerPrefs.GetInt(AUDIO_KEY) == 1 != isOn)
        {
            if (isOn == true)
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

    public void OpenEllavioTwitter()
    {
		PlayAudioClip("ButtonPositive");
		UnityEngine.Application.OpenURL(ELLAVIO_TWITTER);
        Dispatcher.SendEvent("twitter_clicked");
    }

    /// <summary>
    /// Builds a mailto URL from the localised recipient, subject and body. The body format string
    /// receives the player ID. The subject and body are escaped, and the recipient is not.
    /// </summary>
    public void CreateFeedbackEmail()
    {
        PlayAudioClip("ButtonPositive");

        string email = TextManager.Get("StartScreen.EmailRecipient");
        string subject = MyEscapeURL(TextManager.Get("StartScreen.EmailSubject"));
        string body = MyEscapeURL(string.Format(TextManager.Get("StartScreen.EmailBody"), MonoSingleton<PlayerHandler>.Instance.GetPlayerID()));
        string URL = "mailto:" + email + "?subject=" + subject + "&body=" + body;
        UnityEngine.Application.OpenURL(URL);
        Dispatcher.SendEvent("email_feedback_clicked");
    }

    public void OpenEllavioFacebook()
    {
        PlayAudioClip("ButtonPositive");
        UnityEngine.Application.OpenURL(ELLAVIO_FACEBOOK);
        Dispatcher.SendEvent("facebook_clicked");
    }

    private string MyEscapeURL(string url)
    {
        return WWW.EscapeURL(url).Replace("+", "%20");
    }
}
