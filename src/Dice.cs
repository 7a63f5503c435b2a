/*
 * Represents one die. Its State (shape, rotation, number) decides which number object is shown and
 * which colours the current dice skin applies. DecideNumber draws a weighted random number from
 * the level's probabilities, adjusted by difficulty when lives are enabled. When a die is
 * destroyed in a line, PlayAnim explodes it, and AnimateToScore flies its score object to the
 * score bar, adds 1 to the score and destroys the die. The static s_animating counts the moves of
 * every die so that groups can block input, and each die's own share is removed in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using Core.Debugging;
using Core.Utils;
using TensServerObjects;
using UnityEngine;
using UnityEngine.UI;

public class Dice : BaseBehaviour
{
	#region Private Classes
	/// <summary>
	/// Snapshot of a die: shape and rotation come from the group, and number from DecideNumber,
	/// which stays -1 until set.
	/// </summary>
	[System.Serializable]
	public class State
	{
		public int shape;
        public int number = -1;
		public int rotation = -1;

		/// <summary>
		/// Turns shape and rotation into a colour index. Shapes 0 and 1 map to themselves, shape 2
		/// adds the rotation (rotation 3 gives 5), and shape 3 adds the rotation plus one. Any
		/// other shape logs and returns -1.
		/// </summary>
		public int AsShapeType()
		{
			switch(shape)
			{
				case 0:
					return shape;
				case 1:
					return shape;
				case 2:
					return shape + rotation;
				case 3:
					return shape + rotation + 1;
				default:
					Debug.Log("Could not assign shape type");
					return -1;
			}
		}
	}
	#endregion

	private const string ANIM_DICEROWCOMPLETED = "DiceRowCompleted";
	private const string ANIM_DICECOLCOMPLETED = "DiceColCompleted";
	private const string ANIM_DICEEXPLODE = "DiceExplode";
	private const string ANIM_DICEDRAG = "DiceDrag";
	private const string ANIM_DICEDROP = "DiceDrop";
	private const string ANIM_DICEHIGHLIGHT = "DiceHighlight";
	private const string ANIM_EMPTY = "Empty";

	[SerializeField]
	private GameObject m_toScoreObject;
	[SerializeField]
	private GameObject[] m_numbers;
	[SerializeField]
	private float m_animationLength;
	[SerializeField]
	private AnimationCurve m_yCurve;
	[SerializeField]
	private AnimationCurve m_xCurve;
	[SerializeField]
	private Image[] m_secondaryImages;

	private UI.UIAnimator m_animator;
	private GridPiece m_gridPiece;

	
	private Image m_image;
	/// <summary>
	/// Count of die moves in flight across all dice; read by DiceGroup to block picking up groups.
	/// </summary>
	private static int s_animating;
	/// <summary>
	/// This die's moves still in s_animating; given back if it is destroyed before they end.
	/// </summary>
	private int m_animating;

	private State m_state;

	public static bool IsAnimating()
	{
		return s_animating == 0 ? false : true;
	}

	protected override void Awake()
	{
		base.Awake();
		m_animator = GetComponent<UI.UIAnimator>();

		m_image = GetComponent<Image>();

		GameplayEvents.ActivateBomb += HandleActivateBomb;
    }

	protected override void OnDestroy()
	{
		base.OnDestroy();
		s_animating -= m_animating;
		GameplayEvents.ActivateBomb -= HandleActivateBomb;
		// TurnStarted is added only by HandleActivateBomb, so a die destroyed before the next turn
		// start would otherwise stay subscribed.
		GameplayEvents.TurnStarted -= HandleTurnStart;
		
    }

	public void GenerateNew(int rotation, int shape, bool forceSpawnNumber = false)
	{
		State newstate = new State();

		newstate.rotation = rotation;
		newstate.shape = shape;

		// forceSpawnNumber becomes excludeZero, so the draw skips number 0.
		newstate.number = DecideNumber(forceSpawnNumber);

		Generate(newstate);
}

public void Generate(State state)
	{
		m_state = state;

		// The number indexes m_numbers directly, so with -1 every number object is left inactive.
		Debugger.Assert(m_state.number < m_numbers.Length, "There needs to be six numbers set on the prefab");

		for(int i = 0; i < m_numbers.Length; ++i)
		{
			m_numbers[i].SetActive(i == m_state.number);
		}

		ShopDiceSkin colours = MonoSingleton<ThemeManager>.Instance.GetCurrentDiceSkin();

		if(m_image != null)
		{
			// Primary colour for the die's own image and secondary colour for each extra image,
			// both chosen by AsShapeType.
			m_image.color = colours.primaryShapeColours[m_state.AsShapeType()];
		}

		for(int i = 0; i < m_secondaryImages.Length; ++i)
		{
			m_secondaryImages[i].color = colours.secondaryShapeColours[m_state.AsShapeType()];
		}
	}

	public State GetState()
	{
		return m_state;
    }

	private void HandleActivateBomb()
	{
		// Subscribes once per bomb so the highlight is cleared on the next turn start;
		// HandleTurnStart then unsubscribes itself.
		GameplayEvents.TurnStarted += HandleTurnStart;

		if(m_animator != null)
		{
			m_animator.PlayAnimation(ANIM_DICEHIGHLIGHT);
		}
	}

	private void HandleTurnStart()
	{
		GameplayEvents.TurnStarted -= HandleTurnStart;

		if(m_animator != null)
		{
			m_animator.PlayAnimation(ANIM_EMPTY);
		}
	}

	public int GetNumber()
	{
		return m_state.number;
	}

	public int DecideNumber(bool excludeZero = false)
	{
		GameSettings settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
		LevelSettings level = MonoSingleton<LevelManager>.Instance.GetCurrentLevel();

		// Copies the level weights so the difficulty changes below leave the level settings
		// untouched.
		float[] diceRandomness = new List<float>(level.numberProbabilities).ToArray();

		// With lives enabled on a non-negative level, the weights for 0 and 6 are scaled by (1 +
		// multiplier × difficulty) and clamped at 0. For example, weight 0.2, multiplier 0.5 and
		// difficulty 2 give 0.4.
		if(settings.livesSettings.enabled && MonoSingleton<LevelManager>.Instance.GetLevelNumber() >= 0)
		{
			diceRandomness[0] += diceRandomness[0] * settings.livesSettings.difficultyMultiplierZero * MonoSingleton<LivesManager>.Instance.GetDifficulty();
			diceRandomness[0] = Mathf.Max(0, diceRandomness[0]);
			diceRandomness[6] += diceRandomness[6] * settings.livesSettings.difficultyMultiplierSix * MonoSingleton<LivesManager>.Instance.GetDifficulty();
			diceRandomness[6] = Mathf.Max(0, diceRandomness[6]);
		}

		float randomValue =  Random.value;

		float totalProbability = 0;

		// Sums only the weights in play, leaving out weight 0 when excludeZero is set, so the
		// normalised weights still add up to 1.
		for(int i = 0; i < level.numberProbabilities.Length; ++i)
		{
			if(excludeZero && i == 0)
				continue;

			totalProbability += diceRandomness[i];
		}

		float n = 0;

		// Walks the running sum of normalised weights and returns the first index that reaches the
		// random value. For example, weights 1, 1, 2 give sums 0.25, 0.5 and 1.0, so a value of
		// 0.6 picks index 2.
		for(int i = 0; i < diceRandomness.Length; ++i)
		{
			if(excludeZero && i == 0)
				continue;

			n += diceRandomness[i]/totalProbability;
			if(randomValue <= n)
			{
				return i;
			}
		}

		// Reached when no running sum reaches the value, for example when all weights are zero and
		// every sum is NaN; the caller then gets -1.
		Debugger.Error("Invalid Probabilities");
		return -1;
	}

	/// <summary>
	/// Overrides the number without recolouring; DiceGroup uses it when a saved state supplies the
	/// numbers.
	/// </summary>
	public void SetNumber(int number)
	{
		m_state.number = number;
		for(int i = 0; i < m_numbers.Length; ++i)
		{
			m_numbers[i].SetActive(number == i);
		}
	}

	public void PlayAnim(GridPiece.Direction direction, bool destroy, System.Action onFinish)
	{
		// Destroying plays the explosion and then FireToScoreObject; otherwise a row or column
		// highlight is chosen by axis, and onFinish goes straight to the animator.
		if(destroy)
		{
			MonoSingleton<AudioManager>.Instance.PlayAudioClip("TenMadePhase3-2");
			m_animator.PlayAnimation(ANIM_DICEEXPLODE, () =>
			{
				FireToScoreObject(onFinish);
			});
		}
		else
		{
			switch(direction)
			{
				case GridPiece.Direction.LEFT:
				case GridPiece.Direction.RIGHT:
					m_animator.PlayAnimation(ANIM_DICEROWCOMPLETED, onFinish);
					break;
				case GridPiece.Direction.UP:
				case GridPiece.Direction.DOWN:
					m_animator.PlayAnimation(ANIM_DICECOLCOMPLETED, onFinish);
					break;
			}
		}
	}

	private void FireToScoreObject(System.Action onFinish)
	{
		// onFinish runs as soon as the flight starts, so the caller's line logic continues while
		// the score object moves; s_animating tracks the flight instead.
		StartCoroutine(AnimateToScore());
		onFinish();

		HapticFeedbackManager.MEDIUM_IMPACT_HAPTIC.Trigger(true);
	}

	private IEnumerator AnimateToScore()
	{
		float timer = 0.0f;
		Vector3 toPos = ScoreBar.GetPosition();
		Vector3 fromPos = m_toScoreObject.transform.position;

		m_toScoreObject.SetActive(true);

		// Counted here so group input stays blocked until the score has been added.
		++s_animating;
		++m_animating;
		
		while(timer < m_animationLength)
		{
			timer += Time.deltaTime;
			// Clamping makes the last frame land exactly at delta 1.
			timer = Mathf.Min(timer, m_animationLength);

			// delta runs from 0 to 1. y follows m_yCurve, while x moves linearly plus an m_xCurve
			// offset whose sign follows the direction of travel.
			float delta = timer/m_animationLength;

			Vector3 position = m_toScoreObject.transform.position;
			position.y = Mathf.Lerp(fromPos.y, toPos.y, m_yCurve.Evaluate(delta));

			if(toPos.x > fromPos.x)
			{
				position.x = Mathf.Lerp(fromPos.x, toPos.x, delta) + m_xCurve.Evaluate(delta);
			}
			else
			{
				position.x = Mathf.Lerp(fromPos.x, toPos.x, delta) - m_xCurve.Evaluate(delta);
			}

			m_toScoreObject.transform.position = position;

			yield return null;
		}

		// Each exploded die adds 1 to the score.
		GameplayEvents.SendAddToScoreEvent(1);

		// Unity destroys the object only at the end of the frame, so the decrements below still
		// run.
		Die();

		--s_animating;
		--m_animating;
	}

	public IEnumerator AnimateToLocation(Vector3 target, float speed = 0.5f)
	{
		++s_animating;
		++m_animating;

		while(Vector3.Distance(transform.position, target) > Mathf.Epsilon)
		{
			transform.position = target;
			yield return null;
		}

		--s_animating;
		--m_animating;
	}

	public void Die()
	{
		Destroy(this.gameObject);
	}

	public void SetGridPiece(GridPiece piece)
	{
		m_gridPiece = piece;
	}

	/// <summary>
	/// Needs SetGridPiece first; DiceGroup sets it while checking whether a drop is valid.
	/// </summary>
	public void DropIntoGridPiece()
	{
		m_gridPiece.SetDice(this, false, true);
	}

	public GridPiece GetGridPiece()
	{
		return m_gridPiece;
	}
}
