/*
 * Implements a draggable group of one to three dice waiting in the tray. CreateShape picks a shape
 * with a weighted random draw, unless a saved State is given. It then places the dice at offsets
 * rotated by a quaternion and sizes the rect to fit them. Each frame, Update lets a press inside
 * the rect pick the group up, with one group held at a time, and the group follows the pointer. On
 * release, if every die is over a grid piece, the dice drop in, the tray is told, a turn starts
 * and the group is destroyed; otherwise it tweens back. Input is ignored while counters, dice or
 * the score bar are animating.
 */
using Core.Utils;
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.Collections.Generic;
using Core.Debugging;
using TensServerObjects;

public class DiceGroup : BaseBehaviour
{
	#region Public Classes
	/// <summary>
	/// Sides of the shape that are occupied, set for each rotation during creation and read through
	/// GetPopulatedSpaces.
	/// </summary>
	public class PopulatedSpaces
	{
		public bool left;
		public bool right;
		public bool up;
		public bool down;
    }

	/// <summary>
	/// A shape of NUM and a rotation of -1 mean not yet chosen; the create methods fill in the
	/// rotation.
	/// </summary>
	public class State
	{
		public Shape shape = Shape.NUM;
		public int rotation = -1;
		// Which numbers are to be spawned on each dice in the shape - if null, random generation occurs
		public int[] diceNumbers;
    }
	#endregion

	#region Public Enums
	/// <summary>
	/// Values are cast to int for Dice, so they must match what Dice.State.AsShapeType expects; NUM
	/// also serves as the shape count in loops.
	/// </summary>
	public enum Shape
	{
		SINGLE = 0,
		DOUBLE,
		L_SHAPE,
		NUM
	}
	#endregion

	private const float TWEEN_TO_TRAY_TIME = 0.2f;

	/// <summary>
	/// Taken from the current dice skin in Awake, not from the inspector.
	/// </summary>
	private Dice m_dicePrefab;
	[SerializeField]
	private AnimationCurve m_tweenToTray;
	[SerializeField]
	private Color[] m_colours;
	[SerializeField]
	private Color[] m_secondaryColours;

	private GridCreator m_grid;
	private DiceGroupTray m_tray;
	private List<Dice> m_dice = new List<Dice>();
	private PopulatedSpaces m_spaces = new PopulatedSpaces();
	/// <summary>
	/// True while the group rests in the tray; cleared on drag and restored when TweenToTray ends.
	/// </summary>
	private bool m_home = true;
	private RectTransform m_rect;
	/// <summary>
	/// Grid cell size, used to lay out the dice and to lift the dragged group above the pointer.
	/// </summary>
	private Vector2 m_cellSize;

	// Local state
	private bool m_selected;
	private bool m_tweeningBack;
	private bool m_disabled;
	private State m_state;

	/// <summary>
	/// Shared by all groups so that one press picks up at most one group.
	/// </summary>
	private static bool s_selectionInProgress = false;

	protected override void Awake()
	{
		base.Awake();
		m_dicePrefab = MonoSingleton<ThemeManager>.Instance.GetCurrentDiceSkin().dicePrefab;
		m_rect = (RectTransform)transform;
		s_selectionInProgress = false;
	}

	protected override void Start()
	{
		base.Start();
	}

