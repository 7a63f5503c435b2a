/*
 * Checks single game rules on a running game. Endless boards are written into the level -1 save
 * keys and resumed with Play. Dice are dropped by screen coordinates, and results are read from
 * GridPiece cells, the ScoreBar and PlayerPrefs counters. Other tests call managers directly:
 * lives, interstitial timing, purchases, the save merge with the run's server, settings parsing
 * and JSON, the menu observer, skin rewards and acquisition records. OnlyNumber changes the shared
 * settings object for the rest of its run.
 */
using System.Collections;
using System.Linq;
using System.Text.Json.Nodes;
using Core.Ads;
using Core.Market;
using Core.Utils;
using TensServerObjects;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The rules the jobs rest on, checked on a running game set up through its own save keys and methods.
    public class RuleTests
    {
        // An endless game (tutorial done) whose board and tray come from the game's save keys:
        // dice as (cell, number), cells row-major on the 5x5 grid; a single die per tray slot.
        static GridPiece[] Endless(GameRun run, int[] tray, params (int cell, int number)[] dice)
        {
            // Waits for the start screen before writing the keys, which are read when Play is
            // tapped.
            run.Run("wait 1");
            SaveDataManager.SetInt(TensSaveManager.FTUE_COMPLETED_KEY, 1);
            // 25 empty cells to start, each with number -1.
            string[] cells = Enumerable.Repeat("{\"shape\":0,\"number\":-1,\"rotation\":0}", 25).ToArray();
            // For example, (7, 5) puts a 5 in row 1, column 2.
            foreach ((int cell, int number) d in dice) cells[d.cell] = "{\"shape\":0,\"number\":" + d.number + ",\"rotation\":0}";
            // Level -1 followed by 0, the same keys Saved writes in the play tests.
            SaveDataManager.SetString("grid_state-10", "{\"state\":[" + string.Join(",", cells) + "]}");
            // Writes one tray slot per array entry, so a shorter array leaves the remaining slots
            // unwritten.
            for (int i = 0; i < tray.Length; i++)
                SaveDataManager.SetString("tray_state_" + i + "-10", "{\"shape\":0,\"rotation\":0,\"diceNumbers\":[" + tray[i] + "]}");
            run.Run("tap StartScreen.OnPlayPressed", "wait 1");
            // Tests index the result by cell, which relies on the grid's children being in
            // row-major order.
            return Pieces();
        }

        static GridPiece[] Pieces() => Object.FindObjectOfType<GridCreator>().GetComponentsInChildren<GridPiece>();

        // Every later dice comes out as this number in single groups.
        static void OnlyNumber(int number)
        {
            // Changes the live settings object, so every later refill, reroll and new tray uses
            // it.
            LevelSettings level = GameSettingsManager.Instance.GetGameSettings().levelSettings;
            // Seven weights for numbers 0 to 6, with all of the weight on one number.
            level.numberProbabilities = new float[7];
            level.numberProbabilities[number] = 1;
            // All shape weight goes on index 0, the single die.
            level.shapeProbabilities = new float[] { 1, 0, 0 };
        }

        // Drops the single die of tray slot `slot` on a cell (held 75 px above the pointer) and lets the turn play out.
        static void Drop(GameRun run, int slot, int cell) =>
            run.Run("drag " + (240 + 300 * slot) + " 340 " + (320 + 110 * (cell % 5)) + " " + (1280 - 110 * (cell / 5) - 75), "wait 3");

        /// <summary>
        /// Replaces the piece's content with the named template, such as "blocker_3", "burn",
        /// "shifter_right" or "reroll".
        /// </summary>
        static void Block(GridPiece piece, string type) => piece.Initialize(LevelManager.Instance.GetBlockTemplateInfo(type));

        /// <summary>
        /// Returns -1 for a cell without dice, the same value an empty cell has in the save.
        /// </summary>
        static int Number(GridPiece piece) => piece.GetDice() == null ? -1 : piece.GetDice().GetNumber();

        [Fact]
        public void LinesTotalDiceAndBlockersAndClearAtTenInChains()
        {
            using (GameRun run = new GameRun())
            {
                // Row 0: blocker 3, 4, [3 dropped] = 10. Column 1: 4, 6, 4 = 14, a ten once the row's 4 has gone.
                GridPiece[] g = Endless(run, new[] { 3 }, (1, 4), (6, 6), (11, 4), (24, 1));
                Block(g[0], "blocker_3");
                // Slot 0 at x 240 drops on cell 2: x = 320 + 110*2 = 540, y = 1280 - 0 - 75 =
                // 1205.
                Drop(run, 0, 2);

                // The blocker counts toward the row's ten but stays on the board, holding no dice.
                Assert.True(g[0].IsBlocker());
                Assert.Null(g[0].GetDice());
                // The row's ten removes cells 1 and 2. Column 1 then holds 6 + 4 = 10 and clears
                // in a chain.
                Assert.Equal(new[] { -1, -1, -1 }, new[] { 1, 6, 11 }.Select(i => Number(g[i])));
                Assert.Equal(-1, Number(g[2]));
                Assert.Equal(1, Number(g[24]));
                // Column 0's total is only the blocker's 3.
                Assert.Equal(3, g[0].GetTotal(GridPiece.Direction.DOWN));
                // 4 dice reach the score, and the chained ten is a combo of 1 x the 4 points.
                Assert.Equal(8, Object.FindObjectOfType<ScoreBar>().Score);
                Assert.Equal(1, PlayerPrefs.GetInt("nCombos"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void MultiLineAndBoardClearBonuses()
        {
            using (GameRun run = new GameRun())
            {
                // A 4 in the corner makes row 0 (4+5+1) and column 0 (4+6) at once and empties the board.
                GridPiece[] g = Endless(run, new[] { 4 }, (1, 5), (2, 1), (5, 6));
                // Cell 0 is reached at (320, 1205).
                Drop(run, 0, 0);
                Assert.True(g.All(p => p.GetDice() == null));
                // 4 dice (the shared one once) + 5 for the second line + 10 for the empty board.
                Assert.Equal(19, Object.FindObjectOfType<ScoreBar>().Score);
                // Two lines at once count as one multi-line, not a combo, and the empty board
                // counts as one clear.
                Assert.Equal(1, PlayerPrefs.GetInt("nMultiLines"));
                Assert.Equal(0, PlayerPrefs.GetInt("nCombos"));
                Assert.Equal(1, PlayerPrefs.GetInt("nBoardClears"));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void GridEffectsBlockBurnRerollAndShift()
        {
            using (GameRun run = new GameRun())
            {
                GridPiece[] g = Endless(run, new[] { 2, 3, 4 });
                // Every die generated from here on is a 5.
                OnlyNumber(5);
                Block(g[6], "blocker");
                Block(g[0], "burn");
                Block(g[12], "shifter_right");
                Block(g[13], "shifter_down");
                Block(g[24], "reroll");

                Drop(run, 0, 6);   // a blocker takes no dice: the group goes back
                Assert.Null(g[6].GetDice());
                // The refused group stays in the tray, so all three slots are still filled.
                Assert.Equal(3, Object.FindObjectOfType<DiceGroupTray>().GetDiceGroups().Length);

                Drop(run, 0, 0);   // burnt
                Drop(run, 1, 12);  // pushed right once; a shifted dice is not shifted again
                Drop(run, 2, 24);  // rerolled
                // The burnt die is gone. It was the only die, so the board-clear bonus gives the
                // 10 below.
                Assert.Equal(-1, Number(g[0]));
                Assert.Equal(-1, Number(g[12]));
                // The 3 pushed from cell 12 lands on cell 13, a down shifter, and stays there.
                Assert.Equal(3, Number(g[13]));
                Assert.Equal(-1, Number(g[18]));
                Assert.Equal(5, Number(g[24]));
                Assert.Equal(3, g[13].GetTotal(GridPiece.Direction.DOWN));
                // Burning the only dice emptied the board: its bonus is the only score.
                Assert.Equal(10, Object.FindObjectOfType<ScoreBar>().Score);

                // A dice that stays on the reroll square is not rolled again on a later turn.
                Drop(run, 0, 15);
                // After the first three drops the tray refilled with 5s. Slot 0's 5 stays at cell
                // 15, and cell 24 keeps its 5.
                Assert.Equal(5, Number(g[15]));
                Assert.Equal(5, Number(g[24]));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void UndoStepsBackThroughTheRingOfSavedTurns()
        {
            using (GameRun run = new GameRun())
            {
                GridPiece[] g = Endless(run, new[] { 1, 1, 1 });
                OnlyNumber(1);
                // Diagonal cells share no row or column, so no line reaches ten and every die
                // stays.
                int[] cells = { 0, 6, 12, 18, 24 };
                // Five turns: with numUndos 3 the slots run 1, 2, 3, 0, 1.
                for (int turn = 0; turn < 5; turn++) Drop(run, turn % 3, cells[turn]);
                DiceGroupTray tray = Object.FindObjectOfType<DiceGroupTray>();
                Assert.Single(tray.GetDiceGroups());

                // Each undo loads the turn before (slot 0, then the wrap to 3, then 2), tray included;
                // after numUndos steps there is nothing left to undo.
                int[] diceLeft = { 4, 3, 2, 2 }, groupsLeft = { 2, 3, 1, 1 };
                // The first undo leaves 4 dice and 2 groups. The second goes back before the
                // refill, leaving 3 dice and a full tray. The third goes to before slot 2 was
                // used, leaving 2 dice and 1 group. The fourth changes nothing.
                for (int undo = 0; undo < 4; undo++)
                {
                    // Only the first undo shows the confirm popup, and "wait 0" takes its place on
                    // later passes.
                    run.Run("tap GameplayScreen.OnUndoPressed", undo == 0 ? "tap GameplayScreen.OnUndoConfirm" : "wait 0", "wait 2");
                    Assert.Equal(diceLeft[undo], g.Count(p => p.GetDice() != null));
                    Assert.Equal(groupsLeft[undo], tray.GetDiceGroups().Length);
                }
                // The dice left are those from the first two turns, at cells 0 and 6.
                Assert.Equal(cells.Take(2), cells.Where(c => g[c].GetDice() != null));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void ALeftGameComesBackWithItsTrayAndBoard()
        {
            using (GameRun run = new GameRun())
            {
                // The 5 at cell 7 is on the board before the drop.
                Endless(run, new[] { 2, 3, 4 }, (7, 5));
                // Left for the collection screen (the game screen goes), then the app closes and starts again.
                Drop(run, 1, 0);
                run.Run("tap GameplayScreen.OnCollectionScreenPressed", "wait 1");
                // The game was left through the collection screen, so after the restart Play must
                // resume it.
                run.Restart();
                run.Run("wait 1", "tap StartScreen.OnPlayPressed", "wait 1");

                GridPiece[] g = Pieces();
                // Pieces are read in cell order, so the 3 at cell 0 comes before the 5 at cell 7.
                Assert.Equal(new[] { 3, 5 }, g.Where(p => p.GetDice() != null).Select(Number));
                Assert.Equal(3, Number(g[0]));
                // The placed group stays gone; the others come back in their own slots.
                DiceGroupTray tray = Object.FindObjectOfType<DiceGroupTray>();
                Assert.Equal(new[] { 2, 4 }, tray.GetDiceGroups().Select(d => d.GetComponentInChildren<Dice>().GetNumber()));
                // The Spawn parent names show each group back in its own slot, with slot 1 left
                // empty.
                Assert.Equal(new[] { "Spawn0", "Spawn2" }, tray.GetDiceGroups().Select(d => d.transform.parent.name));
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Drives a challenge's scoring through GameplayEvents without dropping dice: a restart,
        /// each score addition, then game over at GAME_OVER.
        /// </summary>
        static void EndChallenge(params int[] points)
        {
            // Restarting first means each call scores a fresh game.
            GameplayEvents.SendRestartEvent();
            foreach (int p in points) GameplayEvents.SendAddToScoreEvent(p);
            GameplayEvents.SendGameOverEvent(true, ScoreBar.GameoverLocation.GAME_OVER);
        }

        [Fact]
        public void ChallengesCompleteByStarsUnlockAndFailuresCostLives()
        {
            using (GameRun run = new GameRun())
            {
                // #0 taps the first tile by index.
                run.Run("wait 1", "tap StartScreen.OnAdventurePressed", "wait 1", "tap LevelTile.OnPressedCell #0", "wait 2");
                Assert.Equal(0, LevelManager.Instance.GetLevelNumber());
                LivesManager lives = LivesManager.Instance;
                Assert.Equal(5, lives.GetNumLives());

                // Level 0's thresholds are 25/45/70: 50 points are two stars and open level 1.
                EndChallenge(30, 20);
                Assert.Equal(2, SaveDataManager.GetInt("maxStars0"));
                Assert.Equal(1, LevelManager.Instance.GetCurrentUnlockedLevel());
                Assert.Equal(5, lives.GetNumLives());

                // Reaching the third star ends the game as it is scored; a worse replay keeps the best stars.
                GameplayEvents.SendRestartEvent();
                GameplayEvents.SendAddToScoreEvent(25);
                // 25 + 45 = 70 reaches the third threshold, and the best is saved before any
                // game-over event is sent.
                GameplayEvents.SendAddToScoreEvent(45);
                Assert.Equal(3, SaveDataManager.GetInt("maxStars0"));
                // 26 earns one star. The stored best stays 3 and no life is lost.
                EndChallenge(26);
                Assert.Equal(3, SaveDataManager.GetInt("maxStars0"));
                Assert.Equal(5, lives.GetNumLives());

                // Below the first star the level fails: a life each time and a harder level, up to the cap.
                for (int i = 0; i < 4; i++) EndChallenge(24);
                // 24 is under 25, so four failures take lives from 5 to 1 and the difficulty to 3.
                // Nothing new unlocks.
                Assert.Equal(1, lives.GetNumLives());
                Assert.Equal(3, lives.GetDifficulty());
                Assert.Equal(1, LevelManager.Instance.GetCurrentUnlockedLevel());

                // Lives come back one per replenishTime since the first loss, up to maxReplenishLives.
                long replenish = GameSettingsManager.Instance.GetGameSettings().livesSettings.replenishTime;
                // Moving the stored time back by two replenish periods plus 1000 ms returns two
                // lives (1 + 2 = 3) and brings the next life 1000 ms closer.
                SaveDataManager.SetLong("life_replenish_time", SaveDataManager.GetLong("life_replenish_time") - 2 * replenish - 1000);
                Assert.Equal(3, lives.GetNumLives());
                // The lower bound allows up to one more second of elapsed run time.
                Assert.InRange(lives.GetTimeMillUntilNextLife(), replenish - 2000, replenish - 1000);
                SaveDataManager.SetLong("life_replenish_time", SaveDataManager.GetLong("life_replenish_time") - 10 * replenish);
                // Ten more periods back, but lives stop at 5.
                Assert.Equal(5, lives.GetNumLives());
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void InterstitialAndTimedAdRules()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                // A reward ad seen 61 s ago no longer holds interstitials back (rewardAdInterstitialCooldown 60 s).
                typeof(GameSettingsUtils).GetField("m_timeSinceLastRewardAd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .SetValue(null, Date.GetEpochTimeMills() - 61000);
                // The reward-ad time is set through reflection to 61 s ago. Two games and two
                // challenges since the last interstitial meet the counts below, and level -1 makes
                // the endless counts apply.
                PlayerPrefs.SetInt(GameSettingsUtils.GAMES_SINCE_LAST_INTERSTITIAL, 2);
                PlayerPrefs.SetInt(GameSettingsUtils.CHALLENGES_SINCE_LAST_INTERSTITIAL, 2);
                LevelManager.Instance.SetCurrentLevel(-1);
                Assert.False(GameSettingsUtils.CanShowAnyInterstitial());   // within the 60 s start delay
                // After 60 s the start delay has passed.
                run.Run("wait 60");
                Assert.True(GameSettingsUtils.CanShowInterstitialAtLocation(GameSettingsUtils.GAME_OVER_RETRY));
                // An unknown location is refused even when the counts and times allow an
                // interstitial.
                Assert.False(GameSettingsUtils.CanShowInterstitialAtLocation("interstitial_elsewhere"));
                PlayerPrefs.SetInt(GameSettingsUtils.GAMES_SINCE_LAST_INTERSTITIAL, 1);
                // One game is below the required count, while two passed above.
                Assert.False(GameSettingsUtils.CanShowAnyInterstitial());

                // Challenges count their own games and keep 120 s between their interstitials.
                LevelManager.Instance.SetCurrentLevel(0);
                // 121 s since the last challenge interstitial is more than 120 s, and 100 s below
                // is not.
                GameSettingsUtils.SetInterstialTimeChallenges(Date.GetEpochTimeMills() - 121000);
                Assert.True(GameSettingsUtils.CanShowAnyInterstitial());
                GameSettingsUtils.SetInterstialTimeChallenges(Date.GetEpochTimeMills() - 100000);
                Assert.False(GameSettingsUtils.CanShowAnyInterstitial());
                // Time 0 passes the time check, so the challenge count of 1 is the only reason for
                // the refusal.
                GameSettingsUtils.SetInterstialTimeChallenges(0);
                PlayerPrefs.SetInt(GameSettingsUtils.CHALLENGES_SINCE_LAST_INTERSTITIAL, 1);
                Assert.False(GameSettingsUtils.CanShowAnyInterstitial());
                PlayerPrefs.SetInt(GameSettingsUtils.CHALLENGES_SINCE_LAST_INTERSTITIAL, 2);
                // A reward ad just now holds interstitials back again.
                GameSettingsUtils.UpdateLastRewardAdTime();
                Assert.False(GameSettingsUtils.CanShowAnyInterstitial());

                // The timed popup: not in the first 120 s of a game; then after more than 300 s of
                // play or at 40 turns.
                Assert.False(GameSettingsUtils.CanDisplayTimedAdPopup(400000, 119999, 50));
                Assert.True(GameSettingsUtils.CanDisplayTimedAdPopup(300001, 120000, 0));
                // 300000 ms is not more than 300 s, and 39 turns is under 40.
                Assert.False(GameSettingsUtils.CanDisplayTimedAdPopup(300000, 120000, 39));
                Assert.True(GameSettingsUtils.CanDisplayTimedAdPopup(0, 120000, 40));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void PaidNoAdsTurnsAdsOffAndProduct14OpensExpertMode()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                // In this test the run's store completes purchases.
                PurchasingHost.Store.PaysPurchases = true;
                Assert.True(AdsManager.Instance.GetAdsEnabled());
                run.Run("tap StartScreen.OnNoAdsPressed", "tap StartScreen.OnPurchaseNoAds", "wait 1");
                Assert.True(ProductManager.Instance.HasPurchasedNoAds());
                Assert.False(AdsManager.Instance.GetAdsEnabled());
                // No interstitial is shown even at a location the ad rules alone would allow.
                Assert.False(AdsManager.Instance.TryToShowInterstitial(GameSettingsUtils.GAME_OVER_RETRY));
                // 400 s of play and 50 turns would pass the timed rules, but no-ads refuses the
                // popup.
                Assert.False(GameSettingsUtils.CanDisplayTimedAdPopup(400000, 400000, 50));
                // The settings give the bomb and undo for free to players without ads.
                Assert.True(GameSettingsManager.Instance.ShouldBlockUndoAds());
                Assert.True(GameSettingsManager.Instance.ShouldBlockBombAds());

                run.Run("tap StartScreen.OnExpertModePressed", "tap StartScreen.OnPurchaseExpertMode", "wait 1");
                // The same tap sequence buys product 14, which unlocks expert mode.
                Assert.True(ProductManager.Instance.HasPurchasedProduct(14));
                run.Run("tap StartScreen.OnExpertModePressed", "wait 1", "tap StartScreen.OnPlayPressed", "wait 1");
                Assert.Equal(LevelManager.EXPERT_LEVEL, LevelManager.Instance.GetLevelNumber());
                // Assert.Same: the current level is the expert settings object itself.
                Assert.Same(GameSettingsManager.Instance.GetGameSettings().expertSettings, LevelManager.Instance.GetCurrentLevel());
                Assert.Equal(1, SaveDataManager.GetInt(TensSaveManager.SELECTED_THEME_KEY));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void LongsSplitIntoTwoIntsAndTheServerSaveMergesKeepingHigherScores()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                long[] longs = { 5000000000L, -1L, -5000000000L, long.MaxValue };
                for (int i = 0; i < longs.Length; i++) SaveDataManager.SetLong("long" + i, longs[i]);
                // 5000000000 = 1 × 2^32 + 705032704, so the low 32 bits go to _A_Part and the high
                // 32 bits to _B_Part.
                Assert.Equal(705032704, SaveDataManager.GetInt("long0_A_Part"));
                Assert.Equal(1, SaveDataManager.GetInt("long0_B_Part"));

                // Local values, some higher and some lower than the server's below, plus a key the
                // server lacks.
                foreach ((string key, int value) in new[] { ("highscore-1", 100), ("highscore-2", 50), ("games_played", 4), ("level_unlocked", 2), ("maxStars1", 1), ("highscore1", 40), ("local_only", 1) })
                    SaveDataManager.SetInt(key, value);
                // Save is called only once the player exists.
                run.WaitFor(() => PlayerHandler.Instance.GetPlayer() != null);
                SaveDataManager.Instance.Save();
                string player = PlayerHandler.Instance.GetPlayerID();
                JsonObject other = new JsonObject
                {
                    ["highscore-1"] = 500, ["highscore-2"] = 10, ["games_played"] = 3, ["level_unlocked"] = 3,
                    ["maxStars1"] = 3, ["highscore1"] = 30, ["maxStars2"] = 2, ["server_only"] = 7,
                };
                int announced = 0;
                // HighScoreUpdated is static, so the handler is removed in the finally block and
                // does not outlive the test.
                TensSaveManager.HighScoreUpdateDelegate onHigh = score => announced = score;
                TensSaveManager.HighScoreUpdated += onHigh;
                try
                {
                    // The callback puts the server save in place before the new start fetches it.
                    run.Restart(() => run.Server.SetSave(player, other));
                    // server_only appears only once the server save has been merged. -9 marks it
                    // as absent.
                    run.WaitFor(() => SaveDataManager.GetInt("server_only", -9) == 7);
                }
                finally { TensSaveManager.HighScoreUpdated -= onHigh; }

                for (int i = 0; i < longs.Length; i++) Assert.Equal(longs[i], SaveDataManager.GetLong("long" + i));
                int[] merged = new[] { "highscore-1", "highscore-2", "games_played", "level_unlocked", "maxStars1", "highscore1", "maxStars2", "server_only", "local_only" }
                    .Select(k => SaveDataManager.GetInt(k, -9)).ToArray();
                // Where both sides have a key, the higher value wins (500 over 100, 50 over 10, 3
                // over 2, 40 over 30). Keys from one side only are kept.
                Assert.Equal(new[] { 500, 50, 4, 3, 3, 40, 2, 7, 1 }, merged);
                // The handler received the merged endless best.
                Assert.Equal(500, announced);
                // The merged save goes back to the server.
                run.WaitFor(() => (int)run.Server.Saves[player]["highscore-2"] == 50);
                Assert.Equal(50, (int)run.Server.Saves[player]["highscore-2"]);
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void ServerDocumentsMapTheirFieldsAndJsonRoundTrips()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
                // Values parsed from the server settings documents: top-level fields, lives, the
                // interstitial and notification lists, expert settings and challenge grids.
                Assert.Equal(3, settings.numUndos);
                Assert.Equal(8f, settings.shifterCellPushSpeed);
                Assert.Equal(new[] { 150, 300 }, settings.pointRequirements);
                Assert.Equal(1200000L, settings.livesSettings.replenishTime);
                Assert.Equal(5, settings.livesSettings.lifePack2.lives);
                Assert.Equal(-0.2f, settings.livesSettings.difficultyMultiplierZero);
                Assert.Equal("interstitial_next_level", settings.interstitialLocations[5].location);
                Assert.Equal(14400000L, settings.inProgressPushNotificationInfos[0].timeInMilliSeconds);
                Assert.Equal(-2, settings.expertSettings.levelNumber);
                Assert.Equal(0.18f, settings.expertSettings.numberProbabilities[6]);
                LevelSettings level4 = LevelManager.Instance.GetChallenges()[4];
                Assert.Equal(new[] { 65, 105, 150 }, level4.starThresholds);
                Assert.Equal(18, level4.gridData[1].index);
                Assert.Equal("blocker", level4.gridData[1].type);
                // Block templates are looked up by type name: shifter_left maps to LEFT and
                // blocker_4 carries the value 4.
                Assert.Equal(GridPiece.Direction.LEFT, LevelManager.Instance.GetBlockTemplateInfo("shifter_left").GetDirection());
                Assert.Equal(4, LevelManager.Instance.GetBlockTemplateInfo("blocker_4").value);

                // A table with escaped characters, numbers of several sizes, booleans, a null and
                // nested containers.
                Hashtable table = new Hashtable
                {
                    ["text"] = "a \"quoted\"\n\\ line \u00e9\u4e2d\t/",
                    ["int"] = -42, ["long"] = 5000000000L, ["double"] = 0.125, ["yes"] = true, ["no"] = false, ["none"] = null,
                    ["list"] = new ArrayList { 1, "two", new Hashtable { ["three"] = 3.5 }, new ArrayList() },
                };
                // Encoded and then decoded again.
                Hashtable back = (Hashtable)JSON.JsonDecode(JSON.JsonEncode(table));
                Assert.Equal(table["text"], back["text"]);
                // Small integers come back as int, 5000000000 as long and 0.125 as float.
                Assert.Equal(-42, (int)back["int"]);
                Assert.Equal(5000000000L, (long)back["long"]);
                Assert.Equal(0.125f, (float)back["double"]);
                Assert.Equal(true, back["yes"]);
                Assert.Equal(false, back["no"]);
                // A null value keeps its key.
                Assert.True(back.ContainsKey("none") && back["none"] == null);
                ArrayList list = (ArrayList)back["list"];
                Assert.Equal(1, (int)list[0]);
                Assert.Equal("two", list[1]);
                Assert.Equal(3.5f, (float)((Hashtable)list[2])["three"]);
                Assert.Empty((ArrayList)list[3]);
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// Records every payload it is notified with, in order.
        /// </summary>
        class Heard : MenuObserver.IDelegate
        {
            public readonly System.Collections.Generic.List<object> Data = new System.Collections.Generic.List<object>();
            public void Notify(object data) => Data.Add(data);
        }

        /// <summary>
        /// Builds an observer, and RegisterInterests identifies observers by this name.
        /// </summary>
        static MenuObserver.Observer Observer(string name, Heard heard, params MenuObserver.Interest[] interests) =>
            new MenuObserver.Observer { name = name, interests = interests, observerInterface = heard };

        [Fact]
        public void MenuObserverNotifiesInterestsThatFiredValuesMeet()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                MenuObserver menu = MenuObserver.Instance;
                Heard heard = new Heard();
                // The start counted the first session since this build: an interest registered later still hears it.
                menu.RegisterInterests(Observer("a", heard,
                    MenuObserver.GenerateInterest(default(ScreenID), MenuObserver.Triggers.SESSIONS_SINCE_UPDATE, Operator.EQUAL, 1, "session1"),
                    MenuObserver.GenerateInterest(default(ScreenID), MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, Operator.GREATER, 2, "beaten>2"),
                    MenuObserver.GenerateInterest(default(ScreenID), MenuObserver.Triggers.COMPLETED_CHALLENGE, Operator.GREATER, -2, "challenge")));
                // The session count was fired at start, and an observer registered later still
                // receives it once.
                Assert.Equal(new object[] { "session1" }, heard.Data);
                menu.FireTrigger(MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, 2);
                // 2 is not greater than 2, but 3 is.
                menu.FireTrigger(MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, 3);
                // A trigger fired without a value still meets GREATER -2.
                menu.FireTrigger(MenuObserver.Triggers.COMPLETED_CHALLENGE);
                Assert.Equal(new object[] { "session1", "beaten>2", "challenge" }, heard.Data);

                // An observer of the same name replaces the old one.
                Heard second = new Heard();
                // The same name "a" with no interests replaces the first observer, so heard gets
                // nothing more.
                menu.RegisterInterests(Observer("a", second));
                menu.FireTrigger(MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, 4);
                Assert.Equal(3, heard.Data.Count);

                // The next start of the same build is the second session.
                run.Restart();
                run.Run("wait 1");
                Heard later = new Heard();
                MenuObserver.Instance.RegisterInterests(Observer("b", later,
                    MenuObserver.GenerateInterest(default(ScreenID), MenuObserver.Triggers.SESSIONS_SINCE_UPDATE, Operator.EQUAL, 2, "session2")));
                // After a restart on the same build, the session count is 2.
                Assert.Equal(new object[] { "session2" }, later.Data);
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void SkinsUnlockAtTheSettingsRequirements()
        {
            using (GameRun run = new GameRun())
            {
                run.Run("wait 1");
                ThemeManager themes = ThemeManager.Instance;
                ShopDiceSkin[] skins = themes.GetShopDiceSkins();
                // Single requires exactly one challenge skin and one points skin, while there may
                // be several star skins.
                ShopDiceSkin challenge = skins.Single(s => s.challengeCount > 0), points = skins.Single(s => s.pointCount > 0);
                ShopDiceSkin[] stars = skins.Where(s => s.starCount > 0).ToArray();
                // The settings' lists replace the skins' own counts in skin order.
                Assert.Equal(5, challenge.challengeCount);
                Assert.Equal(150, points.pointCount);
                Assert.Equal(new[] { 15, 30 }, stars.Select(s => s.starCount));

                // Challenge numbers count from 0: completing the fifth (number 4) unlocks.
                themes.CheckChallengeReward(3);
                // 3 and 149 fall just short of their thresholds, but 29 passes 15 and unlocks the
                // first star skin.
                themes.CheckPointsReward(149);
                themes.CheckStarReward(29);
                Assert.Equal(new[] { stars[0] }, themes.GetRecentlyUnlocked());
                // Reading the recent list clears it.
                Assert.Null(themes.GetRecentlyUnlocked());
                Assert.False(themes.HasUnlockedDiceSkin(challenge) || themes.HasUnlockedDiceSkin(points) || themes.HasUnlockedDiceSkin(stars[1]));
                themes.CheckChallengeReward(4);
                themes.CheckPointsReward(150);
                themes.CheckStarReward(30);
                // 4, 150 and 30 reach the remaining thresholds, and the skins are listed in the
                // order of the calls.
                Assert.Equal(new[] { challenge, points, stars[1] }, themes.GetRecentlyUnlocked());
                // An unlock is stored as 1 under the key plus the skin's defaultTitle.
                Assert.Equal(1, SaveDataManager.GetInt(TensSaveManager.UNLOCKED_SKIN_KEY + challenge.defaultTitle));
                Assert.Equal("", run.Errors);
            }
        }

        [Fact]
        public void ConversionDataReachesThePlayersAcquisitionOncePerCampaign()
        {
            using (GameRun run = new GameRun())
            {
                // The install is organic (AppsFlyer's answer at start): recorded with no campaign.
                run.WaitFor(() => run.Server.Players.Count > 0 && run.Server.Players[0]["acquisition"] != null);
                string id = PlayerHandler.Instance.GetPlayerID();
                // Local function that reads the player's acquisition list from the server.
                JsonArray Acquisition() => (JsonArray)run.Server.GetPlayer(id)["acquisition"];
                // Counts requests whose args carry acquisition, so the test can check later that
                // none are sent.
                int Updates() => run.Server.Requests.Count(r => r["args"] is JsonObject a && a.ContainsKey("acquisition"));
                Assert.Equal("Organic", (string)Assert.Single(Acquisition())["status"]);
                Assert.Null(Acquisition()[0]["campaign_hash"]);

                // A native conversion callback carrying a paid campaign.
                string spring = "native AppsFlyerTrackerCallbacks didReceiveConversionData {\"af_status\":\"Non-organic\",\"media_source\":\"facebook\",\"campaign\":\"spring\"}";
                run.Run(spring);
                run.WaitFor(() => Acquisition().Count == 2);
                JsonNode paid = Acquisition()[1];
                Assert.Equal("Non-organic", (string)paid["status"]);
                // Campaign and source are stored as lowercase MD5 hex, as Md5 below computes them.
                Assert.Equal(Md5("spring"), (string)paid["campaign_hash"]);
                Assert.Equal(Md5("facebook"), (string)paid["source_hash"]);

                // Next start, with the player fetched again: the same campaign, or organic data for a
                // player who has a record, changes nothing.
                run.Restart();
                run.WaitFor(() => PlayerHandler.Instance.GetPlayer() != null);
                // Baseline count taken before the repeated callbacks.
                int updates = Updates();
                run.Run(spring, "wait 1", "native AppsFlyerTrackerCallbacks didReceiveConversionData {\"af_status\":\"Organic\"}", "wait 1");
                // Neither callback sent an update.
                Assert.Equal(updates, Updates());
                Assert.Equal(2, Acquisition().Count);
                Assert.Equal("", run.Errors);
            }
        }

        /// <summary>
        /// "x2" gives two lowercase hex digits per byte of the UTF-8 MD5 hash.
        /// </summary>
        static string Md5(string text) => string.Concat(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
