/*
 * Base class for grid effects. Initialize binds the effect to a grid piece, its animator and its
 * level template. TryBegin records the dice currently on the piece and starts the effect only when
 * a dice is present. Begin marks the effect active, and EndEffect tells the grid piece it ended
 * and clears the flag.
 */
using UnityEngine;

using TensServerObjects;

public abstract class Effect
{
	protected GridPiece m_gridPiece;
    protected UI.UIAnimator m_animator;
	protected Dice m_targetDice;

    protected LevelBlockTemplate m_template;
    protected bool m_isActive;

	protected Effect()
	{ }

	public virtual void Initialize (GridPiece gridPiece, LevelBlockTemplate blockTemplate)
	{
		m_template = blockTemplate;
		m_gridPiece = gridPiece;
		m_animator = m_gridPiece.GetAnimator();
	}

	public virtual int GetValue()
	{
		return 0;
	}

	protected virtual void Begin()
	{
		m_isActive = true;
	}

	public virtual void TryBegin()
	{
		// The target dice is re-read on every attempt, and it stays null when the piece is empty.
		m_targetDice = m_gridPiece.GetDice();

		if (m_targetDice != null)
		{
			Begin();
		}
	}

	protected virtual void EndEffect()
	{
		// The grid piece is notified before the active flag is cleared.
		m_gridPiece.OnEffectEnded();
		m_isActive = false;
	}

	public virtual void PlayEntryAnimation()
	{

	}

	public virtual void Apply()
	{

	}

	public virtual bool IsActive()
	{
		return m_isActive;
	}

	public virtual GridPiece.Direction GetDirection()
	{
		return GridPiece.Direction.NONE;
	}

	public virtual string GetEffectName()
	{
		// Requires Initialize to have run first, since m_template is set only there.
		return (m_template.effect);
	}
}
