/*
 * Implements a reroll effect that works only on dice placed this turn. Begin creates a fake dice
 * and records its number, and Apply writes that number onto the target dice. HandleSave stores the
 * number per grid piece and undo level, then clears it. After an undo, LoadState reads it back
 * into m_diceToGenerate, so the next reroll can recreate the same number.
 */
using UnityEngine;

using TensServerObjects;
using Core.Utils;


public class RerollEffect : Effect
{
	private const string ANIM_REROLLIDLE = "ReRollIdle";
	private const string ANIM_REROLL = "ReRoll";
	private const string ANIM_REROLLIENTRY = "ReRollIEntry";
	private const string REROLL_SAVE_KEY = "reroll_save_key";
    private const string REROLL_DICE_SET_THIS_TURN = "reroll_dice_set_this_turn";

    /// <summary>
    /// Holds the number rolled by the last Begin. HandleSave clears it after storing it.
    /// </summary>
    private Dice.State m_generatedDiceState;
    /// <summary>
    /// Null unless an undo has loaded a saved state. It is passed to GenerateFakeDice so a replayed
    /// reroll can give the saved number.
    /// </summary>
    private Dice.State m_diceToGenerate;
    /// <summary>
    /// The undo level of the most recent save. LoadState reads this level, not the one passed to
    /// it.
    /// </summary>
    private int m_lastUndoState;
    private Dice m_fakeDice;

    public RerollEffect() : base()
    {

    }

	public override void Initialize (GridPiece gridPiece, LevelBlockTemplate blockTemplate)
	{
		base.Initialize (gridPiece, blockTemplate);

		m_animator.PlayAnimation(ANIM_REROLLIDLE);

		GameplayEvents.Undo += HandleUndo;
		GameplayEvents.Save += HandleSave;
	}

	void OnDestroy()
	{
		GameplayEvents.Undo -= HandleUndo;
		GameplayEvents.Save -= HandleSave;
	}

	protected override void Begin ()
	{
		base.Begin ();

		// The fake dice supplies the new number. The real dice changes only when Apply runs.
		m_fakeDice = m_gridPiece.GenerateFakeDice(m_diceToGenerate);

		m_generatedDiceState = new Dice.State();
		m_generatedDiceState.number = m_fakeDice.GetNumber();

		m_animator.PlayAnimation(ANIM_REROLL, EndEffect, 0f);
	}

	public override void Apply ()
	{
		m_targetDice.Generate(m_generatedDiceState);
	}

	protected override void EndEffect ()
	{
		m_animator.PlayAnimation(ANIM_REROLLIDLE);
		// The fake dice is removed and the reference dropped before the grid piece is notified.
		m_fakeDice.Die();
		m_fakeDice = null;
		base.EndEffect();
	}

	public override void TryBegin()
	{
		// Dice that were not set this turn are never rerolled.
		if (m_gridPiece.WasDiceSetThisTurn())
		{
			base.TryBegin();
		}
	}

	public override void PlayEntryAnimation ()
	{
		m_animator.PlayAnimation(ANIM_REROLLIENTRY);
	}

	void HandleUndo(int undoLevel)
	{
		// Ignored until the effect has targeted a dice at least once.
		if (m_targetDice == null)
			return;

		LoadState(undoLevel);
	}

	void HandleSave(int undoLevel)
	{
		m_lastUndoState = undoLevel;

		if (m_generatedDiceState != null)
		{
			var id = m_gridPiece.GetInstanceID();

			// For instance ID 1234 and undo level 0, the key is "reroll_save_key12340".
			SaveDataManager.SetString(REROLL_SAVE_KEY + id + undoLevel, JsonUtility.ToJson(m_generatedDiceState));

			// Clearing both fields means the next Begin rolls fresh unless an undo loads a state
			// first.
			m_generatedDiceState = null;
			m_diceToGenerate = null;
		}
	}

	void LoadState(int undoLevel)
	{
		var jsonData = SaveDataManager.GetString(REROLL_SAVE_KEY + m_gridPiece.GetInstanceID() + m_lastUndoState);

		m_diceToGenerate = JsonUtility.FromJson<Dice.State>(jsonData);
	}
}
