/*
 * Drives the game end to end through GameRun's host commands and checks its meta features:
 * challenge levels and stars, lives and their refill, the shop and its skins, the no-ads offer,
 * ads, the ranking board and the settings popup. Each test opens its own GameRun in a using block,
 * so every run gets its own data folder, reset statics and engine, and is closed at the end; the
 * assembly turns parallel test runs off, so they never overlap. Saved values are seeded through
 * SaveDataManager or PlayerPrefs before the commands run. Results are read back from Show's text
 * dumps, from saved values, from Engine.OpenedUrls and from an ad listener, and most runs end by
 * checking that run.Errors is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Core.Ads;
using Core.Market;
using Core.Utils;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityHost;
using Xunit;

namespace Game.Tests
{
    // Jobs 9 to 16: challenges, lives, shop, skin rewards, no ads, ads, ranking, settings.
    public class MetaTests
    {
        /// <summary>
        /// Counts literal, non-overlapping matches; Regex.Escape keeps the brackets in a name such
        /// as "GridPiece(Clone)" from being read as regex groups.
        /// </summary>
        static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        // The placements the ad network was asked to show.
        sealed class AdLog : IUnityAdsListener
        {
            /// <summary>
            /// Filled only by OnUnityAdsDidStart, so it holds the started placements in the order
            /// they began; the other callbacks do nothing.
            /// </summary>
            public readonly List<string> Shown = new List<string>();
            public void OnUnityAdsReady(string placementId) { }
            public void OnUnityAdsDidError(string message) { }
            public void OnUnityAdsDidStart(string placementId) { Shown.Add(placementId); }
            public void OnUnityAdsDidFinish(string placementId, ShowResult showResult) { }
        }

        [Fact]
        public void ChallengeLevelCompletesUnlocksAndCostsALifeOnFailure()
        {
            using (GameRun run = new GameRun())
            {
                // Seeds 2 as the highest unlocked level; after the win the asserts expect three
                // stars stored under maxStars2 and the unlock raised to 3.
                SaveDataManager.SetInt("level_unlocked", 2);
                run.Run("tap StartScreen.OnAdventurePressed", "wait 2", "tap LevelTile.OnPressedCell @3", "wait 1");
                string screen = run.Show("GameplayScreen(Clone)");
                // The board is expected to hold 25 pieces, a 5 by 5 grid.
                Assert.Equal(25, Count(run.Show("Grid"), "GridPiece(Clone)"));
                Assert.Contains("[Blocker0Idle]", screen);
                Assert.Contains("\"A blocker takes no dice.\"", screen);
                // The star thresholds of this level run from 45 for the first star to 110 for the
                // third, and the AddScore 110 below reaches the third in one step.
                Assert.Contains("Requirement1 (340,1550) \"45\"", screen);
                Assert.Contains("Requirement3 (740,1550) \"110\"", screen);

                // A die still flying when the third star is reached adds nothing and ends nothing again.
                run.Run("tap FTUE.OnButtonPress", "tap ScoreBar.AddScore 110", "tap ScoreBar.AddScore 1", "tap ScoreBar.AddScore 1", "wait 3");
                // Exactly one game is counted even though two more AddScore calls follow the
                // winning one.
                Assert.Equal(1, SaveDataManager.GetInt("games_played"));
                Assert.Contains("[ChallengeComplete]", run.Show("GameOverUI"));
                Assert.Contains("NextLevelButton", run.Show("GameOverUI"));
                Assert.Equal(3, SaveDataManager.GetInt("maxStars2"));
                Assert.Equal(3, SaveDataManager.GetInt("level_unlocked"));

                // The next level has its own thresholds, so the first star now needs 55 instead of
                // 45.
                run.Run("tap GameplayScreen.OnNextLevelPressed", "wait 2");
                Assert.Contains("Requirement1 (340,1550) \"55\"", run.Show("ScoreBar"));
                // Giving up costs a life: the popup and LivesManager both show 4, and the unlock
                // stays at 3 because nothing was won.
                run.Run("tap GameplayScreen.OnNoThanksPressed", "wait 3");
                Assert.Contains("NewLives (640,1060) \"4\"", run.Show("LifeLost"));
                Assert.Equal(4, LivesManager.Instance.GetNumLives());
                Assert.Equal(3, SaveDataManager.GetInt("level_unlocked"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void LivesRunOutAreBoughtUnpaidWonByVideoAndRefill()
        {
            using (GameRun run = new GameRun())
            {
                SaveDataManager.SetInt("lives", 0);
                SaveDataManager.SetLong("life_replenish_time", Date.GetEpochTimeMills() - 60000);
                run.Run("tap StartScreen.OnAdventurePressed", "wait 1");
                Assert.Contains("Lives (190,1840) \"18:", run.Show("LivesPill"));

                // With no lives, opening a level shows NoLivesPopup, with the video button and the
                // $0.99 price, and the challenge screen stays up with no GameplayScreen.
                run.Run("tap LevelTile.OnPressedCell @1", "wait 1");
                string popup = run.Show("NoLivesPopup");
                Assert.Contains("WatchVideoButton", popup);
                Assert.Contains("\"$0.99\"", popup);
                Assert.Contains("ChallengeScreen", run.Show());
                Assert.DoesNotContain("GameplayScreen", run.Show());

                // Purchases are never paid in these runs, so the pack leaves the count at 0.
                run.Run("tap PopupNoLives.PurchaseLifePack 0", "wait 1");
                Assert.Equal(0, LivesManager.Instance.GetNumLives());

                // The video grants exactly one life and closes the popup; an empty Show result
                // means nothing of that name is on screen.
                run.Run("tap PopupNoLives.OnWatchVideoPressed", "wait 1");
                Assert.Equal(1, LivesManager.Instance.GetNumLives());
                Assert.Equal("", run.Show("NoLivesPopup"));
                Assert.Contains("Lives (190,1840) \"1\"", run.Show("LivesPill"));

                // Two refill times pass.
                SaveDataManager.SetLong("life_replenish_time", Date.GetEpochTimeMills() - 2 * 1200000 - 1000);
                run.Run("wait 1");
                Assert.Contains("Lives (190,1840) \"3\"", run.Show("LivesPill"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void ShopShowsUnlockStatesEquipsRecoloursAndLeavesPurchasesUnpaid()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("tap StartScreen.OnShop", "wait 1");
                string shop = run.Show("ShopScreen(Clone)");
                // Carriage returns are stripped so the expected two-line fragment, the equipped
                // cell and its indented Title, matches whatever line endings Show writes.
                Assert.Contains("ShopItemCell [Equipped] <button>\n      Title (240,1460) \"Classic\"", shop.Replace("\r", ""));
                Assert.Contains("\"Complete 5 challenges\"", shop);
                Assert.Contains("\"Score 150 points\"", shop);
                Assert.Contains("\"Collect 15 stars\"", shop);
                Assert.Contains("\"Follow us on Twitter to unlock\"", shop);
                // Two skins are owned at the start; the count is checked again after the unpaid
                // purchase and after the unlock.
                Assert.Contains("NumberOwned (840,1840) \"2\"", shop);

                // Unpaid: a bought skin, no ads and expert mode stay locked.
                run.Run("tap ShopItemCell.OnClick @tens_dice_two", "tap ShopScreen.OnPurchaseNoAds", "tap ShopScreen.OnExpertModeClicked", "wait 1");
                shop = run.Show("ShopScreen(Clone)");
                Assert.Contains("NumberOwned (840,1840) \"2\"", shop);
                Assert.Contains("ExpertCell", shop);
                // Ads still being enabled shows the unpaid no-ads purchase granted nothing.
                Assert.True(AdsManager.Instance.GetAdsEnabled());

                // Following on Twitter unlocks the Bluebird skin; equipping it recolours the dice.
                run.Run("tap ShopItemCell.OnClick @Bluebird", "wait 1", "tap PopupDiceUnlockWidget.ClosePopup", "wait 1", "tap ShopItemCell.OnClick @Bluebird", "wait 1");
                // The stub's OpenURL only records the address, so the visit shows up in
                // Engine.OpenedUrls, and the owned count goes from 2 to 3.
                Assert.Contains("https://twitter.com/Example_Game", Engine.OpenedUrls);
                Assert.Contains("NumberOwned (840,1840) \"3\"", run.Show("ShopScreen(Clone)"));
                // The equipped skin is kept to check its title key now and the dice colours later.
                ShopDiceSkin skin = ThemeManager.Instance.GetCurrentDiceSkin();
                Assert.Equal("ShopScreen.DiceTwitter", skin.defaultTitle);

                run.Run("tap ShopScreen.OnBackClicked", "wait 1");
                // Back on the start screen, the current dice show the new skin and no ShopScreen
                // is left.
                Assert.Contains("CurrentDice (540,960) {Twitter dice}", run.Show("StartScreen(Clone)"));
                Assert.DoesNotContain("ShopScreen", run.Show());
                run.Run("tap StartScreen.OnPlayPressed", "wait 1");
                // Every die in the new game must take one of the equipped skin's primary colours.
                Dice[] dice = UnityEngine.Object.FindObjectsOfType<Dice>();
                Assert.NotEmpty(dice);
                Assert.All(dice, d => Assert.Contains(d.GetComponent<UnityEngine.UI.Image>().color, skin.primaryShapeColours));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void SkinRewardsAreAnnouncedOnTheStartScreen()
        {
            using (GameRun run = new GameRun())
            {
                LevelManager.Instance.SetFTUECompeleted();
                // Reaching 150 points meets the shop's "Score 150 points" condition; quitting
                // through the pause menu leads back to the start screen, where the High Roller
                // unlock is announced.
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "tap ScoreBar.AddScore 150", "wait 1",
                    "tap GameplayScreen.OnPausedPressed", "tap GameplayScreen.OnPauseQuitSelected", "tap GameplayScreen.OnPauseMenuQuitPressed", "wait 2");
                Assert.Contains("DiceName (540,1210) \"High Roller\"", run.Show("PopupDiceUnlockWidget"));
                run.Run("tap PopupDiceUnlockWidget.ClosePopup", "wait 1");
                Assert.Equal("", run.Show("PopupDiceUnlockWidget"));

                // Rating opens the store page and also unlocks the Five Star skin, announced in
                // the same popup.
                run.Run("tap StartScreen.OnRateUsPressed", "wait 1");
                Assert.Contains("market://details?id=com.example.dice", Engine.OpenedUrls);
                Assert.Contains("DiceName (540,1210) \"Five Star\"", run.Show("PopupDiceUnlockWidget"));
                Assert.True(ThemeManager.Instance.HasUnlockedDiceSkin(ThemeManager.Instance.GetRateUsDiceSkin()));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void NoAdsAsksWithThePriceAndFailsUnpaidOrOffline()
        {
            using (GameRun run = new GameRun())
            {
                // The offer text carries the price; confirming it without payment keeps ads on and
                // leaves NoAdsButton on the start screen.
                run.Run("tap StartScreen.OnNoAdsPressed", "wait 1");
                Assert.Contains("\"Remove all ads for $0.99?\"", run.Show("NoAdsPopup"));
                run.Run("tap StartScreen.OnPurchaseNoAds", "wait 1");
                Assert.Contains("[PopUpNoAds]", run.Show("StartScreen(Clone)"));
                Assert.Contains("NoAdsButton", run.Show("StartScreen(Clone)"));
                Assert.True(AdsManager.Instance.GetAdsEnabled());

                // With the network off, the same purchase shows NoConnectionPopup instead.
                run.Run("network off", "tap StartScreen.OnPurchaseNoAds", "wait 1");
                Assert.Contains("\"No internet connection\"", run.Show("NoConnectionPopup"));
                // Both popups are closed before the network returns, so the next check expects no
                // NoAdsPopup.
                run.Run("tap StartScreen.OnCloseNoConnectionPopup", "tap StartScreen.OnCancelNoAdsPopup", "network on", "wait 1");
                Assert.Equal("", run.Show("NoAdsPopup"));

                // Restoring finds no purchase, so no-ads stays false and ads stay enabled.
                run.Run("tap StartScreen.OnRestorePurchases", "wait 1");
                Assert.False(ProductManager.Instance.HasPurchasedNoAds());
                Assert.True(AdsManager.Instance.GetAdsEnabled());
                Assert.Contains("NoAdsButton", run.Show("StartScreen(Clone)"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void AdsShowInterstitialsWhereAllowedAndTheTimedVideo()
        {
            AdLog ads = new AdLog();
            using (GameRun run = new GameRun())
            {
                // Advertisement's listeners are registered through static calls, so removing this
                // one in finally keeps a failed assert from leaving it attached for later tests.
                Advertisement.AddListener(ads);
                try
                {
                    LevelManager.Instance.SetFTUECompeleted();
                    // The games counter starts at 2; after the 60-second wait, the second quit
                    // shows the "video" interstitial and sets the counter back to 0.
                    PlayerPrefs.SetInt(GameSettingsUtils.GAMES_SINCE_LAST_INTERSTITIAL, 2);
                    // Before the start delay no interstitial shows.
                    run.Run("tap StartScreen.OnPlayPressed", "wait 1", "tap GameplayScreen.OnPausedPressed", "tap GameplayScreen.OnPauseQuitSelected", "tap GameplayScreen.OnPauseMenuQuitPressed", "wait 1");
                    Assert.Empty(ads.Shown);
                    run.Run("wait 60", "tap StartScreen.OnPlayPressed", "wait 1", "tap GameplayScreen.OnPausedPressed", "tap GameplayScreen.OnPauseQuitSelected", "tap GameplayScreen.OnPauseMenuQuitPressed", "wait 1");
                    Assert.Equal(new[] { "video" }, ads.Shown);
                    Assert.Equal(0, PlayerPrefs.GetInt(GameSettingsUtils.GAMES_SINCE_LAST_INTERSTITIAL));

                    // Long play, kept over a pause and a visit to the collection: the timed popup offers a video at the next turn.
                    SaveDataManager.SetString("game_time-1", "400000");
                    run.Run("tap StartScreen.OnPlayPressed", "wait 1", "pause", "resume", "tap GameplayScreen.OnResumePressed", "wait 1",
                        "tap GameplayScreen.OnCollectionScreenPressed", "wait 1", "tap ShopScreen.OnBackClicked", "wait 1");
                    ScoreBar bar = UnityEngine.Object.FindObjectOfType<ScoreBar>();
                    typeof(ScoreBar).GetField("m_currentSessionStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bar, Date.GetEpochTimeMills() - 200000);
                    // A die of the middle group onto the centre cell (the group is held 75 px above the pointer).
                    Vector3 die = GameObject.Find("Spawn1").GetComponentInChildren<Dice>().transform.position;
                    // The last two numbers are 1080 - die.x and 1325 - die.y, rounded; with the
                    // die at (540, 300) they come to 540 and 1025.
                    run.Run("drag 540 340 " + Mathf.RoundToInt(1080 - die.x) + " " + Mathf.RoundToInt(1325 - die.y), "wait 2");
                    Assert.Contains("\"Watch a video to keep playing?\"", run.Show("TimedAdPopup"));
                    run.Run("tap GameplayScreen.OnWatchAdInterruptPressed", "wait 2");
                    // The rewarded video follows the earlier interstitial in the listener's log,
                    // and the timed popup is gone.
                    Assert.Equal(new[] { "video", "rewardedVideo" }, ads.Shown);
                    Assert.Equal("", run.Show("TimedAdPopup"));
                    Assert.Equal("", run.Errors);
                }
                finally
                {
                    Advertisement.RemoveListener(ads);
                }
            }
        }

        [Fact]
        public void RankingLogsInShowsTheBoardKeepsTheHigherBestAndIsOffInChina()
        {
            using (GameRun run = new GameRun())
            {
                // Local best of 120 before logging in; the board must list the player under the
                // machine's user name with that score.
                SaveDataManager.SetInt("highscore-1", 120);
                run.Run("tap StartScreen.OnRankingPressed", "wait 2");
                Assert.True(Core.Facebook.FacebookHelper.IsLoggedIn());
                string board = run.Show("RankingWidget(Clone)");
                Assert.Contains("\"" + Environment.UserName + "\"", board);
                Assert.Contains("Score (840,960) \"120\"", board);

                // A better score posted from another device is taken over.
                Core.Facebook.FacebookHelper.PostLeaderboardScore(300, null);
                run.Run("tap RankingWidget.OnBackClicked", "wait 1", "tap StartScreen.OnRankingPressed", "wait 2");
                // After the board is opened again, the higher 300 replaces the saved 120 and also
                // shows as the start screen's high score.
                Assert.Equal(300, SaveDataManager.GetInt("highscore-1"));
                Assert.Contains("HighScore (540,1460) \"300\"", run.Show("StartScreen(Clone)"));
                Assert.Equal("", run.Errors);
            }
            // CurrentCulture is changed for the second run and restored in finally, so zh-CN
            // cannot carry over to later code on this thread.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
                using (GameRun run = new GameRun())
                {
                    // Under zh-CN the ranking button shows its turned-off state, and FB_BANNED_KEY
                    // is saved as 1.
                    Assert.Contains("RankingButton (240,360) <button> [RankingButtonTurnOff]", run.Show("StartScreen(Clone)"));
                    Assert.Equal(1, PlayerPrefs.GetInt(StartScreen.FB_BANNED_KEY));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SettingsToggleSoundConnectAndOpenTheirPages()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("tap StartScreen.OnSettingsOpened", "wait 1");
                // Audio starts on; ToggleSFX false turns it off, which is stored as 0 under
                // "audio" and seen by AudioManager.
                Assert.Contains("AudioToggle (540,1060) [AudioOff2On]", run.Show("SettingsPopup"));
                run.Run("tap StartScreen.ToggleSFX false");
                Assert.Equal(0, PlayerPrefs.GetInt("audio"));
                Assert.False(AudioManager.Instance.SfxEnabled);

                // Four taps open four addresses; OpenedUrls keeps them in call order, which the
                // index checks below depend on.
                run.Run("tap OtherGameCell.OnPressed", "tap StartScreen.CreateFeedbackEmail", "tap StartScreen.OpenEllavioTwitter", "tap StartScreen.OpenEllavioFacebook");
                Assert.Equal("https://play.google.com/store/apps/details?id=com.example.othergame", Engine.OpenedUrls[0]);
                Assert.StartsWith("mailto:support@example.com?subject=Game%20feedback&body=", Engine.OpenedUrls[1]);
                // The mail body ends with the URL-encoded "Player ID: " label followed by the raw
                // id, so the id must be non-empty and must read the same after URL encoding.
                Assert.EndsWith("Player%20ID%3A%20" + PlayerHandler.Instance.GetPlayerID(), Engine.OpenedUrls[1]);
                Assert.NotEmpty(PlayerHandler.Instance.GetPlayerID());
                Assert.Equal(new[] { "https://twitter.com/Example_Game", "https://www.facebook.com/ExampleGame/" }, Engine.OpenedUrls.Skip(2));

                // Connecting swaps ConnectFacebook for InviteFriends in the popup, and closing the
                // settings leaves no SettingsPopup.
                run.Run("tap StartScreen.OnConnectToFacebook", "wait 1");
                string settings = run.Show("SettingsPopup");
                Assert.DoesNotContain("ConnectFacebook", settings);
                Assert.Contains("InviteFriends", settings);
                run.Run("tap StartScreen.OnInviteFriends", "tap StartScreen.OnSettingsClosed", "wait 1");
                Assert.Equal("", run.Show("SettingsPopup"));
                Assert.Equal("", run.Errors);
            }
        }
    }
}
