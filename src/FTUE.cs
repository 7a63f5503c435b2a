/*
 * Runs a scripted step sequence on level -1 while the LevelManager's completion flag is unset, and
 * shows a one-time popup for each grid effect name. Awake seeds that level's tray save slots and
 * hooks grid-change, turn and undo events. m_currentTutorial then advances by one on each matching
 * event or mouse click. Each step highlights dice with override-sorted canvases, enables only
 * chosen tray groups and grid pieces, and plays the next animation. The static s_freezeGameplay
 * flag, read through FreezeGameplay, stops DiceGroupTray from refilling an emptied tray while it
 * is set.
 */
using System.Collections;
using Core.Utils;
using UnityEngine;
using UnityEngine.UI;

using Core.Analytics;

public class FTUE : BaseBehaviour
{
	/// <summary>
	/// Number of tray slots seeded in Awake. DiceGroupTray reads slots only up to its own spawn
	/// point count.
	/// </summary>
	const int NUM_TRAY_GROUPS = 3;

	/// <summary>
	/// Prefix of the per-effect-name save flags. A stored 1 marks that effect's popup as already
	/// shown.
	/// </summary>
	const string SEEN_KEY = "seen_";

	const string ANIM_EMPTY = "Empty";
	const string ANIM_STEP1_1 = "Step1-1";
	const string ANIM_STEP2_1 = "Step2-1";
	const string ANIM_STEP3_1 = "Step3-1";
	const string ANIM_STEP4_1 = "Step4-1";
	const string ANIM_STEP5_1 = "Step5-1";
	const string ANIM_STEP6_1 = "Step6-1";
	const string ANIM_STEP7_1 = "Step7-1";

	[SerializeField]
	private GameObject m_firstTrayGroup;
	[SerializeField]
	private GameObject m_secondTrayGroup;
	[SerializeField]
	private GameObject m_thirdTrayGroup;
	
	[SerializeField]
	private GridCreator m_grid;
	[SerializeField]
	private DiceGroupTray m_tray;

	[SerializeField]
	private Button m_undo;

	[SerializeField]
	private GameObject m_newGridEffectPopUp;
	[SerializeField]
	private GameObject m_numberBlocker;
	[SerializeField]
	private GameObject m_blocker;
	[SerializeField]
	private GameObject m_burner;
	[SerializeField]
	private GameObject m_pusher;
	[SerializeField]
	private GameObject m_reRoll;

	private static bool s_freezeGameplay = false;

	private bool m_completed = true;

	/// <summary>
	/// The canvas on the first die of the second tray group. It is destroyed when the step moves
	/// from 2 to 3, which removes only that die's highlight.
	/// </summary>
	private Canvas m_killMe;
	private UI.UIAnimator m_animator;

	/// <summary>
	/// Step counter. Steps 0 and 2 advance on a grid change, 1, 3 and 7 on a mouse click, 4 on turn
	/// complete, 5 on turn start and 6 on undo. At 8 nothing else reacts.
	/// </summary>
	private int m_currentTutorial;
	private bool m_started;

	public static bool FreezeGameplay()
	{
		return s_freezeGameplay;
	}
	
	protected override void Awake()
	{
		base.Awake();

		m_completed = MonoSingleton<LevelManager>.Instance.GetFTUECompeleted();

		m_animator = GetComponent<UI.UIAnimator>();

		if (!m_completed)
		{
			// With the "0" suffix, slot 1 is written to "tray_state_1-10". That is the undo level
			// 0 slot, which DiceGroupTray.Start loads for level -1 when no current undo level is
			// stored.
			if (MonoSingleton<LevelManager>.Instance.GetLevelNumber() == -1)
			{
				// setting up for story mode tray
				var trayStates = new string[NUM_TRAY_GROUPS];
				trayStates[0] = "{\"shape\":0,\"diceNumbers\":[3],\"rotation\":0}";
				trayStates[1] = "{\"shape\":2,\"diceNumbers\":[4,3,4],\"rotation\":3}";
				trayStates[2] = "{\"shape\":1,\"diceNumbers\":[2,6],\"rotation\":1}";

				for (int i = 0; i < NUM_TRAY_GROUPS; i++)
				{
					SaveDataManager.SetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + "0", trayStates[i]);
				}

				// Freezing stops an emptied tray from being refilled until step 3 clears the flag.
				s_freezeGameplay = true;

				GameplayEvents.GridHasChanged += HandleGridHasChanged;
				GameplayEvents.TurnComplete += HandleTurnComplete;
				GameplayEvents.TurnStarted += HandleTurnStart;
				GameplayEvents.Undo += HandleUndo;
			}
		}

