using System.Collections;
using System.Collections.Generic;
using Core.Utils;
using TensServerObjects;
using UnityEngine;

/// <summary>
/// One cell of the grid: holds at most one dice, knows its four neighbours and may carry a special
/// block whose effect runs on the dice placed on it.
/// </summary>
public class GridPiece : BaseBehaviour
{
	public enum Direction
	{
		UP,
		DOWN,
		LEFT,
		RIGHT,
		NONE
	}

	private GridPiece[] m_neighbours = new GridPiece[4];
	private Dice m_dice;
	private Effect m_effect;
	private UI.UIAnimator m_animator;
	private int m_gridIndex = -1;
	private bool m_busy;
	private bool m_setThisTurn;
	private bool m_setByEffect;
	private bool m_stopTweening;
	// Callbacks of every line waiting for this cell's dice to explode; non-null while it explodes.
	private System.Action m_onExploded;

	private static int s_numDiceOnGrid = 0;

	public static int GetNumDiceOnGrid()
	{
		return s_numDiceOnGrid;
	}

	public static void ResetDiceOnGrid()
	{
		s_numDiceOnGrid = 0;
	}

	protected override void Awake()
	{
		base.Awake();
		GameplayEvents.TurnComplete += HandleTurnComplete;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		GameplayEvents.TurnComplete -= HandleTurnComplete;
	}

	private void HandleTurnComplete()
	{
		m_setThisTurn = false;
	}

	public void Initialize(LevelBlockTemplate template)
	{
		switch (template.effect)
		{
			case "blocker":
				m_effect = new BlockerEffect(template);
				break;
			case "death":
				m_effect = new BurnEffect();
				break;
			case "re_roll":
				m_effect = new RerollEffect();
				break;
			case "shifter":
				m_effect = new ShifterEffect(template);
				break;
			default:
				Debug.LogError("Unknown block effect " + template.effect);
				return;
		}

		m_effect.Initialize(this, template);
	}

	public void SetGridIndex(int index)
	{
		m_gridIndex = index;
	}

	public void SetNeighbour(Direction direction, GridPiece piece)
	{
		m_neighbours[(int)direction] = piece;
	}

	private GridPiece GetNeighbour(Direction direction)
	{
		return direction == Direction.NONE ? null : m_neighbours[(int)direction];
	}

	public GridPiece GetLastPiece(Direction direction)
	{
		GridPiece piece = this;
		while (piece.GetNeighbour(direction) != null)
		{
			piece = piece.GetNeighbour(direction);
		}
		return piece;
	}

	/// <summary>
	/// Sum of this cell and every cell beyond it that way: dice numbers plus numbered blockers.
	/// </summary>
	public int GetTotal(Direction direction)
	{
		int total = 0;
		for (GridPiece piece = this; piece != null; piece = piece.GetNeighbour(direction))
		{
			if (piece.m_dice != null)
			{
				total += Mathf.Max(0, piece.m_dice.GetNumber());
			}
			if (piece.m_effect != null)
			{
				total += piece.m_effect.GetValue();
			}
		}
		return total;
	}

	/// <summary>
	/// Plays the completed (or, with destroy, the explode) animation on every dice from this cell
	/// on that way, and calls onFinish once all of them are done. Exploded dice leave their cells
	/// and fly to the score on their own.
	/// </summary>
	public void PlayAnimations(Direction direction, System.Action onFinish, bool destroy)
	{
		List<GridPiece> pieces = new List<GridPiece>();
		for (GridPiece piece = this; piece != null; piece = piece.GetNeighbour(direction))
		{
			// A dice already exploding for another line gets no completed animation; Explode plays
			// its explosion once and tells every line waiting on it.
			if (piece.m_dice != null && (destroy || piece.m_onExploded == null))
			{
				pieces.Add(piece);
			}
		}

		int pending = pieces.Count;
		System.Action done = () =>
		{
			if (--pending == 0 && onFinish != null)
			{
				onFinish();
			}
		};

		if (pending == 0 && onFinish != null)
		{
			onFinish();
		}

		for (int i = 0; i < pieces.Count; ++i)
		{
			if (destroy)
			{
				pieces[i].Explode(direction, done);
			}
			else
			{
				pieces[i].m_dice.PlayAnim(direction, false, done);
			}
		}
	}

	private void Explode(Direction direction, System.Action onExploded)
	{
		bool exploding = m_onExploded != null;
		m_onExploded += onExploded;
		if (exploding)
		{
			return;
		}

		m_dice.PlayAnim(direction, true, () =>
		{
			System.Action callbacks = m_onExploded;
			ReleaseDice();
			if (callbacks != null)
			{
				callbacks();
			}
		});
	}

	public Dice GetDice()
	{
		return m_dice;
	}

