/*
 * Implements a shifter effect that pushes the dice on its grid piece in a fixed direction taken
 * from the level template. Initialize and PlayEntryAnimation pick the animation matching that
 * direction, and an unmatched direction plays nothing. TryBegin starts only when the piece can
 * shift and its dice was not set by another effect. Begin plays a sound and runs ShiftDice as a
 * coroutine on the grid piece, because Effect itself cannot host coroutines.
 */
using System.Collections;
using UnityEngine;

using TensServerObjects;
using Core.Utils;
using System.Collections.Generic;

public class ShifterEffect : Effect
{
	private const string ANIM_SHIFDOWNIDLE = "ShifDownIdle";
	private const string ANIM_SHIFTLEFTIDLE = "ShiftLeftIdle";
	private const string ANIM_SHIFTRIGHTIDLE = "ShiftRightIdle";
	private const string ANIM_SHIFUPIDLE = "ShifUpIdle";
	private const string AUDIO_SHIFT = "SpecialShifter";

	private const string ANIM_SHIFDOWNENTRY = "ShifDownEntry";
	private const string ANIM_SHIFUPENTRY = "ShifUpEntry";
	private const string ANIM_SHIFTRIGHTENTRY = "ShiftRightEntry";
	private const string ANIM_SHIFTLEFTENTRY = "ShiftLeftEntry";
	protected GridPiece.Direction m_direction;

	public ShifterEffect(LevelBlockTemplate template) : base()
	{
		// The direction is fixed when the object is built. Initialize does not read it from its
		// own template argument.
		m_direction = template.GetDirection();
	}

	public override void Initialize (GridPiece gridPiece, LevelBlockTemplate blockTemplate)
	{
		base.Initialize (gridPiece, blockTemplate);

		switch (m_direction)
		{
		case GridPiece.Direction.DOWN:

			m_animator.PlayAnimation(ANIM_SHIFDOWNIDLE);

			break;
		case GridPiece.Direction.UP:

			m_animator.PlayAnimation(ANIM_SHIFUPIDLE);

			break;
		case GridPiece.Direction.LEFT:

			m_animator.PlayAnimation(ANIM_SHIFTLEFTIDLE);

			break;
		case GridPiece.Direction.RIGHT:

			m_animator.PlayAnimation(ANIM_SHIFTRIGHTIDLE);

			break;
		}
	}

	public override GridPiece.Direction GetDirection()
	{
		return m_direction;
	}

	protected override void Begin ()
	{
		base.Begin();
		MonoSingleton<AudioManager>.Instance.PlayAudioClip(AUDIO_SHIFT);
		m_gridPiece.StartCoroutine(ShiftDice());
	}
	
	public IEnumerator ShiftDice ()
	{
		// The checks are repeated because the coroutine runs later than TryBegin, and the grid may
		// have changed in between.
		if (m_gridPiece.CanShiftDice(m_direction) && !m_gridPiece.WasDiceSetByEffect())
		{
			// Waits for the shift coroutine to finish before the effect ends.
			yield return m_gridPiece.ShiftDiceCoroutine(m_direction);
		}

		// Runs whether or not a shift happened, so the grid piece is always told the effect is
		// over.
		EndEffect();
	}

	public override void PlayEntryAnimation ()
	{
		switch (m_direction)
		{
		case GridPiece.Direction.DOWN:
			
			m_animator.PlayAnimation(ANIM_SHIFDOWNENTRY);
			
			break;
		case GridPiece.Direction.UP:
			
			m_animator.PlayAnimation(ANIM_SHIFUPENTRY);
			
			break;
		case GridPiece.Direction.LEFT:
			
			m_animator.PlayAnimation(ANIM_SHIFTLEFTENTRY);
			
			break;
		case GridPiece.Direction.RIGHT:
			
			m_animator.PlayAnimation(ANIM_SHIFTRIGHTENTRY);
			
			break;
		}
	}

	public override void TryBegin()
	{
		// Checking before base.TryBegin means no target dice is recorded and no sound plays when
		// the shift is impossible.
		if (!m_gridPiece.CanShiftDice(m_direction) || m_gridPiece.WasDiceSetByEffect())
			return;

		base.TryBegin();
	}
}