		// Hooked on every level so effect popups work anywhere. OnDestroy removes all five
		// handlers unconditionally, which is harmless for handlers that were never added.
		GameplayEvents.EffectPressed += HandleEffectPressed;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		GameplayEvents.GridHasChanged -= HandleGridHasChanged;
		GameplayEvents.TurnComplete -= HandleTurnComplete;
		GameplayEvents.TurnStarted -= HandleTurnStart;
		GameplayEvents.Undo -= HandleUndo;

		GameplayEvents.EffectPressed -= HandleEffectPressed;
	}

	public void CheckSeenBlockType(GridPiece gridPiece)
	{
		Effect gridPieceEffect = gridPiece.GetEffect();
		var name = gridPieceEffect.GetEffectName();

		// The flag is set right away, before the delayed popup opens, so a second call in that 0.2
		// s window skips this name. A name seen while a popup is already open stays unmarked.
		if (SaveDataManager.GetInt(SEEN_KEY + name) == 0 && !m_newGridEffectPopUp.activeSelf)
		{
			StartCoroutine(ShowEffectPopup(name));
			SaveDataManager.SetInt(SEEN_KEY + name, 1);
		}
	}

	IEnumerator ShowEffectPopup(string effectName)
	{
		// WaitForSeconds uses scaled time, so the delay stretches or pauses with Time.timeScale.
		yield return new WaitForSeconds(0.2f);

		HandleEffectPressed(effectName);	
	}

	void HandleEffectPressed(string effect)
	{
		// A press while the popup is open is ignored, so the panel shown does not change.
		if (!m_newGridEffectPopUp.activeSelf)
		{
			m_newGridEffectPopUp.SetActive(true);

			// All panels are hidden and the tray is disabled until OnButtonPress re-enables it. An
			// unknown name leaves the popup open with no panel shown.
			m_tray.DisableAllGroups(true);
			m_numberBlocker.SetActive(false);
			m_blocker.SetActive(false);
			m_reRoll.SetActive(false);
			m_pusher.SetActive(false);
			m_burner.SetActive(false);
			switch (effect)
			{
				case "number_blocker":
					{

						m_numberBlocker.SetActive(true);

						Dispatcher.SendEvent("number_blocker_tutorial_played");
					}
					
					break;
				case "blocker":

					m_blocker.SetActive(true);

					Dispatcher.SendEvent("blocker_tutorial_played");
					break;
				case "re_roll":

					m_reRoll.SetActive(true);

					Dispatcher.SendEvent("reroll_tutorial_played");
					break;
				case "shifter":

					m_pusher.SetActive(true);

					Dispatcher.SendEvent("shifter_tutorial_played");
					break;
				case "death":

					m_burner.SetActive(true);

					Dispatcher.SendEvent("burn_tutorial_played");
					break;
				default:
					break;
			}
		}
	}

	public void TryBeginFTUE()
	{
		// The m_started guard makes repeated calls run the setup only once.
		if (!m_started)
		{ 
			if (!m_completed)
			{
				if (MonoSingleton<LevelManager>.Instance.GetLevelNumber() == -1)
				{ 
					m_started = true;

					gameObject.SetActive(true);

					m_animator.PlayAnimation(ANIM_STEP1_1);

					// GetChild(0) needs a dice group already spawned under the second tray group.
					// Canvases with sorting order 1 draw its dice above the rest.
					var trayGroup = m_secondTrayGroup.transform.GetChild(0);
					var dice = trayGroup.gameObject.GetComponentsInChildren<Dice>();

					for (int i = 0; i < dice.Length; i++)
					{
						var canvas = dice[i].gameObject.AddComponent<Canvas>();
						canvas.overrideSorting = true;
						canvas.sortingOrder = 1;

						if (i == 0)
						{
							m_killMe = canvas;
						}
					}

					// Only the middle group can be dragged, and the grid is disabled except for
					// the three pieces named here.
					m_tray.SetGroupDisabled(true, 0);
					m_tray.SetGroupDisabled(true, 2);

					m_grid.DisableGrid(true);
					m_grid.SetGridPieceBusy(false, 2, 1);
					m_grid.SetGridPieceBusy(false, 2, 2);
					m_grid.SetGridPieceBusy(false, 3, 2);
				}
			}
		}
	}

	protected override void Update()
	{
		base.Update();

		if (!m_completed)
		{
			// Clicks advance the sequence only at steps 1, 3 and 7. Every other step ignores them.
			if (Input.GetMouseButtonDown(0))
			{
				switch (m_currentTutorial)
				{
				case 1:

					m_currentTutorial ++;

					var trayGroup = m_firstTrayGroup.transform.GetChild(0);
					// GetComponentInChildren returns a single die, so only the first die of the
					// first group is highlighted.
					var dice = trayGroup.gameObject.GetComponentInChildren<Dice>();
					var canvas = dice.gameObject.AddComponent<Canvas>();
					canvas.overrideSorting = true;
					canvas.sortingOrder = 1;

					m_grid.DisableGrid(true);
					m_grid.SetGridPieceBusy(false, 4, 2);

					m_tray.SetGroupDisabled(false, 0);

					m_animator.PlayAnimation(ANIM_STEP3_1);
					break;
				case 3:

					m_currentTutorial ++;

					// Unfreezing at step 3 lets the tray refill again. The raised grid change
					// reaches this class at step 4, where its handler does nothing.
					s_freezeGameplay = false;

					m_animator.PlayAnimation(ANIM_EMPTY);

					GameplayEvents.SendGridHasChangedEvent();

					break;
				case 7:

					m_currentTutorial ++;

					m_animator.PlayAnimation(ANIM_EMPTY);

					// Completion is saved to LevelManager, while m_completed stays false in this
					// instance. Step 8 matches no case, so clicks do nothing afterwards.
					MonoSingleton<LevelManager>.Instance.SetFTUECompeleted();

					break;
				default:
					break;
				}
			}
		}
	}

	void HandleGridHasChanged()
	{
		switch (m_currentTutorial)
		{
		case 0:

			m_currentTutorial ++;
			m_animator.PlayAnimation(ANIM_STEP2_1);

			break;
		case 2:

			m_currentTutorial ++;

			m_grid.DisableGrid(false);
			// Re-enabling the grid and removing the highlight lets play continue after the first
			// group is placed.
			Destroy(m_killMe);

            m_animator.PlayAnimation(ANIM_STEP4_1);

			break;
		default:
			break;
		}
    }

    void HandleTurnComplete()
    {
        switch (m_currentTutorial)
        {
        case 4:

	            m_currentTutorial ++;
	
	            // The game is frozen again so the third group's placement cannot refill the tray.
	            // The save at undo level 0 gives the coming undo step a snapshot to return to.
	            s_freezeGameplay = true;
	
	            m_tray.SetGroupDisabled(false, 2);
	
				var trayGroup = m_thirdTrayGroup.transform.GetChild(0);
				var canvas = trayGroup.gameObject.AddComponent<Canvas>();
				canvas.overrideSorting = true;
				canvas.sortingOrder = 1;

				m_grid.DisableGrid(true);
				m_grid.SetGridPieceBusy(false, 4, 3);
				m_grid.SetGridPieceBusy(false, 4, 4);

				GameplayEvents.SendSaveEvent(0);

	            m_animator.PlayAnimation(ANIM_STEP5_1);
	
	            break;
	    case 7:

	        // From step 7 on, each completed turn disables the undo button again.
	        m_undo.interactable = false;

	        break;
	    default:
	            break;
	    }
	}

	void HandleTurnStart()
	{
		switch (m_currentTutorial)
		{
		case 5:

			m_currentTutorial ++;

			m_grid.DisableGrid(false);

			m_undo.interactable = true;

			m_animator.PlayAnimation(ANIM_STEP6_1);

			break;
		default:
			break;
		}
	}

	void HandleUndo(int undo)
	{
		switch (m_currentTutorial)
		{
		case 6:

			m_currentTutorial ++;

			s_freezeGameplay = false;

			// The DiceGroup is expected on the third tray group's first child. It is moved to a
			// fixed local position before MoveBackToTray.
			var trayGroupWithGroup = m_thirdTrayGroup.transform.GetChild(0);
			var diceGroup = trayGroupWithGroup.gameObject.GetComponent<DiceGroup>();
			diceGroup.transform.localPosition = new Vector3(-102f, 554f, 0f);

			diceGroup.MoveBackToTray();

			m_animator.PlayAnimation(ANIM_STEP7_1);

			// Raising a grid change here lets other listeners refresh after the scripted undo.
			GameplayEvents.SendGridHasChangedEvent();

			break;
		default:
			break;
		}
	}

	public void OnButtonPress()
	{
		m_newGridEffectPopUp.SetActive(false);
		
		// Re-enables every group in the tray list, whatever the step sequence had disabled.
		m_tray.DisableAllGroups(false);

		MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
	}
}
