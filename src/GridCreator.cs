/*
 * Builds and runs the puzzle board. It sizes a jagged array of grid pieces from the current
 * level's settings, links each piece to its four neighbours, and adds column and row counters
 * along the top row and the right column. Gameplay events drive each turn: a turn start runs a
 * coroutine that waits for effects, counters, dice, score bar and FTUE to settle. It then checks
 * whether any tray dice group still fits, and either ends the game or completes the turn. Each
 * completed turn saves the dice layout as JSON into a rotating set of numbered slots per level,
 * and m_currentUndo and m_canUndo track which slot is current and how many steps back can be
 * loaded.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Core.Utils;
using TensServerObjects;
using Core.Ads;
using Core.Debugging;

public class GridCreator : BaseBehaviour
{
    /// <summary>
    /// Wrapper object for the per-cell dice states, because JsonUtility serializes objects, not
    /// bare arrays. Each cell is stored at index y * width + x.
    /// </summary>
    private class SaveState
    {
        public Dice.State[] state;
    }

    [SerializeField] private Counter m_colCounterPrefab;
    [SerializeField] private Counter m_rowCounterPrefab;

    [SerializeField] private GridLayoutGroup m_gridContainer;
    [SerializeField] private DiceGroupTray m_tray;
    [SerializeField] private Button m_undoButton;
    [SerializeField] private Button m_pauseButton;
    [SerializeField] private Button m_helpButton;
    [SerializeField] private Button m_collectionButton;
    [SerializeField] private GameObject m_bombTip;
    [SerializeField] private FTUE m_ftue;
    /// <summary>
    /// Holds the effects that ApplySpecialGridPieces found active. The turn waits until every entry
    /// is null or inactive. Configure replaces this list with an empty one.
    /// </summary>
    [SerializeField] private List<Effect> m_animatingEffects;

    private GridPiece m_gridPiecePrefab;
    /// <summary>
    /// Indexed [y][x], rows first and then columns, as AllocGrid builds it.
    /// </summary>
    private GridPiece[][] m_grid;
    private int m_gridWidth = 5;
    private int m_gridHeight = 5;
    private bool m_gameOver = false;
    /// <summary>
    /// Slot index of the most recent save. It runs from 0 to numUndos and wraps at both ends in
    /// TurnComplete and Undo, so numUndos + 1 slots are in use. Game over sets it to -1.
    /// </summary>
    private int m_currentUndo = 0;
    /// <summary>
    /// Number of undo steps available. TurnComplete caps it at numUndos, Restart sets it to -1, and
    /// LoadGrid lifts a negative value to 0 when it finds a save.
    /// </summary>
    private int m_canUndo = 0;
    /// <summary>
    /// DoTurn sets this to false before effects begin. CheckFinishedEffects or HandleGridHasChanged
    /// sets it back to true once no listed effect is active.
    /// </summary>
    private bool m_isFinishedEffects = false;

    /// <summary>
    /// With undo ads blocked, only the step count matters. Otherwise a user-requested ad must also
    /// be showable, because OnUndoPressed will play one.
    /// </summary>
    public bool CanUndo()
    {
        if(MonoSingleton<GameSettingsManager>.Instance.ShouldBlockUndoAds())
        {
            return m_canUndo > 0;
        }

        return m_canUndo > 0
            && MonoSingleton<AdsManager>.Instance.CanShowUserRequestedAd();
    }

    protected override void Awake()
    {
        base.Awake();
        GameplayEvents.TurnStarted += HandleTurnStart;
        GameplayEvents.Restart += Restart;
        GameplayEvents.Save += SaveGrid;
        GameplayEvents.ActivateBomb += HandleActiveBomb;
        GameplayEvents.GameOver += HandleGameOver;
        GameplayEvents.TurnComplete += HandleTurnComplete;
        GameplayEvents.GridHasChanged += HandleGridHasChanged;
        AdEvents.RewardAdAvailability += HandleRewardAdAvailability;

        m_currentUndo = SaveDataManager.GetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), 0);
        m_undoButton.interactable = false;

        if(MonoSingleton<GameSettingsManager>.Instance.ShouldBlockUndoAds())
        {
            m_undoButton.interactable = CanUndo();
        }

        GridPiece.ResetDiceOnGrid();
        // The board is built after m_currentUndo is restored, because Configure may call LoadGrid,
        // which reads that slot index.
        GenerateGrid();
    }

    private void HandleRewardAdAvailability(bool available)
    {
        // With undo ads blocked an undo needs no ad, so ad readiness leaves the button alone.
        if (!MonoSingleton<GameSettingsManager>.Instance.ShouldBlockUndoAds())
        {
            m_undoButton.interactable = m_canUndo > 0 && available;
        }
    }

    /// <summary>
    /// Rebuilds the board for the current level, then broadcasts Restart, whose handler here clears
    /// dice and save slots on the new pieces.
    /// </summary>
    public void ReloadGrid()
    {
        GenerateGrid();
        GameplayEvents.SendRestartEvent();
    }

    /// <summary>
    /// Old piece objects are destroyed using the old dimensions before those fields are overwritten
    /// with the new level's width and height. Reading the new size first would index the old arrays
    /// with the wrong bounds.
    /// </summary>
    private void GenerateGrid()
    {
        LevelSettings level = MonoSingleton<LevelManager>.Instance.GetCurrentLevel();
        if (m_grid != null)
        {
            for (int y = 0; y < m_gridHeight; ++y)
            {
                for (int x = 0; x < m_gridWidth; ++x)
                {
                    GridPiece gridPiece = m_grid[y][x];
                    Destroy(gridPiece.gameObject);
                }
            }

            m_grid = null;
        }

        m_gridWidth = level.gridWidth;
        m_gridHeight = level.gridHeight;
        Configure(m_gridWidth, m_gridHeight);
    }

    /// <summary>
    /// Removes dice but keeps the pieces, their templates and their neighbour links, so a saved
    /// layout can be loaded back onto the same board.
    /// </summary>
    private void ClearGrid()
    {
        if (m_grid != null)
        {
            for (int y = 0; y < m_gridHeight; ++y)
            {
                for (int x = 0; x < m_gridWidth; ++x)
                {
                    GridPiece gridPiece = m_grid[y][x];
                    gridPiece.DestroyDice();
                }
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        GameplayEvents.TurnStarted -= HandleTurnStart;
        GameplayEvents.Restart -= Restart;
        GameplayEvents.Save -= SaveGrid;
        GameplayEvents.ActivateBomb -= HandleActiveBomb;
        GameplayEvents.GameOver -= HandleGameOver;
        GameplayEvents.TurnComplete -= HandleTurnComplete;
        GameplayEvents.GridHasChanged -= HandleGridHasChanged;
        AdEvents.RewardAdAvailability -= HandleRewardAdAvailability;

        // The slot position is stored only once the FTUE is completed, which is also the only case
        // in which Configure loads saves.
        if (MonoSingleton<LevelManager>.Instance.GetFTUECompeleted())
        {
            SaveDataManager.SetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), m_currentUndo);
        }
    }

    /// <summary>
    /// The turn counts as finished only if no effect is listed. A listed effect keeps DoTurn
    /// waiting until CheckFinishedEffects clears the list.
    /// </summary>
    private void HandleGridHasChanged()
    {
        m_isFinishedEffects = m_animatingEffects.Count == 0;
    }

    /// <summary>
    /// Asks every piece to start its effect, then records any effect that became active so the turn
    /// waits for it. The Contains check stops the same effect being added twice when this runs
    /// repeatedly within one turn.
    /// </summary>
    private void ApplySpecialGridPieces()
    {
        if (m_grid != null)
        {
            for (int y = 0; y < m_gridHeight; ++y)
            {
                for (int x = 0; x < m_gridWidth; ++x)
                {
                    GridPiece gridPiece = m_grid[y][x];
                    gridPiece.TryBeginEffect();
                    Effect effect = m_grid[y][x].GetEffect();
                    if (effect != null && effect.IsActive() && !m_animatingEffects.Contains(effect))
                    {
                        m_isFinishedEffects = false;
                        m_animatingEffects.Add(effect);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The turn is finished when every listed effect is null or inactive. Only then is the list
    /// emptied, so one still-active effect keeps all entries.
    /// </summary>
    private void CheckFinishedEffects()
    {
        m_isFinishedEffects = true;
        for (int i = 0; i < m_animatingEffects.Count; ++i)
        {
            Effect effect = m_animatingEffects[i];
            if (effect != null && effect.IsActive())
            {
                m_isFinishedEffects = false;
            }
        }

        if (m_isFinishedEffects)
        {
            m_animatingEffects.Clear();
        }
    }

    private void Restart()
    {
        m_bombTip.SetActive(false);
        m_helpButton.interactable = true;
        m_pauseButton.interactable = true;
        m_collectionButton.interactable = true;
        m_gameOver = false;
        m_currentUndo = 0;
        // Set to -1 rather than 0 because the next TurnComplete adds one. After a restart, the
        // first completed turn therefore leaves no undo available, since slot 0 has just been
        // blanked.
        m_canUndo = -1;
        m_undoButton.interactable = false;
        ClearSave();

        // Here x counts rows and y counts pieces within a row, the reverse of how these names are
        // used elsewhere in the class.
        int x = m_grid.Length;
        for (int i = 0; i < x; ++i)
        {
            int y = m_grid[i].Length;
            for (int j = 0; j < y; ++j)
            {
                m_grid[i][j].DestroyDice();
            }
        }
        GameplayEvents.SendGridHasChangedEvent();
    }

    /// <summary>
    /// Blanks save slots 0 to numUndos - 1 for this level, resets the stored slot position to 0 and
    /// clears the game-in-progress flag.
    /// </summary>
    private void ClearSave()
    {
        GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        for (int i = 0; i < gameSettings.numUndos; ++i)
        {
            SaveDataManager.SetString("grid_state" + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + i, string.Empty);
        }
        SaveDataManager.SetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), 0);
        SaveDataManager.SetInt("game_in_progress_key", 0);
    }

    public GridLayoutGroup GetLayoutGroup()
    {
        return m_gridContainer;
    }

    /// <summary>
    /// Order matters here. The prefab must be fetched before AllocGrid sizes cells from it, pieces
    /// must be initialized before a save is loaded onto them, and the effects list must be emptied
    /// before the change event so the finished flag becomes true.
    /// </summary>
    public void Configure(int width, int height)
    {
        m_gridPiecePrefab = MonoSingleton<ThemeManager>.Instance.GetGridPiecePrefab();
        AllocGrid(width, height);
        InitGrid();
        // A saved layout is restored only when the FTUE is completed and the level number is
        // negative.
        if (MonoSingleton<LevelManager>.Instance.GetFTUECompeleted() &&
            MonoSingleton<LevelManager>.Instance.GetLevelNumber() < 0)
        {
            LoadGrid();
        }

        m_animatingEffects = new List<Effect>();
        GameplayEvents.SendGridHasChangedEvent();

    }

    private void AllocGrid(int width, int height)
    {
        RectTransform rectTransform = (RectTransform)transform;
        RectTransform gridPieceTransform = (RectTransform)m_gridPiecePrefab.transform;

        Vector2 size;
        // Total size is the cells plus the gaps between them. With 100-unit cells, 10-unit spacing
        // and 5 columns, the width is 5 * 100 + 10 * 4 = 540.
        size.x = gridPieceTransform.sizeDelta.x * width + m_gridContainer.spacing.x * (width - 1);
        size.y = gridPieceTransform.sizeDelta.y * height + m_gridContainer.spacing.y * (height - 1);

        m_gridContainer.cellSize = gridPieceTransform.sizeDelta;
        rectTransform.sizeDelta = size;

        m_grid = new GridPiece[height][];
        for (int y = 0; y < height; ++y)
        {
            m_grid[y] = new GridPiece[width];
            for (int x = 0; x < width; ++x)
            {
                // Pieces are parented directly to this transform. IsPointOverGridPiece relies on
                // this when it shifts each piece's rect by its localPosition.
                m_grid[y][x] = Instantiate(m_gridPiecePrefab, rectTransform, false);

                // Gives one column counter per column, placed on the top row, and one row counter
                // per row, placed on the rightmost column.
                if (y == 0)
                {
                    Counter counter = Instantiate(m_colCounterPrefab, m_grid[y][x].transform, false);
                    counter.Configure(Counter.Axis.COLUMN, m_grid[y][x]);
                }

                if (x == width - 1)
                {
                    Counter counter = Instantiate(m_rowCounterPrefab, m_grid[y][x].transform, false);
                    counter.Configure(Counter.Axis.ROW, m_grid[y][x]);
                }
            }
        }
    }

    private void InitGrid()
    {
        LevelSettings level = MonoSingleton<LevelManager>.Instance.GetCurrentLevel();

        int gridYLimit = m_grid.Length;
        for (int y = 0; y < gridYLimit; ++y)
        {
            int gridXLimit = m_grid[y].Length;
            for (int x = 0; x < gridXLimit; ++x)
            {
                // Flat index matching the level data. With width 5, the piece at x = 3, y = 2 gets
                // 2 * 5 + 3 = 13.
                int gridIndex = y * m_gridWidth + x;

                if (level.gridData != null)
                {
                    // Every gridData entry whose index equals this piece's index is applied.
                    // Pieces with no matching entry get no template or grid index here.
                    for (int i = 0; i < level.gridData.Length; i++)
                    {
                        LevelSettings.GridData data = level.gridData[i];
                        if (gridIndex == data.index)
                        {
                            LevelBlockTemplate template = MonoSingleton<LevelManager>.Instance.GetBlockTemplateInfo(data.type);
                            m_grid[y][x].Initialize(template);
                            m_grid[y][x].SetGridIndex(gridIndex);

                            //if it's a dice or a bomb check if we have to push an FTUE
                            m_ftue.CheckSeenBlockType(m_grid[y][x]);
                        }
                    }
                }

                // Edge pieces get no link on their outer sides; the grid does not wrap around.
                if (y != 0)
                {
                    m_grid[y][x].SetNeighbour(GridPiece.Direction.UP, m_grid[y - 1][x]);
                }

                if (y != gridYLimit - 1)
                {
                    m_grid[y][x].SetNeighbour(GridPiece.Direction.DOWN, m_grid[y + 1][x]);
                }

                if (x != 0)
                {
                    m_grid[y][x].SetNeighbour(GridPiece.Direction.LEFT, m_grid[y][x - 1]);
                }

                if (x != gridXLimit - 1)
                {
                    m_grid[y][x].SetNeighbour(GridPiece.Direction.RIGHT, m_grid[y][x + 1]);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when no steps are available. During the FTUE on a negative level, or when undo
    /// ads are blocked, the undo is immediate. Otherwise it happens only if the rewarded ad
    /// finishes; any other result just logs and leaves the step count unchanged.
    /// </summary>
    public void OnUndoPressed()
    {
        if (m_canUndo <= 0)
        {
            return;
        }

        if(MonoSingleton<LevelManager>.Instance.GetLevelNumber() < 0
            && !MonoSingleton<LevelManager>.Instance.GetFTUECompeleted())
        {
            Undo();
        }
        else if(MonoSingleton<GameSettingsManager>.Instance.ShouldBlockUndoAds())
        {
            Undo();
        }
        else
        {
            MonoSingleton<AdsManager>.Instance.ShowUserRequestedAd(
                (AdsManager.VideoResult result) =>
                {
                    if (result == AdsManager.VideoResult.Finished)
                    {
                        //Reward the player
                        Undo();
                    }
                    else
                    {
                        Debugger.Log("ShowUserRequestedAd " + result.ToString(), DebugFilter.ADS);
                    }
                });
        }
    }

    /// <summary>
    /// Steps back one slot and reloads it. With numUndos 3 the slots are 0 to 3, so slot 0 wraps to
    /// 3. Dice are cleared before loading so that cells empty in the saved state end up empty.
    /// </summary>
    private void Undo()
    {
        m_canUndo--;
        m_currentUndo--;

        GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        if (m_currentUndo < 0)
        {
            m_currentUndo = gameSettings.numUndos;
        }

        ClearGrid();

        LoadGrid();
        MonoSingleton<AudioManager>.Instance.PlayAudioClip("UndoMove");
        GameplayEvents.SendUndoEvent(m_currentUndo);
        GameplayEvents.SendGridHasChangedEvent();

        m_undoButton.interactable = CanUndo();
    }

    /// <summary>
    /// Handles the Save event, which TurnComplete sends with the new slot index. Empty cells and
    /// blockers are not written, and LoadGrid restores only cells whose state number is not -1.
    /// </summary>
    private void SaveGrid(int undoLevel)
    {
        SaveState saveState = new SaveState();
        saveState.state = new Dice.State[m_gridWidth * m_gridHeight];

        for (int y = 0; y < m_gridHeight; ++y)
        {
            for (int x = 0; x < m_gridWidth; ++x)
            {
                GridPiece gridPiece = m_grid[y][x];
                //do not save blockers
                if (!gridPiece.IsEmpty() && !gridPiece.IsBlocker())
                {
                    saveState.state[y * m_gridWidth + x] = gridPiece.GetDiceState();
                }
            }
        }

        string saveStateJson = JsonUtility.ToJson(saveState);

        //set the progress key flag so that we know next time we get here that the game is still in progress
        SaveDataManager.SetInt("game_in_progress_key", 1);
        SaveDataManager.SetString("grid_state" + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + undoLevel, saveStateJson);
    }

    /// <summary>
    /// Reads the slot at m_currentUndo. If the saved array is shorter than the current grid, the
    /// bounds check skips the cells beyond its length.
    /// </summary>
    private void LoadGrid()
    {
        string saveStateJson = SaveDataManager.GetString("grid_state" + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + m_currentUndo, string.Empty);
        if (!string.IsNullOrEmpty(saveStateJson))
        {
            SaveState saveState = JsonUtility.FromJson<SaveState>(saveStateJson);
            m_canUndo = Math.Max(m_canUndo, 0);

            for (int y = 0; y < m_gridHeight; ++y)
            {
                for (int x = 0; x < m_gridWidth; ++x)
                {
                    if (saveState.state.Length > (y * m_gridWidth + x))
                    {
                        Dice.State state = saveState.state[y * m_gridWidth + x];
                        if (state.number != -1)
                        {
                            m_grid[y][x].LoadDice(state);
                        }
                    }
                }
            }
        }
        else
        {
            //Player has started a new game. We shouldn't be able to advertise undo for winning the game
            //if they have quit out, so set the video_offered player pref
            m_currentUndo = 0;
            SaveDataManager.SetInt("video_offered", 0);
        }
    }

    /// <summary>
    /// Converts the world point into this transform's local space and tests it against each piece's
    /// rect shifted by that piece's localPosition. Only an empty, non-busy piece is returned; an
    /// occupied or busy piece under the point is passed over, and null means no such piece contains
    /// the point.
    /// </summary>
    public GridPiece IsPointOverGridPiece(Vector3 position)
    {
        int gridYLimit = m_grid.Length;
        int gridXLimit = 0;

        position = transform.worldToLocalMatrix.MultiplyPoint(position);
        for (int y = 0; y < gridYLimit; ++y)
        {
            gridXLimit = m_grid[y].Length;
            for (int x = 0; x < gridXLimit; ++x)
            {
                GridPiece gridPiece = m_grid[y][x];
                RectTransform rTransform = (RectTransform)gridPiece.transform;
                Rect rect = rTransform.rect;
                rect.position += new Vector2(rTransform.localPosition.x, rTransform.localPosition.y);

                if (rect.Contains(position))
                {
                    if (gridPiece.IsEmpty()
                        && !gridPiece.IsBusy())
                    {
                        return m_grid[y][x];
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Marks every piece busy or free. While all pieces are busy, IsPointOverGridPiece returns null
    /// for any point.
    /// </summary>
    public void DisableGrid(bool disabled)
    {
        int gridYLimit = m_grid.Length;
        int gridXLimit = 0;

        for (int y = 0; y < gridYLimit; ++y)
        {
            gridXLimit = m_grid[y].Length;
            for (int x = 0; x < gridXLimit; ++x)
            {
                m_grid[y][x].SetBusy(disabled);
            }
        }
    }

    /// <summary>
    /// Takes x before y, but the array is indexed [y][x].
    /// </summary>
    public void SetGridPieceBusy(bool busy, int x, int y)
    {
        m_grid[y][x].SetBusy(busy);
    }

    #region EventHandles

    /// <summary>
    /// Clearing m_gameOver lets CheckForGameOver run again at the end of the next turn; while the
    /// flag is set, it returns at once.
    /// </summary>
    private void HandleActiveBomb()
    {
        m_gameOver = false;
        m_bombTip.SetActive(true);
    }

    /// <summary>
    /// The buttons stay locked until HandleTurnComplete or Restart enables them again.
    /// </summary>
    private void HandleTurnStart()
    {
        m_pauseButton.interactable = false;
        m_helpButton.interactable = false;
        m_undoButton.interactable = false;
        m_collectionButton.interactable = false;
        m_bombTip.SetActive(false);

        StartCoroutine(DoTurn());
    }

    /// <summary>
    /// Wipes the save slots and marks the slot position as -1, both in memory and in storage.
    /// </summary>
    private void HandleGameOver(bool triggerUI, ScoreBar.GameoverLocation location)
    {
        ClearSave();

        m_gameOver = true;
        m_currentUndo = -1;
        SaveDataManager.SetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), -1);
    }

    /// <summary>
    /// Re-enables the buttons that HandleTurnStart locked. The undo button follows CanUndo, using
    /// the count TurnComplete has just raised.
    /// </summary>
    private void HandleTurnComplete()
    {
        m_pauseButton.interactable = true;
        m_helpButton.interactable = true;
        m_collectionButton.interactable = true;
        m_undoButton.interactable = CanUndo();
    }

    #endregion EventHandles

    #region Incrementors
    /// <summary>
    /// Checks once per frame, at end of frame, until CheckFinishedEffects finds no active effect.
    /// </summary>
    private IEnumerator WaitForEffects()
    {
        while (!m_isFinishedEffects)
        {
            yield return new WaitForEndOfFrame();
            CheckFinishedEffects();
        }
    }

    /// <summary>
    /// Yields each frame while counters, dice or the score bar are animating, or while the FTUE
    /// freezes gameplay.
    /// </summary>
    private IEnumerator WaitForScore()
    {
        while (Counter.IsAnimating()
            || Dice.IsAnimating()
            || FTUE.FreezeGameplay()
            || ScoreBar.IsAnimating())
        {
            yield return null;
        }
    }
    #endregion Incrementors

    /// <summary>
    /// The first yield delays the work one frame after the TurnStarted event. The tray stays
    /// disabled throughout, so no group can be placed while the turn resolves.
    /// </summary>
    private IEnumerator DoTurn()
    {
        yield return null;
        m_isFinishedEffects = false;
        ApplySpecialGridPieces();
        m_tray.DisableAllGroups(true);

        // ApplySpecialGridPieces runs again after each wait so that effects started by the changed
        // board are also awaited. The loop exits only when every condition is idle at the same
        // check.
        while (Counter.IsAnimating()
            || Dice.IsAnimating()
            || FTUE.FreezeGameplay()
            || ScoreBar.IsAnimating()
            || !m_isFinishedEffects)
        {
            while (!m_isFinishedEffects)
            {
                yield return WaitForEffects();
                ApplySpecialGridPieces();
            }

            // This event runs HandleGridHasChanged, which sets the flag to true only when the
            // effect list is empty.
            GameplayEvents.SendGridHasChangedEvent();
            yield return WaitForScore();
            ApplySpecialGridPieces();
        }

        m_tray.DisableAllGroups(false);
        CheckForGameOver();

        if (!m_gameOver)
        {
            TurnComplete();
        }
    }

    /// <summary>
    /// The undo button is first set from the count before it rises; HandleTurnComplete, subscribed
    /// to the event sent at the end, sets it again. Example with numUndos 3: slot 3 becomes 4,
    /// which exceeds 3 and wraps to 0, and the board is then saved into slot 0.
    /// </summary>
    private void TurnComplete()
    {
        m_undoButton.interactable = CanUndo();
        m_currentUndo++;

        GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        m_canUndo = Math.Min(m_canUndo + 1, gameSettings.numUndos);

        if (m_currentUndo > gameSettings.numUndos)
        {
            m_currentUndo = 0;
        }

        GameplayEvents.SendSaveEvent(m_currentUndo);
        GameplayEvents.SendTurnCompleteEvent();
    }

    /// <summary>
    /// A dice group fits at an empty cell if every side it populates has an in-bounds, empty
    /// neighbour. The first fit returns and the game continues. Only the cell's direct neighbours
    /// are checked.
    /// </summary>
    public void CheckForGameOver()
    {
        if (m_gameOver) { return; }

        DiceGroup[] dice = m_tray.GetDiceGroups();

        int gridYLimit = m_grid.Length;
        int gridXLimit = 0;

        for (int i = 0; i < gridYLimit; ++i)
        {
            gridXLimit = m_grid[i].Length;
            for (int j = 0; j < gridXLimit; ++j)
            {
                GridPiece gp = m_grid[i][j];
                if (!gp.IsEmpty())
                {
                    continue;
                }

                for (int k = 0; k < dice.Length; k++)
                {
                    DiceGroup.PopulatedSpaces groupSpaces = dice[k].GetPopulatedSpaces();
                    //Code is really ugly here because checking a multidimensional array does need to be bounds checked to avoid an exception
                    if (groupSpaces.left && (j - 1 < 0 || !m_grid[i][j - 1].IsEmpty()))
                        continue;
                    if (groupSpaces.right && (j + 1 >= m_grid[i].Length || !m_grid[i][j + 1].IsEmpty()))
                        continue;
                    if (groupSpaces.up && (i - 1 < 0 || !m_grid[i - 1][j].IsEmpty()))
                        continue;
                    if (groupSpaces.down && (i + 1 >= gridYLimit || !m_grid[i + 1][j].IsEmpty()))
                        continue;
                    return;
                }
            }
        }

        // No group fits anywhere. Piece tweens are stopped and the game is marked over before any
        // popup is requested.
        for (int i = 0; i < gridYLimit; ++i)
        {
            gridXLimit = m_grid[i].Length;
            for (int j = 0; j < gridXLimit; ++j)
            {
                GridPiece gp = m_grid[i][j];
                gp.StopTweening();
            }
        }

        SaveDataManager.SetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), -1);

        m_gameOver = true;
        HapticFeedbackManager.NOTIFICATION_HAPTIC.Trigger(
                                                            HapticFeedbackManager.HapticNotifier.Type.FAIL,
                                                            false);

        // The no-moves event requires an available ad, video_offered not set to 1 and a negative
        // level number. LoadGrid resets video_offered to 0 when no save exists. In every other
        // case an interstitial is attempted, and its callback sends game over with the UI enabled.
        bool receivedOfferVideo = SaveDataManager.GetInt("video_offered", 0) == 1;

        if (MonoSingleton<AdsManager>.Instance.CanShowUserRequestedAd()
            && !receivedOfferVideo
            && MonoSingleton<LevelManager>.Instance.GetLevelNumber() < 0)
        {
            GameplayEvents.SendNoMovesLeftEvent();
        }
        else
        {
            MonoSingleton<AdsManager>.Instance.TryToShowInterstitial("interstitial_before_game_over_popup", () =>
            {
                GameplayEvents.SendGameOverEvent(true, ScoreBar.GameoverLocation.GAME_OVER);
            });
        }
    }
}
