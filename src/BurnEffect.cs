/*
 * Implements a burn effect. Begin plays the burn animation with EndEffect as its completion
 * callback. EndEffect switches back to the entry animation and then lets the base class notify the
 * grid piece. Apply destroys the dice on that piece.
 */
using UnityEngine;

public class BurnEffect : Effect
{
	private const string ANIM_BURNIDLE = "BurnIdle";
	private const string ANIM_BURNEFFECT = "BurnEffect";
	private const string ANIM_BURNENTRY = "BurnEntry";

	public BurnEffect() : base()
	{
	}

	public override void Initialize (GridPiece gridPiece, TensServerObjects.LevelBlockTemplate blockTemplate)
	{
		base.Initialize (gridPiece, blockTemplate);

		m_animator.PlayAnimation(ANIM_BURNIDLE);
	}

	protected override void Begin ()
	{
		base.Begin ();

		m_animator.PlayAnimation(ANIM_BURNEFFECT, EndEffect, 0f);
	}
	
	public override void Apply ()
	{
		m_gridPiece.DestroyDice();
	}

	protected override void EndEffect ()
	{
		// The entry animation is played before base.EndEffect, so the visual reset happens before
		// the grid piece is told the effect is over.
		m_animator.PlayAnimation(ANIM_BURNENTRY);

		base.EndEffect();
	}

	public override void PlayEntryAnimation ()
	{
		m_animator.PlayAnimation(ANIM_BURNENTRY);
	}
}
