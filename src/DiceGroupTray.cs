/*
 * Keeps one dice group per tray spawn point and saves the tray for each level and undo level. Each
 * slot's group state is stored as JSON under "tray_state_" + slot index + level number + undo
 * level, and an empty string marks an empty slot. SaveTray and LoadTray write and read these keys
 * on GameplayEvents.Save and Undo. m_diceGroups holds the groups still in the tray. GroupPlaced
 * removes groups from it and refills an emptied tray, either from the -1 snapshot slot or with
 * fresh groups.
 */
using Core.Utils;
using UnityEngine;
using System.Collections.Generic;

public class DiceGroupTray : BaseBehaviour
{
	[SerializeField]
	private RectTransform[] m_spawnPoints;
	[SerializeField]
	private GridCreator m_gridCreator;
	[SerializeField]
	private DiceGroup m_diceGroupPrefab;

	/// <summary>
	/// Counts placements since this component started. Restart does not reset it.
	/// </summary>
	private int m_diceGroupsPlaced;
	private List<DiceGroup> m_diceGroups = new List<DiceGroup>();

	protected override void Awake ()
	{
		base.Awake ();

		GameplayEvents.GameOver += HandleGameOver;
		GameplayEvents.Restart += Restart;
		GameplayEvents.Save += SaveTray;
		GameplayEvents.Undo += Undo;
	}
	protected override void OnDestroy ()
	{
		base.OnDestroy ();

		GameplayEvents.GameOver -= HandleGameOver;
		GameplayEvents.Restart -= Restart;
		GameplayEvents.Save -= SaveTray;
		GameplayEvents.Undo -= Undo;
	}

	protected override void Start ()
	{
		base.Start ();

		// For level 4 the key is "current_undo4". A missing key gives undo level 0.
		int undoLevel = SaveDataManager.GetInt("current_undo" + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), 0);

		// Levels numbered 0 and above always get fresh groups. Negative levels such as -1 first
		// try the saved slot for undoLevel and spawn only when no slot held data.
		bool storyMode = MonoSingleton<LevelManager>.Instance.GetLevelNumber() >= 0;

		if (storyMode || !LoadTray(undoLevel))
		{
			SpawnDiceGroups();
		}

