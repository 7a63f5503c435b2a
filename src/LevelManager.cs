using Core.Utils;
using TensServerObjects;

/// <summary>
/// The level being played (-1 normal endless, -2 expert endless, 0 and up a challenge) and the
/// challenge progress: unlocked level, best stars per level, the level just completed and the
/// tutorial flag, kept in the save data.
/// </summary>
public class LevelManager : MonoSingleton<LevelManager>
{
	public const int NORMAL_LEVEL = -1;
	public const int EXPERT_LEVEL = -2;
	private const int NONE_COMPLETED = -1;

	private int m_levelNumber;
	private int m_justCompleted = NONE_COMPLETED;

	protected override void Init()
	{
		m_levelNumber = SaveDataManager.GetInt(TensSaveManager.LEVEL_PLAYED_KEY, NORMAL_LEVEL);
	}

	public int GetLevelNumber()
	{
		return m_levelNumber;
	}

	public void SetCurrentLevel(int levelNumber)
	{
		m_levelNumber = levelNumber;
		SaveDataManager.SetInt(TensSaveManager.LEVEL_PLAYED_KEY, levelNumber);
	}

	public LevelSettings GetCurrentLevel()
	{
		GameSettings settings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
		switch (m_levelNumber)
		{
			case NORMAL_LEVEL:
				return settings.levelSettings;
			case EXPERT_LEVEL:
				return settings.expertSettings;
			default:
				return GetChallenges()[m_levelNumber];
		}
	}

	public LevelSettings[] GetChallenges()
	{
		return MonoSingleton<GameSettingsManager>.Instance.GetChallenges().levels;
	}

	public LevelBlockTemplate GetBlockTemplateInfo(string type)
	{
		return MonoSingleton<GameSettingsManager>.Instance.GetLevelBlocks().blocks[type];
	}

	/// <summary>
	/// The highest challenge that may be played; it stays on the last level once all are done.
	/// </summary>
	public int GetCurrentUnlockedLevel()
	{
		return System.Math.Min(SaveDataManager.GetInt(TensSaveManager.LEVEL_UNLOCKED_KEY, 0), GetChallenges().Length - 1);
	}

	public int GetJustCompletedLevel()
	{
		return m_justCompleted;
	}

	public void ResetJustCompleted()
	{
		m_justCompleted = NONE_COMPLETED;
	}

	/// <summary>
	/// Records the current challenge as completed with the given stars: its best stars, the next
	/// level unlocked and any skin unlocked by the number of challenges completed.
	/// </summary>
	public void SetCurrentLevelComplete(int stars)
	{
		string starsKey = TensSaveManager.MAXSTARS_KEY + m_levelNumber;
		SaveDataManager.SetInt(starsKey, System.Math.Max(stars, SaveDataManager.GetInt(starsKey, 0)));

		if (m_levelNumber + 1 > SaveDataManager.GetInt(TensSaveManager.LEVEL_UNLOCKED_KEY, 0))
		{
			SaveDataManager.SetInt(TensSaveManager.LEVEL_UNLOCKED_KEY, m_levelNumber + 1);
		}

		m_justCompleted = m_levelNumber;
		MonoSingleton<ThemeManager>.Instance.CheckChallengeReward(m_levelNumber);
	}

	public void SetNextLevel()
	{
		SetCurrentLevel(System.Math.Min(m_levelNumber + 1, GetChallenges().Length - 1));
	}

	public bool GetFTUECompeleted()
	{
		return SaveDataManager.GetInt(TensSaveManager.FTUE_COMPLETED_KEY, 0) == 1;
	}

	public void SetFTUECompeleted()
	{
		SaveDataManager.SetInt(TensSaveManager.FTUE_COMPLETED_KEY, 1);
	}
}