	protected override void Update()
	{
		base.Update();

		// No pick-up or drop while any counter, die flight or score bar animation is running.
		if(Counter.IsAnimating() || Dice.IsAnimating() || m_disabled || ScoreBar.IsAnimating())
			return;

		// A pick-up needs a press inside this rect with no group already held and no menu popup
		// open. Any frame without the button held ends this group's selection and the shared flag.
		if(!s_selectionInProgress && Input.GetMouseButton(0) && IsInBounds())
		{
			bool isPopupActive = false;
			UI.Screen curScreen = MonoSingleton<UI.ScreenManager>.Instance.GetCurrentScreen();

			if(curScreen != null)
			{
				GameplayScreen gameplayScreen = curScreen as GameplayScreen;
				isPopupActive = gameplayScreen.IsMenuPopupActive();
			}

			if (!isPopupActive)
			{
				MonoSingleton<AudioManager>.Instance.PlayAudioClip("DicePickedUp");
				HapticFeedbackManager.LIGHT_IMPACT_HAPTIC.Trigger(false);
				s_selectionInProgress = m_selected = true;
			}
		}
		else if(!Input.GetMouseButton(0))
			s_selectionInProgress = m_selected = false;

		if(m_selected)
		{
			m_home = false;
			Vector3 worldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
			worldPos.z = 0.0f;
			// Raised by 0.75 of a cell in world units so the group is drawn above the pointer; for
			// example, cell 100 at scale 0.01 gives 0.75.
			this.transform.position = worldPos + new Vector3(0, m_cellSize.y * transform.lossyScale.y * 0.75f, 0);
		}
		else if(!m_home && !m_tweeningBack)
		{
			// On release, every die must be over a grid piece. Each die that is over one stores
			// it, even when another die misses.
			bool valid = true;

			for(int i = 0; i < m_dice.Count; ++i)
			{
				RectTransform rt = (RectTransform)m_dice[i].transform;
				GridPiece piece = m_grid.IsPointOverGridPiece(m_dice[i].transform.position);
				if(piece == null)
				{
					valid = false;
				}
				else
				{
					m_dice[i].SetGridPiece(piece);
				}
			}
			
			// Drops all dice, tells the tray before the turn-start event, and then destroys the
			// group.
			if(valid)
			{
				for(int i = 0; i < m_dice.Count; ++i)
				{
					m_dice[i].DropIntoGridPiece();
				}

				MonoSingleton<AudioManager>.Instance.PlayAudioClip("DicePlacedSuccessful");
				HapticFeedbackManager.MEDIUM_IMPACT_HAPTIC.Trigger(true);

				m_tray.GroupPlaced(this);

				GameplayEvents.SendTurnStartEvent();

				Destroy(this.gameObject);
			}
			else if(!m_tweeningBack)
			{
				// Failed drop: m_tweeningBack stops this branch from running again each frame
				// until the tween finishes.
				MonoSingleton<AudioManager>.Instance.PlayAudioClip("DicePlacedFail");
				HapticFeedbackManager.NOTIFICATION_HAPTIC.Trigger(HapticFeedbackManager.HapticNotifier.Type.WARNING, false);
				m_tweeningBack = true;
				StartCoroutine(TweenToTray());
			}
		}
	}

	/// <summary>
	/// Sets the same flags as a failed drop so Update skips the placement check until the tween
	/// ends.
	/// </summary>
	public void MoveBackToTray()
	{
		m_home = false;
		m_tweeningBack = true;
		StartCoroutine(TweenToTray());
	}

	public Dice GetDicePrefab()
	{
		return m_dicePrefab;
	}

	private IEnumerator TweenToTray()
	{
		float timer = 0;
		Vector3 startPos = m_rect.localPosition;

		while(timer < TWEEN_TO_TRAY_TIME)
		{
			timer += Time.deltaTime;
			timer = Mathf.Min(timer, TWEEN_TO_TRAY_TIME);

			// Eases toward the parent's origin over 0.2 s along m_tweenToTray.
			m_rect.localPosition = Vector3.Lerp(startPos, Vector3.zero, m_tweenToTray.Evaluate(timer/TWEEN_TO_TRAY_TIME));
			yield return null;
		}

		m_tweeningBack = false;
		m_home = true;
	}

	public void SetDisabled(bool disabled)
	{
		m_disabled = disabled;
	}

	/// <summary>
	/// Refreshes diceNumbers from the dice before returning, so a saved state recreates the same
	/// numbers; returns null before CreateShape.
	/// </summary>
	public State GetState()
	{
		if(m_state != null)
		{
			int[] diceNumbers = new int[m_dice.Count];

			for(int i = 0; i < m_dice.Count; ++i)
			{
				diceNumbers[i] = m_dice[i].GetNumber();
			}

			m_state.diceNumbers = diceNumbers;
		}

		return m_state;
	}

	public PopulatedSpaces GetPopulatedSpaces()
	{
		return m_spaces;
	}

