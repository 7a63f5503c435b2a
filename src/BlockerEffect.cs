/*
 * Represents a grid blocker that carries a fixed number from its level template. It plays an idle
 * animation named after that number and reports the number through GetValue, and it has no timed
 * action when triggered.
 */
using UnityEngine;

using TensServerObjects;

public class BlockerEffect : Effect
{
	private const string ANIM_BLOCKER = "Blocker{0}Idle";

	private int m_value;

	public BlockerEffect(LevelBlockTemplate template)
	{
		m_value = template.value;
	}

	public override void Initialize (GridPiece gridPiece, LevelBlockTemplate blockTemplate)
	{
		base.Initialize (gridPiece, blockTemplate);

		// The number is put into the animation name, so a value of 2 plays "Blocker2Idle".
		m_animator.PlayAnimation(string.Format(ANIM_BLOCKER, m_value));
	}

	public override int GetValue ()
	{
		return m_value;
	}

	protected override void Begin ()
	{

	}

	public override string GetEffectName()
	{
		// A positive value adds the "number_" prefix, so "blocker" becomes "number_blocker", one
		// of the names FTUE matches when choosing a popup.
		if (m_value > 0)
			return "number_" + base.GetEffectName();
		return base.GetEffectName();
	}
}
