/*
 * Drives the game through GameRun sessions against a fake server and a recording engine, covering
 * the rating prompt, sharing, player creation and attribution, cloud save merging, local
 * reminders, the back key and the test scene. Each test opens a GameRun in a using block, seeds
 * SaveDataManager keys and feeds the run scripted commands such as taps, waits, drags, pause,
 * resume and restart. It then checks the text tree from Show, the server's players, saves and
 * analytics events, and the URLs and Android calls the engine recorded. PlayerId, EndlessGameOver
 * and Active are shared helpers, and every test ends by requiring run.Errors to be empty.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Core.Utils;
using UnityEngine;
using UnityHost;
using Xunit;

namespace Game.Tests
{
    // Jobs 17 to 23: rating prompt, share, player and analytics, cloud save, push notifications,
    // back key, the test scene.
    public class ServiceTests
    {
        static string PlayerId(GameRun run)
        {
            // Blocks until the handler has an authenticated player, so the server has been
            // contacted before it is read.
            run.WaitFor(() => PlayerHandler.Instance.HasAuthPlayer());
            // Single throws unless the fake server holds exactly one player, so a duplicate
            // creation fails the calling test here.
            return (string)run.Server.Players.Single()["id"];
        }

        // An endless game resumed one move from its end, scoring 50 against a best of 40: the 1 goes
        // on the top-left cell, the last free cell (bottom-right) cannot take the tray's double.
        static void EndlessGameOver(GameRun run)
        {
            // This flag is set before tapping play, as in the other tests that start a game.
            SaveDataManager.SetInt("ftue_completed", 1);
            SaveDataManager.SetInt("highscore-1", 40);
            SaveDataManager.SetInt("temp_score-10", 50);
            // Builds 25 cells where i % 24 == 0 picks i = 0 and i = 24, the first and last cells,
            // with number -1, and the other 23 cells with 6.
            string cells = string.Join(",", Enumerable.Range(0, 25).Select(i => "{\"shape\":0,\"rotation\":0,\"number\":" + (i % 24 == 0 ? -1 : 6) + "}"));
            // The -10 suffix is shared by the temp score, grid and tray keys, so all three
            // describe the same resumed game.
            SaveDataManager.SetString("grid_state-10", "{\"state\":[" + cells + "]}");
            SaveDataManager.SetString("tray_state_0-10", "{\"shape\":0,\"rotation\":0,\"diceNumbers\":[1]}");
            SaveDataManager.SetString("tray_state_1-10", "{\"shape\":1,\"rotation\":0,\"diceNumbers\":[1,1]}");
            // Expects to start from the start screen; the drag moves the tray's single die onto
            // the grid to end the game.
            run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 320 1205", "wait 2");
        }

        /// <summary>
        /// Unity's FindObjectOfType skips inactive objects by default, so a hidden widget counts as
        /// absent.
        /// </summary>
        static bool Active<T>() where T : Component => UnityEngine.Object.FindObjectOfType<T>() != null;

        [Fact]
        public void RatingPromptComesOnTheThirdSessionAfterABestScoreAndLeadsToFeedbackOrReview()
        {
            // Disposing the run at the end of the using block tears the session down even when an
            // assertion throws.
            using (GameRun run = new GameRun())
            {
                // Fetching the id first also waits for the player, which the feedback e-mail later
                // embeds.
                string id = PlayerId(run);
                // Two restarts after the first start make this the third session, yet the prompt
                // stays hidden until a trigger follows.
                run.Restart();
                run.Run("wait 1");
                run.Restart();
                run.Run("wait 1");
                Assert.False(Active<RatingWidget>());
                // A completed challenge: the prompt waits for the start screen.
                run.Run("tap StartScreen.OnAdventurePressed", "wait 1", "tap LevelTile.OnPressedCell @1", "wait 1",
                    "tap ScoreBar.AddScore 100", "tap ScoreBar.AddScore 1", "wait 3", "tap GameplayScreen.OnGameOverHomePressed", "wait 2");
                // Returning home from the completed challenge lands on the challenge screen, where
                // the prompt must not show.
                Assert.False(Active<RatingWidget>());
                run.Run("tap ChallengeScreen.OnBackClicked", "wait 1");
                // Backing out to the start screen is what finally brings the prompt up.
                Assert.Contains("\"Enjoying the game?\"", run.Show("RatingWidget(Clone)"));

                // A low rating asks for feedback: an e-mail naming the player.
                run.Run("tap RatingWidget.OnStarPressed 2", "wait 2");
                Assert.Contains("\"Please give us your feedback\"", run.Show("RatingWidget(Clone)"));
                run.Run("tap RatingWidget.OnConfirmPressed");
                Assert.False(Active<RatingWidget>());
                // The body is URL-encoded, so the raw player id follows the escaped label.
                Assert.StartsWith("mailto:support@example.com?subject=Game%20feedback&body=PlayerID%3A%20" + id, Engine.OpenedUrls.Last());

                // The next session's best score brings it back; five stars go to the store and unlock the skin.
                run.Restart();
                // Seeding this counter means the best score beaten in EndlessGameOver (50 against
                // 40) is counted as a later one.
                SaveDataManager.SetInt("times_beaten_highscore", 1);
                EndlessGameOver(run);
                run.Run("tap GameplayScreen.OnNoThanksPressed", "wait 1", "tap GameplayScreen.OnGameOverHomePressed", "wait 2");
                run.Run("tap RatingWidget.OnStarPressed 5");
                Assert.Contains("\"Thanks for all the stars!\"", run.Show("RatingWidget(Clone)"));
                run.Run("tap RatingWidget.OnConfirmPressed");
                Assert.Equal("market://details?id=com.example.dice", Engine.OpenedUrls.Last());
                // Five stars both open the store page and unlock the rate-us dice skin and mark
                // the app reviewed.
                Assert.True(ThemeManager.Instance.HasUnlockedDiceSkin(ThemeManager.Instance.GetRateUsDiceSkin()));
                Assert.True(RateAppManager.Instance.IsAppReviewed());
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void EndlessGameOverOffersTheGridAndScoreToShare()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                EndlessGameOver(run);
                run.Run("tap GameplayScreen.OnNoThanksPressed", "wait 1");
                string popup = run.Show("ShareMoment");
                Assert.Contains("Score (540,760) \"50\"", popup);
                Assert.Contains("Grid (540,1110) {image 540x540}", popup);

                // Counting calls beforehand lets Skip isolate the calls caused by the share tap
                // alone.
                int calls = Engine.AndroidCalls.Count;
                run.Run("tap PopupShareMoment.PressedShare", "wait 0.1");
                // Assert.Single demands exactly one new Android call, the share itself.
                string share = Assert.Single(Engine.AndroidCalls.Skip(calls));
                Assert.StartsWith("com.kwaleeplugins.nativeshare.Sharing.PostImage(", share);
                Assert.Contains(", https://example.com/dice, ", share);
                // The share call ends with the image path: the last ", "-separated part minus the
                // closing parenthesis, and the file must be non-empty.
                Assert.True(new FileInfo(share.Split(", ").Last().TrimEnd(')')).Length > 0);

                run.Run("tap PopupShareMoment.PressedOutSide", "wait 1");
                Assert.False(Active<PopupShareMoment>());
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void PlayerIsCreatedThenFetchedWithItsCountryAttributionAndEvents()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The player's country is expected to follow the current culture, so fr-FR must yield
            // FR on the server.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            // ClearCachedData drops cached culture data so the new culture is read fresh.
            CultureInfo.CurrentCulture.ClearCachedData();
            try
            {
                using (GameRun run = new GameRun())
                {
                    string id = PlayerId(run);
                    // Country may be set after creation, so the test polls the server rather than
                    // reading once.
                    run.WaitFor(() => (string)run.Server.GetPlayer(id)["country"] == "FR");
                    Assert.Equal("FR", (string)run.Server.GetPlayer(id)["country"]);

                    // Injects the attribution SDK's conversion callback as the native side would
                    // deliver it.
                    run.Run("native AppsFlyerTrackerCallbacks didReceiveConversionData {\"af_status\":\"Non-organic\",\"media_source\":\"facebook\",\"campaign\":\"spring\"}");
                    // The null-conditional on acquisition returns null until the server stores it,
                    // which keeps WaitFor polling instead of throwing.
                    Func<JsonNode> spring = () => run.Server.GetPlayer(id)["acquisition"]?.AsArray().FirstOrDefault(a => (string)a["campaign"] == "spring");
                    run.WaitFor(() => spring() != null);
                    Assert.Equal("facebook", (string)spring()["source"]);
                    Assert.Equal("Non-organic", (string)spring()["status"]);
                    // The same conversion must also produce an analytics event tagged with this
                    // player's id.
                    run.WaitFor(() => run.Server.AnalyticsEvents.Any(e => (string)e["name"] == "adAttribution"));
                    JsonNode attribution = run.Server.AnalyticsEvents.Last(e => (string)e["name"] == "adAttribution");
                    Assert.Equal(id, (string)attribution["player_id"]);
                    Assert.Equal("spring", (string)attribution["params"]["campaign"]);

                    // The next start fetches the same player.
                    run.Restart();
                    run.WaitFor(() => PlayerHandler.Instance.GetPlayer() != null);
                    Assert.Equal(id, PlayerHandler.Instance.GetPlayer().objectID);
                    // A second start must fetch the stored player instead of creating another, so
                    // the server still holds one.
                    Assert.Single(run.Server.Players);
                    Assert.Equal("", run.Errors);
                }
            }
            finally
            {
                // Restores the caller's culture and clears its cache so later tests on this thread
                // don't run under fr-FR.
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentCulture.ClearCachedData();
            }
        }

        [Fact]
        public void SaveGoesToDiskAndBackendAndTheServersHigherScoresAreMergedAtStart()
        {
            using (GameRun run = new GameRun())
            {
                string id = PlayerId(run);
                SaveDataManager.SetInt("highscore-1", 100);
                SaveDataManager.SetInt("games_played", 7);
                // Pausing triggers the save that the next two asserts expect both on the server
                // and in PlayerPrefs.
                run.Run("pause");
                run.WaitFor(() => run.Server.Saves.TryGetValue(id, out JsonObject s) && (int?)s["highscore-1"] == 100);
                Assert.Equal(100, (int)run.Server.Saves[id]["highscore-1"]);
                Assert.Contains("\"highscore-1\":100", PlayerPrefs.GetString("saveDataDisk"));

                // Another device saved a better score, fewer games and a key of its own.
                JsonObject other = run.Server.Saves[id];
                other["highscore-1"] = 250;
                other["games_played"] = 3;
                other["level_played"] = 4;
                // The callback installs the edited save on the server before the game starts again
                // and reads it.
                run.Restart(() => run.Server.SetSave(id, other));
                run.WaitFor(() => SaveDataManager.GetInt("highscore-1") == 250);
                Assert.Equal(250, SaveDataManager.GetInt("highscore-1"));
                // After merging, highscore-1 takes the server's 250 over 100, games_played keeps
                // the local 7 over 3, and level_played, present only on the server, arrives as 4.
                Assert.Equal(7, SaveDataManager.GetInt("games_played"));
                Assert.Equal(4, SaveDataManager.GetInt("level_played"));
                // The start screen must show the merged best score, not the local 100.
                Assert.Contains("HighScore (540,1460) \"250\"", run.Show("StartScreen(Clone)"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void PauseSchedulesRemindersAndResumeCancelsThem()
        {
            using (GameRun run = new GameRun())
            {
                const string plugin = "com.example.localnotification.LocalNotification.";
                run.Run("wait 1");
                // Counting calls first lets Skip and Single prove pausing schedules exactly one
                // notification.
                int calls = Engine.AndroidCalls.Count;
                run.Run("pause");
                Assert.Matches("^" + plugin + @"ScheduleNotification\(\d+, 86400000, .+\)$", Assert.Single(Engine.AndroidCalls.Skip(calls)));
                run.Run("resume");
                // Resuming must cancel everything scheduled, so the cancel call is the last one
                // recorded.
                Assert.Equal(plugin + "CancelAllNotifications()", Engine.AndroidCalls.Last());

                // A game left in progress gets the in-progress reminder.
                SaveDataManager.SetInt("ftue_completed", 1);
                // A one-die tray lets the single drag place a die and leave the game in progress.
                SaveDataManager.SetString("tray_state_0-10", "{\"shape\":0,\"rotation\":0,\"diceNumbers\":[1]}");
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 540 985", "wait 2");
                calls = Engine.AndroidCalls.Count;
                run.Run("pause");
                // With a game in progress, the scheduled reminder carries 14400000 instead of the
                // 86400000 used on the start screen.
                Assert.Matches(@"ScheduleNotification\(\d+, 14400000, ", Assert.Single(Engine.AndroidCalls.Skip(calls)));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void BackKeyClosesPopupsAndLeavesScreens()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                run.Run("tap StartScreen.OnSettingsOpened", "wait 1");
                Assert.Contains("SettingsPopup", run.Show());
                run.Run("back", "wait 1");
                Assert.DoesNotContain("SettingsPopup", run.Show());
                // With no popup left, back on the start screen moves the app to the background
                // instead of closing it.
                run.Run("back");
                Assert.Equal("com.unity3d.player.UnityPlayer.currentActivity.moveTaskToBack(True)", Engine.AndroidCalls.Last());

                run.Run("tap StartScreen.OnShop", "wait 1", "back", "wait 1");
                // From the shop and from the challenge screen, back returns to the start screen
                // and removes the left screen.
                Assert.True(Active<StartScreen>() && !Active<ShopScreen>());
                run.Run("tap StartScreen.OnAdventurePressed", "wait 1", "back", "wait 1");
                Assert.True(Active<StartScreen>() && !Active<ChallengeScreen>());

                // In a game the back key opens the pause menu and closes it again.
                SaveDataManager.SetInt("ftue_completed", 1);
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "back", "wait 1");
                Assert.Contains("PauseMenu", run.Show("GameplayScreen(Clone)"));
                run.Run("back", "wait 1");
                Assert.DoesNotContain("PauseUI", run.Show("GameplayScreen(Clone)"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void TestSceneLaysCamerasInColumnsAndNamesTheDebuggerChannels()
        {
            using (GameRun run = new GameRun())
            {
                // Initializes the debugger before the test scene loads; the channel log below
                // depends on it.
                Core.Debugging.Debugger.Init(null, null);
                run.Run("scene TestLevel");
                string panels = run.Show("ScreensAsPanels");
                for (int i = 0; i < 3; i++)
                {
                    // Camera i sits at x = 360 * i, so the three cameras cover x 0, 360 and 720,
                    // each 360 wide and 1920 tall.
                    Assert.Contains("Camera" + i + " (0,0) <camera (x:" + 360 * i + ".00, y:0.00, width:360.00, height:1920.00)>", panels);
                }

                // Console.Error is swapped for a StringWriter to capture the debugger's output,
                // and restored in finally so later output isn't lost.
                TextWriter error = Console.Error;
                StringWriter log = new StringWriter();
                Console.SetError(log);
                try { Core.Debugging.Debugger.Log("ready", (int)SharedSystems.Systems.ADS); }
                finally { Console.SetError(error); }
                // The log line is prefixed with the channel's name in brackets, taken from the
                // SharedSystems.Systems value passed in.
                Assert.Contains("[ADS] ready", log.ToString());
                Assert.Equal("", run.Errors);
            }
        }
    }
}