	/// <summary>
	/// Maps the pointer to 0..1 coordinates over the rect. The offset from the rect's world
	/// position is divided by lossy scale, y is flipped, and half the size is added before dividing
	/// by the size. For example, at size 200×100 and scale 1, a pointer 50 right of the position
	/// gives x = 150/200 = 0.75, which is inside.
	/// </summary>
	public bool IsInBounds()
	{
		Vector3 actualWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
		Vector3 pointerPos = actualWorldPos - m_rect.position;

		pointerPos.x /= m_rect.lossyScale.x;
		pointerPos.y /= m_rect.lossyScale.y;

		Vector2 rectSize = m_rect.sizeDelta;
		pointerPos.y = -pointerPos.y;
		pointerPos.x += rectSize.x * 0.5f;
		pointerPos.y += rectSize.y * 0.5f;
		pointerPos.x /= rectSize.x;
		pointerPos.y /= rectSize.y;

		if(pointerPos.x > 1 || pointerPos.x < 0 || pointerPos.y > 1 || pointerPos.y < 0)
		{
			return false;
		}

		return true;
    }

	public void CreateShape(GridCreator grid, DiceGroupTray tray, State state = null)
	{

		GameSettings settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
		LevelSettings level = MonoSingleton<LevelManager>.Instance.GetCurrentLevel();

		// Copies the level shape weights; with lives enabled, the L weight at index 2 is scaled by
		// (1 + multiplier × difficulty) and clamped at 0.
		float[] diceRandomness = new List<float>(level.shapeProbabilities).ToArray();

		if(settings.livesSettings.enabled && MonoSingleton<LevelManager>.Instance.GetLevelNumber() >= 0)
		{
			diceRandomness[2] += diceRandomness[2] * settings.livesSettings.difficultyMultiplierL * MonoSingleton<LivesManager>.Instance.GetDifficulty();
			diceRandomness[2] = Mathf.Max(0, diceRandomness[2]);
		}

		m_grid = grid;

		m_tray = tray;

		// Weighted draw over SINGLE, DOUBLE and L_SHAPE, as in Dice.DecideNumber. If no running
		// sum reaches the value, the shape stays NUM and no dice are created.
		if(state == null)
		{
			state = new State();

			float totalValue = 0;
			for(int i = 0 ; i < (int)Shape.NUM; ++i)
			{
				totalValue += diceRandomness[i];
			}

			float randomValue = Random.value;

			float n = 0;
			for(int i = 0; i < (int)Shape.NUM; ++i)
			{
				n += diceRandomness[i]/totalValue;
				if(randomValue <= n)
				{
					state.shape = (Shape)i;

					break;
				}
			}
		}

		// A supplied state is kept as the same object, so its rotation and numbers are reused and
		// any rotation chosen below is written back to it.
		m_state = state;

		GridLayoutGroup layout = grid.GetLayoutGroup();
		float spacing = layout.spacing.x;
		m_cellSize = layout.cellSize;

		switch(m_state.shape)
		{
			case Shape.SINGLE:
				CreateSingleDice(spacing, m_cellSize, m_state.diceNumbers);
				break;
			case Shape.DOUBLE:
				CreateDoubleDice(spacing, m_cellSize, m_state.diceNumbers, m_state.rotation);
				break;
			case Shape.L_SHAPE:
				CreateLShapeDice(spacing, m_cellSize, m_state.diceNumbers, m_state.rotation);
				break;
		}		
		
		// Saved numbers overwrite the drawn ones in creation order, so the array needs one entry
		// per die.
		if(state.diceNumbers != null)
		{
			for(int i = 0; i < m_dice.Count; ++i)
			{
				m_dice[i].SetNumber(state.diceNumbers[i]);
			}
		}
	}

	/// <summary>
	/// gotNumber latches once any die in the group has a number above 0, which lets later dice in
	/// the same group be forced.
	/// </summary>
	private void CreateDice(Vector3 offset, bool forceSpawnNumber, ref bool gotNumber)
	{
		GameSettings settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        Dice dice = Instantiate(m_dicePrefab, transform, false);
		m_dice.Add(dice);
		dice.transform.localPosition = offset;
		// Forcing only holds while alwaysSpawnOneNumberDice is set or fewer than
		// spawnBlankDiceGroupsAfter groups have been placed.
		forceSpawnNumber = forceSpawnNumber && (settings.alwaysSpawnOneNumberDice || m_tray.GetNumDiceGroupsPlaced() < settings.spawnBlankDiceGroupsAfter);
		dice.GenerateNew(m_state.rotation, (int)m_state.shape, forceSpawnNumber);
		if(!gotNumber)
		{
			gotNumber = dice.GetNumber() > 0;
		}
	}