	public Dice.State GetDiceState()
	{
		return m_dice.GetState();
	}

	/// <summary>
	/// Puts a dice in this cell; setByEffect marks a dice an effect moved here, setThisTurn one
	/// that effects of this turn may act on.
	/// </summary>
	public void SetDice(Dice dice, bool setByEffect, bool setThisTurn)
	{
		if (m_dice == null)
		{
			++s_numDiceOnGrid;
		}

		m_dice = dice;
		m_setByEffect = setByEffect;
		m_setThisTurn = setThisTurn;

		dice.SetGridPiece(this);
		dice.transform.SetParent(transform, false);
		dice.transform.localPosition = Vector3.zero;
	}

	/// <summary>
	/// Rebuilds a saved dice in this cell with the current skin.
	/// </summary>
	public void LoadDice(Dice.State state)
	{
		Dice dice = Instantiate(MonoSingleton<ThemeManager>.Instance.GetCurrentDiceSkin().dicePrefab, transform, false);
		dice.Generate(state);
		SetDice(dice, false, false);
	}

	public void DestroyDice()
	{
		if (m_dice != null)
		{
			Destroy(m_dice.gameObject);
			ReleaseDice();
		}
	}

	private void ReleaseDice()
	{
		m_dice = null;
		m_onExploded = null;
		m_setByEffect = m_setThisTurn = false;

		// Restart may reset the count before the grid clears its dice.
		if (s_numDiceOnGrid > 0)
		{
			--s_numDiceOnGrid;
		}
	}

	/// <summary>
	/// A dice showing a new roll of this cell's dice (or the given state) over it, for the reroll
	/// animation; the caller destroys it.
	/// </summary>
	public Dice GenerateFakeDice(Dice.State state)
	{
		Dice dice = Instantiate(MonoSingleton<ThemeManager>.Instance.GetCurrentDiceSkin().dicePrefab, transform, false);
		if (state != null)
		{
			dice.Generate(state);
		}
		else
		{
			dice.GenerateNew(m_dice.GetState().rotation, m_dice.GetState().shape);
		}
		return dice;
	}

	public bool IsEmpty()
	{
		return m_dice == null && !IsBlocker();
	}

	public bool IsBlocker()
	{
		return m_effect is BlockerEffect;
	}

	public bool IsBusy()
	{
		return m_busy;
	}

	public void SetBusy(bool busy)
	{
		m_busy = busy;
	}

	public bool WasDiceSetThisTurn()
	{
		return m_setThisTurn;
	}

	public bool WasDiceSetByEffect()
	{
		return m_setByEffect;
	}

	public Effect GetEffect()
	{
		return m_effect;
	}

	public UI.UIAnimator GetAnimator()
	{
		if (m_animator == null)
		{
			m_animator = GetComponent<UI.UIAnimator>();
		}
		return m_animator;
	}

	public void TryBeginEffect()
	{
		if (m_effect != null && !m_effect.IsActive())
		{
			m_effect.TryBegin();
		}
	}

	/// <summary>
	/// The effect's result lands when its animation ends; the dice has then had its effect for
	/// this turn.
	/// </summary>
	public void OnEffectEnded()
	{
		m_effect.Apply();
		m_setThisTurn = false;
	}

	public bool CanShiftDice(Direction direction)
	{
		GridPiece next = GetNeighbour(direction);
		return next != null && next.IsEmpty() && !next.IsBusy();
	}

	/// <summary>
	/// Moves this cell's dice into the next cell that way, sliding at the settings' push speed
	/// (cells per second).
	/// </summary>
	public IEnumerator ShiftDiceCoroutine(Direction direction)
	{
		GridPiece next = GetNeighbour(direction);
		Dice dice = m_dice;
		Vector3 from = dice.transform.position;

		ReleaseDice();
		next.SetDice(dice, true, true);

		m_stopTweening = false;
		float speed = GameSettingsUtils.GetShifterBlockSpeed();
		for (float t = 0f; t < 1f && speed > 0f && !m_stopTweening; )
		{
			t = Mathf.Min(1f, t + Time.deltaTime * speed);
			dice.transform.position = Vector3.Lerp(from, next.transform.position, t);
			yield return null;
		}
		dice.transform.localPosition = Vector3.zero;
	}

	/// <summary>
	/// Stops any slide and puts this cell's dice back in place.
	/// </summary>
	public void StopTweening()
	{
		m_stopTweening = true;
		if (m_dice != null)
		{
			m_dice.transform.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// Tapping a cell with a special block shows that block's explanation.
	/// </summary>
	public void OnPressed()
	{
		if (m_effect != null)
		{
			GameplayEvents.SendEffectPressedEvent(m_effect.GetEffectName());
		}
	}
}