		// Sent only after the tray is filled, so anything acting on this undo level sees the
		// loaded or spawned groups.
		GameplayEvents.SendSaveEvent(undoLevel);
	}

	public int GetNumDiceGroupsPlaced()
	{
		return m_diceGroupsPlaced;
	}

	public void Restart()
	{
		// The save is wiped first so stale snapshots cannot be loaded later. The tray is emptied
		// before spawning because SpawnDiceGroups appends to m_diceGroups.
		ClearSave();
		ClearTray();
		GridPiece.ResetDiceOnGrid();
		SpawnDiceGroups();
	}

	void ClearTray()
	{
		for (int i = 0; i < m_diceGroups.Count; i++)
		{
			Destroy(m_diceGroups[i].gameObject);
		}
		m_diceGroups.Clear();
	}

	void ClearSave()
	{
		var settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

		// Wipes the -1 slot that GroupPlaced and Undo use and every undo slot from 0 to numUndos-1.
		for (int u = -1; u < settings.numUndos; u++)
		{
			// With numUndos 2 and three spawn points, this clears 9 keys: undo levels -1, 0 and 1
			// for each slot.
			for (int i = 0; i < m_spawnPoints.Length; i++)
			{
				SaveDataManager.SetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + u, string.Empty);
			}
		}
	}

	void HandleGameOver(bool triggerUI, ScoreBar.GameoverLocation location)
	{
		ClearSave();
		// Assumes at least three spawn points, because SetGroupDisabled indexes m_spawnPoints
		// directly.
		SetGroupDisabled(true, 0);
		SetGroupDisabled(true, 1);
		SetGroupDisabled(true, 2);
	}

	void SpawnDiceGroups()
	{
		for (int i = 0; i < m_spawnPoints.Length; i++)
		{
			// Passing false places the new group relative to its spawn point rather than keeping
			// its world position.
			var newDiceGroup = Instantiate<DiceGroup>(m_diceGroupPrefab, m_spawnPoints[i], false);
			newDiceGroup.CreateShape(m_gridCreator, this);
			// Appends without clearing, so callers must empty the list first or call only when it
			// is already empty.
			m_diceGroups.Add(newDiceGroup);
		}
	}

	public void SetGroupDisabled(bool disabled, int group)
	{
		// The group is found through the spawn point's hierarchy rather than m_diceGroups. The
		// call does nothing when the slot has no group.
		var diceGroup = m_spawnPoints[group].GetComponentInChildren<DiceGroup>();

		if (diceGroup != null)
		{
			diceGroup.SetDisabled(disabled);
		}
	}

	public void DisableAllGroups(bool disabled)
	{
		for (int i = 0; i < m_diceGroups.Count; i ++)
		{
			m_diceGroups[i].SetDisabled(disabled);
		}
	}

	public void GroupPlaced(DiceGroup diceGroup)
	{
		// Removing a group that is not in the list changes nothing, but the placement count still
		// goes up.
		m_diceGroups.Remove(diceGroup);
		m_diceGroupsPlaced++;

		if (m_diceGroups.Count == 0 && !FTUE.FreezeGameplay())
		{
			var settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

			// If they are trying to exploit using 1 step full undo, spawn new dice
			if (!settings.undoExploit && LoadTray(-1))
			{
				// LoadTray has already rebuilt the snapshot groups. Wiping the -1 keys means that
				// snapshot can be restored only once.
				for (int i = 0; i < m_spawnPoints.Length; i++)
				{
					SaveDataManager.SetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + -1, string.Empty);
				}
			}
			else
			{
				SpawnDiceGroups();
			}
		}
	}

	void Undo(int undoLevel)
	{
		// If reaching undo cap, the player is trying to exploit the system, latest image is correct
		if (m_diceGroups.Count == m_spawnPoints.Length)
		{
			SaveTray(-1);
		}

		// The tray must be cleared before loading, because LoadTray adds to m_diceGroups instead
		// of replacing it.
		ClearTray();

		LoadTray(undoLevel);
	}

	void SaveTray(int undoLevel)
	{
		for (int i = 0; i < m_spawnPoints.Length; i++)
		{
			DiceGroup diceGroup = m_spawnPoints[i].GetComponentInChildren<DiceGroup>();

			// A group still under its spawn point but already removed from m_diceGroups (placed)
			// is saved as empty.
			if (diceGroup != null && m_diceGroups.Contains(diceGroup))
			{
			   var jsonStr = JsonUtility.ToJson(diceGroup.GetState());
	           SaveDataManager.SetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + undoLevel, jsonStr);
			}
			else
			{
				SaveDataManager.SetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + undoLevel, string.Empty);
			}
		}
	}

	bool LoadTray(int undoLevel)
	{
		bool validLoad = false;

		for (int i = 0; i < m_spawnPoints.Length; i++)
		{
			string load = SaveDataManager.GetString("tray_state_" + i + MonoSingleton<LevelManager>.Instance.GetLevelNumber() + undoLevel, string.Empty);

			// Slots without data stay empty. If only slot 2 was saved, one group is created and
			// the method returns true.
			if (!string.IsNullOrEmpty(load))
			{
				validLoad = true;
				var diceGroup = Instantiate<DiceGroup>(m_diceGroupPrefab, m_spawnPoints[i], false);
				var diceGroupState = JsonUtility.FromJson<DiceGroup.State>(load);
				diceGroup.CreateShape(m_gridCreator, this, diceGroupState);
				m_diceGroups.Add(diceGroup);
			}
		}

		return validLoad;
	}

	public DiceGroup[] GetDiceGroups()
	{
		// Returns a copy, so callers cannot change the tray's own list.
		return m_diceGroups.ToArray();
	}
}