	private void CreateSingleDice(float spacing, Vector2 cellSize, int[] diceNumbers)
	{
		bool gotNumber = false;
		CreateDice(Vector3.zero, true, ref gotNumber);
		// One cell plus spacing on each side.
		m_rect.sizeDelta = new Vector2(cellSize.x + spacing, cellSize.y + spacing);
	}

	private void CreateDoubleDice(float spacing, Vector2 cellSize, int[] diceNumbers, int rotation)
	{
		Quaternion quaternion = Quaternion.identity;

		// Rotation 0 keeps the pair horizontal; rotation 1 turns it 90 degrees so it stands
		// vertically.
		if(rotation == -1)
			rotation = Random.Range(0,2);

		m_state.rotation = rotation;

		switch(m_state.rotation)
		{
			case 0:
				m_spaces.right = true;
				break;
			case 1:
				m_spaces.down = true;
				quaternion = Quaternion.AngleAxis(90, Vector3.forward);
				break;
		}

		bool gotNumber = false;

		// Dice sit half a cell plus spacing on either side of centre; with cell 100 and spacing
		// 10, that is ±55. The second die is forced to be non-zero only if the first drew 0.
		Vector3 position = quaternion * new Vector3(-((cellSize.x + spacing) * 0.5f), 0);
		CreateDice(position, false, ref gotNumber);

		position = quaternion * new Vector3((cellSize.x + spacing) * 0.5f, 0);
		CreateDice(position, !gotNumber, ref gotNumber);

		// The size is rotated as well, so Abs restores positive extents; 220×110 becomes 110×220
		// at rotation 1.
		Vector2 rectSize = quaternion * new Vector2((cellSize.x + spacing) * 2, cellSize.y + spacing);
		m_rect.sizeDelta = new Vector2(Mathf.Abs(rectSize.x), Mathf.Abs(rectSize.y));
	}

	private void CreateLShapeDice(float spacing, Vector2 cellSize, int[] diceNumbers, int rotation)
	{
		Quaternion quaternion = Quaternion.identity;

		// Rotations 0 to 3 turn the L in 90-degree steps, and m_spaces records which sides are
		// occupied.
		if(rotation == -1)
			rotation = Random.Range(0,4);

		m_state.rotation = rotation;

		switch(m_state.rotation)
		{
			case 0:
				m_spaces.up = true;
				m_spaces.left = true;
				break;
			case 1:
				m_spaces.down = true;
				m_spaces.left = true;
				quaternion = Quaternion.AngleAxis(90, Vector3.forward);;
				break;
			case 2:
				m_spaces.down = true;
				m_spaces.right = true;
				quaternion = Quaternion.AngleAxis(180, Vector3.forward);;
				break;
			case 3:
				m_spaces.up = true;
				m_spaces.right = true;
				quaternion = Quaternion.AngleAxis(270, Vector3.forward);;
				break;
		}

		bool gotNumber = false;

		// Before rotation, the dice fill the bottom-left, bottom-right and top-right of a 2×2
		// block. The last die is forced to be non-zero only if the first two both drew 0.
		Vector3 position = quaternion * new Vector3(-((cellSize.x + spacing) * 0.5f), -((cellSize.y + spacing) * 0.5f));
		CreateDice(position, false, ref gotNumber);

		position = quaternion * new Vector3((cellSize.x + spacing) * 0.5f, -((cellSize.y + spacing) * 0.5f));
		CreateDice(position, false, ref gotNumber);

		position = quaternion * new Vector3((cellSize.x + spacing) * 0.5f, (cellSize.y + spacing) * 0.5f);
		CreateDice(position, !gotNumber, ref gotNumber);

		// A square 2×2 bound needs no rotation.
		m_rect.sizeDelta = new Vector2((cellSize.x + spacing) * 2, (cellSize.y + spacing) * 2);
	}
}
