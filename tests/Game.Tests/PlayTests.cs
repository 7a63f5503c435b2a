/*
 * Plays the game end to end through a GameRun. The run takes scripted commands: tap a handler,
 * drag or click at screen coordinates, wait some seconds, back, pause and resume, and network off
 * and on. Show dumps a named UI object as text, and the run's server records the players and
 * requests it received. Most tests first write an in-progress endless game into the save keys with
 * Saved and then tap Play so the game resumes it, so Saved must come before
 * StartScreen.OnPlayPressed. Results are read back from live objects: Board from GridPiece
 * positions, Tray from the DiceGroupTray and Score from the ScoreBar.
 */
using System.Linq;
using System.Reflection;
using Core.Market;
using Core.Utils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Jobs 1 to 8: the start, endless play, no moves left, undo, pause, the tutorial, expert mode, the map.
    public class PlayTests
    {
        /// <summary>
        /// A fresh install shows no best score and no release notes. The second half seeds an older
        /// save_version and a best score, then restarts. It expects the popup and a server fetch of
        /// the player created the first time.
        /// </summary>
        [Fact]
        public void StartShowsTheStartScreenCreatesThePlayerFetchesProductsAndReleaseNotesForAnOldSave()
        {
            // Each test owns its run, and the using block disposes of it when the test ends,
            // whether the asserts pass or throw.
            using (GameRun run = new GameRun())
            {
                // The asserts match entries of the form Name (x,y) "text" in this dump, so a label
                // that moves breaks them even when its text is right.
                string start = run.Show("StartScreen(Clone)");
                Assert.Contains("HighScore (540,1460) \"0\"", start);
                Assert.Contains("{Classic dice}", start);
                Assert.DoesNotContain("ReleaseNotesPopup", start);
                Assert.Equal("$0.99", ProductManager.Instance.GetLocalisedPrice(14));
                // The player is created on the server without holding up the start, so the test
                // polls until one exists. Assert.Single then rejects a second registration.
                run.WaitFor(() => run.Server.Players.Count > 0);
                string id = (string)Assert.Single(run.Server.Players)["id"];

                // A save from 1.2 with a best score: the next start shows both, and fetches the same player.
                SaveDataManager.SetString("save_version", "1.2.0");
                // Best scores are kept under "highscore" followed by the level number, so
                // highscore-1 belongs to endless level -1 and highscore-2 to expert level -2.
                SaveDataManager.SetInt("highscore-1", 25);
                // Restart keeps the save keys written above, which is how the next start sees the
                // older version and the best score.
                run.Restart();
                // Kept as a function so it can be checked again after the popup closes, showing
                // that the GET was made with the first player's id.
                System.Func<bool> fetched = () => run.Server.Requests.Any(r => (string)r["endpoint"] == "users" && (string)r["method"] == "GET" && (string)r["authPlayerId"] == id);
                run.WaitFor(fetched);
                start = run.Show("StartScreen(Clone)");
                Assert.Contains("HighScore (540,1460) \"25\"", start);
                Assert.Contains("ReleaseNotesPopup", start);
                run.Run("tap CloseButton.OnClick @ReleaseNotesPopup");
                Assert.DoesNotContain("ReleaseNotesPopup", run.Show("StartScreen(Clone)"));
                // Still one player: the restart reused the saved id instead of registering a new
                // one.
                Assert.Equal(id, (string)Assert.Single(run.Server.Players)["id"]);
                Assert.True(fetched());
                // The start overwrote the seeded version with the running build's, so the release
                // notes stay closed on later starts.
                Assert.Equal("1.3.0.1902", SaveDataManager.GetString("save_version"));
                // Errors collects what the run logged as errors, and an empty string means none
                // were logged.
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Starts from an empty board with a tray of 3, 3 and 4, so the three dice laid across row
        /// 2 add up to exactly ten.
        /// </summary>
        [Fact]
        public void EndlessGamePlacesDiceCountsLinesClearsATenRefillsAndResumes()
        {
            using (GameRun run = new GameRun())
            {
                Saved(".....|.....|.....|.....|.....", 0, Single(3), Single(3), Single(4));
                // Tray slot 0 sits at x 240, y 340. The target 320, 985 is column 0, row 2: cells
                // are 110 px apart from (320, 1280) and the group is held 75 px above the pointer,
                // so 1280 - 2*110 - 75 = 985.
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 320 985", "wait 1");
                Assert.Equal(".....|.....|3....|.....|.....", Board());
                // Column 0's total sits above the grid at y 1360, and row 2's sits to the right of
                // the row at x 840. Both read 3 after one die.
                Assert.Equal("3", Total(320, 1360));
                Assert.Equal("3", Total(840, 1060));

                // Left for the collection mid-game and back: the saved board and the two groups left.
                run.Run("tap GameplayScreen.OnCollectionScreenPressed", "wait 1");
                // Leaving for the collection screen destroys the grid, so the return below must
                // rebuild it from the save.
                Assert.Null(Object.FindObjectOfType<GridPiece>());
                run.Run("tap ShopScreen.OnBackClicked", "wait 1");
                Assert.Equal(".....|.....|3....|.....|.....", Board());
                // The placed group is not replaced. The tray refills only once all three groups
                // are used, as the count of 3 after the next two drops shows.
                Assert.Equal(2, Tray().Length);

                // 3 + 3 + 4 makes ten: the row explodes, its three dice score, the empty board adds 10.
                run.Run("drag 540 340 430 985", "wait 1", "drag 840 340 540 985", "wait 3");
                Assert.Equal(".....|.....|.....|.....|.....", Board());
                // 13 is one point for each of the three cleared dice plus 10 for leaving the board
                // empty.
                Assert.Equal(13, Score());
                Assert.Contains("Score (540,1720) \"13\"", run.Show("ScoreBar"));
                Assert.Equal(3, Tray().Length);
                // The game is still marked in progress after the clear.
                Assert.Equal(1, SaveDataManager.GetInt("game_in_progress_key"));
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Covers both answers to the no-moves prompt: the video continue, which arms a bomb, and
        /// no thanks, which ends the game and records the best score.
        /// </summary>
        [Fact]
        public void NoMovesLeftContinuesWithABombOrEndsTheGame()
        {
            using (GameRun run = new GameRun())
            {
                // Stuck fills the last corner and leaves only the centre hole with two doubles in
                // the tray, so the no-moves options appear.
                Stuck(run, 10);
                Assert.Contains("NoMovesLeftOptions", run.Show("GameOverUI"));

                // The video arms the bomb; the middle column's counter blows it; the doubles still don't fit.
                run.Run("tap GameplayScreen.OnContinuePressed", "wait 1");
                // Continue only arms the bomb. Nothing is cleared until a counter is chosen.
                Assert.True(Counter.IsBombAnimating());
                // The bomb is fired by calling the counter's handler directly. x 540 is column 2,
                // and y 1360 is the counter row above the grid.
                Object.FindObjectsOfType<Counter>().Single(c => At(c, 540, 1360)).OnClicked();
                run.Run("wait 3");
                Assert.Equal("66.66|66.66|66.66|66.66|66.66", Board());
                // Column 2 held four sixes because its centre cell was the hole. The bomb
                // therefore adds 4 points to the 10 seeded, giving 14.
                Assert.Equal(14, Score());
                Assert.Equal(14, SaveDataManager.GetInt("highscore-1"));
                string over = run.Show("GameplayScreen(Clone)");
                Assert.Contains("RetryButton", over);
                Assert.Contains("Score (540,760) \"14\"", run.Show("PopupShareMoment(Clone)"));

                // Retry starts a new game at once: an empty board, zero score, a full tray and no
                // game-over overlay.
                run.Run("tap GameplayScreen.OnGameOverRetryPressed", "wait 1");
                Assert.Equal(".....|.....|.....|.....|.....", Board());
                Assert.Equal(0, Score());
                Assert.Equal(3, Tray().Length);
                Assert.DoesNotContain("GameOverUI", run.Show("GameplayScreen(Clone)"));

                // No thanks: game over with the new best score, the share popup, then home shows it.
                run.Restart();
                // Stuck now seeds score 40, above the 14 recorded earlier, so the home screen must
                // show the new best.
                Stuck(run, 40);
                run.Run("tap GameplayScreen.OnNoThanksPressed", "wait 1");
                over = run.Show("GameOverUI");
                // No thanks skips the continue options and goes straight to game over with the
                // home button.
                Assert.DoesNotContain("NoMovesLeftOptions", over);
                Assert.Contains("HomeButton", over);
                Assert.Equal(40, SaveDataManager.GetInt("highscore-1"));
                Assert.Contains("Score (540,760) \"40\"", run.Show("PopupShareMoment(Clone)"));
                run.Run("tap GameplayScreen.OnGameOverHomePressed", "wait 1");
                Assert.Contains("HighScore (540,1460) \"40\"", run.Show("StartScreen(Clone)"));
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Row 0 holds a 4, so the 6 dropped beside it makes ten and clears both dice: 5 + 2 = 7.
        /// The 1 in the far corner stops the board from counting as empty.
        /// </summary>
        [Fact]
        public void UndoAsksTheFirstTimeThenTakesBackGridTrayAndScore()
        {
            using (GameRun run = new GameRun())
            {
                Saved("4....|.....|.....|.....|....1", 5, Single(6), Single(2), Single(2));
                // x 430, y 1205 is column 1 of row 0 (1280 - 75).
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 430 1205", "wait 3");
                Assert.Equal(".....|.....|.....|.....|....1", Board());
                Assert.Equal(7, Score());

                // The first undo asks for confirmation, and cancelling must leave the score
                // unchanged.
                run.Run("tap GameplayScreen.OnUndoPressed", "wait 1");
                Assert.Contains("UndoPopup", run.Show("PauseUI"));
                run.Run("tap GameplayScreen.OnUndoCancel", "wait 1");
                Assert.Equal(7, Score());
                // Confirming restores the board, the score and the full tray from before the drop.
                run.Run("tap GameplayScreen.OnUndoPressed", "wait 1", "tap GameplayScreen.OnUndoConfirm", "wait 1");
                Assert.Equal("4....|.....|.....|.....|....1", Board());
                Assert.Equal(5, Score());
                Assert.Equal(3, Tray().Length);
                Assert.DoesNotContain("PauseUI", run.Show("GameplayScreen(Clone)"));

                // Later undos go straight to the video.
                run.Run("drag 540 340 540 1205", "wait 3", "tap GameplayScreen.OnUndoPressed", "wait 1");
                // Slot 1's 2 went to column 2 of row 0, making 4 + 2 with no ten. The undo took it
                // back without a popup because first_undo is now 0.
                Assert.Equal("4....|.....|.....|.....|....1", Board());
                // The default of 1 makes this assert fail if the key was never written.
                Assert.Equal(0, SaveDataManager.GetInt("first_undo", 1));
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Covers the pause menu, help, the sound toggle, restart, quit, a resume from the
        /// background, and a restart while a ten is still being cleared.
        /// </summary>
        [Fact]
        public void PauseHelpSoundRestartQuitAndAnAndroidResumePauses()
        {
            using (GameRun run = new GameRun())
            {
                Saved("3....|.....|.....|.....|.....", 8, Single(1), Single(1), Single(1));
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "tap GameplayScreen.OnPausedPressed", "wait 1");
                Assert.Contains("PauseMenu", run.Show("PauseUI"));
                // Turning effects off is stored as audio 0 and also switches off AudioManager's
                // SFX flag.
                run.Run("tap GameplayScreen.ToggleSFX false", "tap GameplayScreen.OnResumePressed", "wait 1");
                Assert.Equal(0, PlayerPrefs.GetInt("audio"));
                Assert.False(AudioManager.Instance.SfxEnabled);
                Assert.DoesNotContain("PauseUI", run.Show("GameplayScreen(Clone)"));

                run.Run("tap GameplayScreen.ShowHelp", "wait 1");
                Assert.Contains("Rules", run.Show("HelpUI"));
                run.Run("tap GameplayScreen.OnResumePressed", "wait 1");
                Assert.DoesNotContain("HelpUI", run.Show("GameplayScreen(Clone)"));

                // Back from the background on Android: the game pauses itself.
                run.Run("pause", "resume", "wait 1");
                // After the app is paused and resumed, the pause menu is open without any tap.
                Assert.Contains("PauseMenu", run.Show("PauseUI"));
                // Restart and quit each ask first. The retry or quit handler acts only after the
                // question has been shown.
                run.Run("tap GameplayScreen.OnPauseRestartSelected", "wait 1");
                Assert.Contains("Restart this game?", run.Show("PauseUI"));
                run.Run("tap GameplayScreen.OnPauseMenuRetryPressed", "wait 1");
                Assert.Equal(".....|.....|.....|.....|.....", Board());
                Assert.Equal(0, Score());

                run.Run("tap GameplayScreen.OnPausedPressed", "tap GameplayScreen.OnPauseQuitSelected", "wait 1");
                Assert.Contains("Quit this game?", run.Show("PauseUI"));
                run.Run("tap GameplayScreen.OnPauseMenuQuitPressed", "wait 1");
                Assert.Contains("PlayButton", run.Show("StartScreen(Clone)"));
                // Quitting destroys the gameplay screen instead of just hiding it.
                Assert.Null(Object.FindObjectOfType<GameplayScreen>());

                // Back while a ten's dice fly, then Retry: the new game's dice still drop.
                Saved("36...|.....|.....|.....|.....", 0, Single(1), Single(1), Single(1));
                // From here every new group is a single die, so the drop into row 2 after the
                // restart always has one die to place. This changes the shared settings for the
                // rest of the run.
                GameSettingsManager.Instance.GetGameSettings().levelSettings.shapeProbabilities = new float[] { 1, 0, 0 };
                // Slot 0's 1 in column 2 of row 0 makes 3 + 6 + 1 = 10. Back is pressed 0.3 s
                // later while the ten is still being cleared, and then the game is restarted.
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 540 1205", "wait 0.3", "back",
                    "tap GameplayScreen.OnPauseRestartSelected", "tap GameplayScreen.OnPauseMenuRetryPressed", "wait 3", "drag 240 340 320 985", "wait 1");
                // The new tray's numbers are not fixed, so any digit in column 0 of row 2 shows
                // that the die was placed.
                Assert.Matches(@"^\.{5}\|\.{5}\|\d\.{4}\|", Board());
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Without ftue_completed, the first Play starts the tutorial with fixed trays. The flag is
        /// set only by the final tap, not by the undo before it.
        /// </summary>
        [Fact]
        public void FirstGameRunsTheTutorialWithItsFixedTraysAndRecordsIt()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("tap StartScreen.OnPlayPressed", "wait 1");
                // Each group's dice numbers are joined and the groups listed left to right: a
                // single 3, a group of 4, 3, 4 and a pair of 2 and 6.
                Assert.Equal("3|434|26", string.Join("|", Tray().Select(g => string.Concat(g.GetComponentsInChildren<Dice>().Select(d => d.GetNumber())))));
                Assert.Contains("[Step1-1] FTUE", run.Show("FTUE"));

                // As example/session.txt: the L, the 3 that makes a ten, the pair, its undo, a tap.
                run.Run("drag 540 340 595 1040", "wait 1", "click 540 960", "wait 1", "drag 240 340 760 985", "wait 1",
                    "click 540 960", "wait 2");
                Assert.Equal(3, Score());
                run.Run("drag 840 340 760 820", "wait 2", "tap GameplayScreen.OnUndoPressed", "wait 1");
                // Still 0 after the undo, so the tutorial is not finished until the last tap
                // below.
                Assert.Equal(0, SaveDataManager.GetInt("ftue_completed"));
                run.Run("click 540 960", "wait 1");
                Assert.Contains("[Empty] FTUE", run.Show("FTUE"));
                Assert.Equal(1, SaveDataManager.GetInt("ftue_completed"));
                // Only the tutorial's 4, in column 2 of row 1, is left.
                Assert.Equal(".....|..4..|.....|.....|.....", Board());
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Expert mode is bought as product 14. Failed purchases, with no network or a store that
        /// does not pay, leave it locked. Once bought, it plays level -2 with its own best score,
        /// kept apart from endless level -1.
        /// </summary>
        [Fact]
        public void ExpertModeNeedsProduct14ThenPlaysLevelMinus2WithItsOwnBest()
        {
            using (GameRun run = new GameRun())
            {
                SaveDataManager.SetInt("highscore-1", 5);
                SaveDataManager.SetInt("highscore-2", 20);
                run.Run("tap StartScreen.OnExpertModePressed", "wait 1");
                Assert.Contains("Price (540,860) \"$0.99\"", run.Show("ExpertPopup"));
                // With the network off, the purchase shows the no-connection popup instead of
                // reaching the store.
                run.Run("network off", "tap StartScreen.OnPurchaseExpertMode", "wait 1");
                Assert.Contains("NoConnectionPopup", run.Show("StartScreen(Clone)"));
                // Back online, but the store does not pay yet, so the product stays unbought.
                run.Run("tap StartScreen.OnCloseNoConnectionPopup", "network on", "tap StartScreen.OnPurchaseExpertMode", "wait 1");
                Assert.False(ProductManager.Instance.HasPurchasedProduct(14));
                run.Run("tap StartScreen.OnCancelPurchaseExpertMode", "wait 1");
                string start = run.Show("StartScreen(Clone)");
                Assert.DoesNotContain("ExpertPopup", start);
                // Cancelling leaves normal mode selected.
                Assert.Contains("NormalButton (340,1260) <button> [Highlighted]", start);

                // From here the run's store completes purchases.
                PurchasingHost.Store.PaysPurchases = true;
                run.Run("tap StartScreen.OnExpertModePressed", "tap StartScreen.OnPurchaseExpertMode", "wait 1");
                Assert.True(ProductManager.Instance.HasPurchasedProduct(14));
                // The purchase switches to expert, so the start screen shows highscore-2.
                Assert.Contains("HighScore (540,1460) \"20\"", run.Show("StartScreen(Clone)"));

                // The same board as Stuck, saved under level -2, so the keys end in -20 and Play
                // resumes an expert game.
                Saved(".6666|66666|66.66|66666|66666", 30, -2, Single(6), Double(6, 6), Double(6, 6));
                run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 320 1205", "wait 2");
                Assert.Equal(-2, LevelManager.Instance.GetLevelNumber());
                Assert.True(ThemeManager.Instance.GetCurrentTheme().isExpert);
                run.Run("tap GameplayScreen.OnNoThanksPressed", "wait 1", "tap GameplayScreen.OnGameOverHomePressed", "wait 1");
                // Game over writes 30 only to the expert best, and the endless best stays 5.
                Assert.Equal(30, SaveDataManager.GetInt("highscore-2"));
                Assert.Equal(5, SaveDataManager.GetInt("highscore-1"));
                Assert.Contains("HighScore (540,1460) \"30\"", run.Show("StartScreen(Clone)"));

                run.Run("tap StartScreen.OnNormalModePressed", "wait 1");
                Assert.Contains("HighScore (540,1460) \"5\"", run.Show("StartScreen(Clone)"));
                Assert.False(ThemeManager.Instance.GetCurrentTheme().isExpert);
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Opens the map with levels unlocked up to 10 and stars on the first and tenth levels,
        /// then checks chunk swapping while scrolling and the animation of a just-completed level.
        /// </summary>
        [Fact]
        public void ChallengeMapShowsChunksStarsAndTheFlagAndScrolls()
        {
            using (GameRun run = new GameRun())
            {
                SaveDataManager.SetInt("level_unlocked", 10);
                SaveDataManager.SetInt("maxStars0", 3);
                // maxStars keys count levels from 0, so maxStars9 belongs to the tile labelled 10.
                SaveDataManager.SetInt("maxStars9", 2);
                run.Run("tap StartScreen.OnAdventurePressed", "wait 1");
                // Three chunks of ten labels, 1 to 30 with no gaps, are loaded at first.
                Assert.Equal("1-30", Levels());
                // Level 1 has 3 stars and level 10 has 2. Unlocked levels without stars (2 and 11)
                // show Active, and 12 is locked.
                Assert.Equal(new[] { "Mastered", "Active", "2Star", "Active", "Locked" }, new[] { "1", "2", "10", "11", "12" }.Select(Tile));
                Assert.Equal(new[] { "FlagUp", "FlagDown", "FlagDown" }, Object.FindObjectsOfType<MapFlag>()
                    .OrderBy(f => f.transform.position.y).Select(f => f.GetComponent<UI.UIAnimator>().GetCurrentAnim()));
                string map = run.Show("ChallengeScreen(Clone)");
                Assert.Contains("Stars (840,1840) \"13\"", map);
                Assert.Contains("TotalStars (990,1840) \"33\"", map);
                // A locked tile starts no game.
                run.Run("tap LevelTile.OnPressedCell @12");
                Assert.Null(Object.FindObjectOfType<GameplayScreen>());

                // Dragged to the last chunk and back: the chunks swap, the one beyond is dropped.
                run.Run("drag 540 1500 540 300", "wait 2", "drag 540 300 540 1500", "wait 2");
                // After dragging to the end and back, only labels 1 to 20 remain.
                Assert.Equal("1-20", Levels());
                run.Run("tap ChallengeScreen.OnBackClicked", "wait 1");
                Assert.Null(Object.FindObjectOfType<ChallengeScreen>());
                Assert.Contains("PlayButton", run.Show("StartScreen(Clone)"));

                // Level 10 just completed: its tile plays its stars, then the map scrolls on to 11-20.
                LevelManager.Instance.SetCurrentLevel(9);
                LevelManager.Instance.SetCurrentLevelComplete(3);
                run.Run("tap StartScreen.OnAdventurePressed", "wait 0.1");
                Assert.Equal("Star-1to3", Tile("10"));
                // Label 11 starts near the middle at y 1028 and two seconds later sits at y 75, so
                // the map scrolled.
                Assert.Contains("LevelName (380,1028) \"11\"", run.Show("Map"));
                run.Run("wait 2");
                Assert.Contains("LevelName (380,75) \"11\"", run.Show("Map"));
                Assert.Equal("", run.Errors);
            }
        }

        // ---------------------------------------------------------------- helpers

        static string Single(int n) => "{\"shape\":0,\"diceNumbers\":[" + n + "],\"rotation\":0}";
        /// <summary>
        /// A two-dice group of shape 1 with both numbers in order.
        /// </summary>
        static string Double(int a, int b) => "{\"shape\":1,\"diceNumbers\":[" + a + "," + b + "],\"rotation\":0}";

        // An endless game in progress as the game saves it (tutorial done): the board (rows top
        // down, '.' empty), the score and the tray; Play resumes it.
        static void Saved(string board, int score, params string[] trays) => Saved(board, score, -1, trays);

        /// <summary>
        /// Keys are the name, the level and then 0, so level -1 writes "grid_state-10",
        /// "temp_score-10" and "tray_state_0-10". The board string without bars gives 25 cells in
        /// row-major order. Exactly three tray entries are read, and fewer throw.
        /// </summary>
        static void Saved(string board, int score, int level, params string[] trays)
        {
            // Without this flag, Play would start the tutorial instead of resuming.
            SaveDataManager.SetInt("ftue_completed", 1);
            SaveDataManager.SetInt("current_undo" + level, 0);
            SaveDataManager.SetInt("video_offered", 0);
            SaveDataManager.SetInt("temp_score" + level + "0", score);
            // c is a char, and string + char appends the digit itself. An empty cell becomes
            // number -1 with rotation -1.
            string cells = string.Join(",", board.Replace("|", "").Select(c => c == '.'
                ? "{\"shape\":0,\"number\":-1,\"rotation\":-1}" : "{\"shape\":0,\"number\":" + c + ",\"rotation\":0}"));
            SaveDataManager.SetString("grid_state" + level + "0", "{\"state\":[" + cells + "]}");
            for (int i = 0; i < 3; i++) SaveDataManager.SetString("tray_state_" + i + level + "0", trays[i]);
        }

        // A board of sixes (no line can make ten) with two holes: the single fills the corner and
        // then neither double fits.
        static void Stuck(GameRun run, int score)
        {
            // The holes are cells 0 and 12. The single 6 goes to column 0 of row 0 at (320, 1205),
            // leaving only the centre empty.
            Saved(".6666|66666|66.66|66666|66666", score, Single(6), Double(6, 6), Double(6, 6));
            run.Run("tap StartScreen.OnPlayPressed", "wait 1", "drag 240 340 320 1205", "wait 2");
        }

        static string Board()
        {
            // Rows are grouped by rounded y and negated so the highest row comes first, then each
            // row is read left to right by x.
            return string.Join("|", Object.FindObjectsOfType<GridPiece>()
                .GroupBy(p => -Mathf.RoundToInt(p.transform.position.y)).OrderBy(row => row.Key)
                .Select(row => string.Concat(row.OrderBy(p => p.transform.position.x)
                    .Select(p => p.IsEmpty() ? "." : p.GetDiceState().number.ToString()))));
        }

        /// <summary>
        /// Compares rounded world coordinates exactly, so callers pass cell centres as integers.
        /// </summary>
        static bool At(Component c, int x, int y) => Mathf.RoundToInt(c.transform.position.x) == x && Mathf.RoundToInt(c.transform.position.y) == y;

        /// <summary>
        /// Single throws unless exactly one Total label sits at that point.
        /// </summary>
        static string Total(int x, int y) => Object.FindObjectsOfType<UnityEngine.UI.Text>().Single(t => t.name == "Total" && At(t, x, y)).text;

        /// <summary>
        /// Sorted by x, so index 0 is the left slot.
        /// </summary>
        static DiceGroup[] Tray() => Object.FindObjectOfType<DiceGroupTray>().GetDiceGroups().OrderBy(g => g.transform.position.x).ToArray();

        // The map's tiles: the levels shown ("first-last") and a tile's animator state.
        static string Levels()
        {
            int[] levels = Object.FindObjectsOfType<UnityEngine.UI.Text>().Where(t => t.name == "DebugName").Select(t => int.Parse(t.text)).ToArray();
            // With labels 1 to 10 and 21 to 30 the result is "1-30 with gaps", since 20 distinct
            // values do not fill a range of 30.
            return levels.Min() + "-" + levels.Max() + (levels.Distinct().Count() == levels.Max() - levels.Min() + 1 ? "" : " with gaps");
        }

        /// <summary>
        /// The label's parent is the tile, and its animator's current state names the tile's look.
        /// </summary>
        static string Tile(string level) => Object.FindObjectsOfType<UnityEngine.UI.Text>()
            .Single(t => t.name == "DebugName" && t.text == level).transform.parent.GetComponent<UI.UIAnimator>().GetCurrentAnim();

        static int Score() => Object.FindObjectOfType<ScoreBar>().Score;
    }
}
