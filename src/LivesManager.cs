using Core.Utils;
using TensServerObjects;
using UnityEngine;

/// <summary>
/// Challenge lives: one is lost on each failed challenge and one comes back every replenishTime
/// up to maxReplenishLives, counted from saved times so lives also come back while the game is
/// closed. Failures on a level raise its difficulty.
/// </summary>
public class LivesManager : MonoSingleton<LivesManager>
{
	private const string LIVES_KEY = "lives";
	private const string LIFE_TIME_KEY = "life_replenish_time";
	private const string FAILURES_KEY = "level_failures";

	private LivesSettings Settings
	{
		get { return MonoSingleton<GameSettingsManager>.Instance.GetGameSettings().livesSettings; }
	}

	protected override void Init()
	{
		if (SaveDataManager.GetLong(LIFE_TIME_KEY, -1) < 0)
		{
			SaveDataManager.SetLong(LIFE_TIME_KEY, Date.GetEpochTimeMills());
		}
	}

	protected override void Update()
	{
		base.Update();
		Replenish();
	}

	public int GetNumLives()
	{
		Replenish();
		return SaveDataManager.GetInt(LIVES_KEY, Settings.startingLives);
	}

	public long GetTimeMillUntilNextLife()
	{
		if (GetNumLives() >= Settings.maxReplenishLives)
		{
			return 0;
		}
		return Settings.replenishTime - (Date.GetEpochTimeMills() - SaveDataManager.GetLong(LIFE_TIME_KEY));
	}

	public void AddLife(int lives)
	{
		SaveDataManager.SetInt(LIVES_KEY, GetNumLives() + lives);
		GeneralEvents.SendLifeReplenishedEvent();
	}

	public void DeductLife()
	{
		int lives = GetNumLives();
		// The refill clock starts when the lives drop below the refill limit.
		if (lives >= Settings.maxReplenishLives)
		{
			SaveDataManager.SetLong(LIFE_TIME_KEY, Date.GetEpochTimeMills());
		}
		SaveDataManager.SetInt(LIVES_KEY, Mathf.Max(0, lives - 1));

		string failuresKey = FAILURES_KEY + MonoSingleton<LevelManager>.Instance.GetLevelNumber();
		SaveDataManager.SetInt(failuresKey, SaveDataManager.GetInt(failuresKey, 0) + 1);
	}

	/// <summary>
	/// The failures on the current level, at most difficultyCap.
	/// </summary>
	public int GetDifficulty()
	{
		int failures = SaveDataManager.GetInt(FAILURES_KEY + MonoSingleton<LevelManager>.Instance.GetLevelNumber(), 0);
		return Mathf.Min(failures, Settings.difficultyCap);
	}

	private void Replenish()
	{
		LivesSettings settings = Settings;
		int lives = SaveDataManager.GetInt(LIVES_KEY, settings.startingLives);
		if (lives >= settings.maxReplenishLives || settings.replenishTime <= 0)
		{
			return;
		}

		long lastTime = SaveDataManager.GetLong(LIFE_TIME_KEY);
		int refills = (int)System.Math.Min((Date.GetEpochTimeMills() - lastTime) / settings.replenishTime, settings.maxReplenishLives - lives);
		if (refills <= 0)
		{
			return;
		}

		SaveDataManager.SetInt(LIVES_KEY, lives + refills);
		SaveDataManager.SetLong(LIFE_TIME_KEY, lastTime + refills * settings.replenishTime);
		for (int i = 0; i < refills; ++i)
		{
			GeneralEvents.SendLifeReplenishedEvent();
		}
	}
}
