/*
 * Extends the shared save-data manager with this game's keys and with its merge of server data
 * into local data. For whole-game high scores, games played, unlocked levels and each unlocked
 * level's stars and score, a server value replaces the local one only when it is larger. A rise in
 * the overall high score is posted to the Facebook leaderboard when logged in and announced
 * through HighScoreUpdated.
 */
using Core.Utils;
using System.Collections;
using Core.Facebook;
using Evrario.Utils;

public class TensSaveManager : EvrarioSaveDataManager
{

	/// <summary>
	/// Hides the base Instance with one typed as this class.
	/// </summary>
	public new static TensSaveManager Instance
	{
		get
		{
			return GetTypedInstance<TensSaveManager>();
		}
	}

	#region keys

	public const string TRAY_PREFS_KEY = "tray_state_";
	public const string GRID_STATE_PREFS_KEY = "grid_state";
	public const string UNDO_KEY = "current_undo";
	public const string GAME_IN_PROGRESS_KEY = "game_in_progress_key";

	public const string LEVEL_UNLOCKED_KEY = "level_unlocked";
	public const string LEVEL_PLAYED_KEY = "level_played";

	public const string FTUE_COMPLETED_KEY = "ftue_completed";

	public const string GAMES_PLAYED_KEY = "games_played";
	public const string HIGHSCORE_KEY = "highscore";
	public const string MAXSTARS_KEY = "maxStars";
	public const string SCORE_BAR_PREFS_KEY = "temp_score";
	public const string TIME_STAMP_STARTED_KEY = "time_stamp_started";
	public const string GAME_TIME_KEY = "game_time";
	public const string TIMES_BEATEN_KEY = "times_beaten_highscore";

	public const string SAVE_VERSION_KEY = "save_version";

	public const string SELECTED_SKIN_KEY = "selected_skin";
	public const string UNLOCKED_SKIN_KEY = "unlocked_skin";

	public const string SELECTED_THEME_KEY = "selected_theme";

	public const string FIRST_UNDO_KEY = "first_undo";

	public const string VIDEO_OFFERED_KEY = "video_offered";


	#endregion

	#region event

	public delegate void HighScoreUpdateDelegate(int score);
	public static event HighScoreUpdateDelegate HighScoreUpdated;

	/// <summary>
	/// With no subscribers the event is null and nothing is raised.
	/// </summary>
	public static void SendHihgScoreUpdatedEvent(int score)
	{
		if (HighScoreUpdated != null)
		{
			HighScoreUpdated(score);
		}
	}

	#endregion

	protected override void CompareWithLocalData(Hashtable serverData)
	{
		base.CompareWithLocalData(serverData);

		// High-score keys with suffixes -1 and -2; only -1 posts the score and raises the event.
		CompareKeysGreater(serverData, HIGHSCORE_KEY, "-1");
		CompareKeysGreater(serverData, HIGHSCORE_KEY, "-2");
		CompareKeysGreater(serverData, GAMES_PLAYED_KEY);

		LevelsPoints(serverData);

	}

	/// <summary>
	/// Builds the key by appending the suffix, e.g. highscore plus 3 gives highscore3, and unboxes
	/// both values as int; an equal or lower server value leaves local data untouched.
	/// </summary>
	private void CompareKeysGreater(Hashtable serverData, string param, string append = "")
	{
		string key1 = param + append;

		if (serverData.ContainsKey(key1) && (int)serverData[key1] > (int)m_data[key1])
		{
			m_data[key1] = serverData[key1];
			if (param == HIGHSCORE_KEY && append == "-1")
			{
				int newScore = (int)m_data[key1];

				if (FacebookHelper.IsLoggedIn())
				{
					FacebookHelper.PostLeaderboardScore(newScore, null);
				}

				SendHihgScoreUpdatedEvent(newScore);
			}

		}
	}

	private void LevelsPoints(Hashtable serverData)
	{

		// The unlocked-level count is merged before that count is read for the loop below.
		CompareKeysGreater(serverData, LEVEL_UNLOCKED_KEY);

		int count = TensSaveManager.GetInt(LEVEL_UNLOCKED_KEY, 0);
		// Per-level star and score keys use the level index as suffix, for levels 0 up to the
		// unlocked count minus one.
		for (int i = 0; i < count; i++)
		{
			CompareKeysGreater(serverData, MAXSTARS_KEY, i.ToString());
			CompareKeysGreater(serverData, HIGHSCORE_KEY, i.ToString());
		}

	}

	private void GetGameWithHighestScore(Hashtable serverData)
	{
		string key = TensSaveManager.SCORE_BAR_PREFS_KEY + "-1";

		if ((int)serverData[key] > (int)m_data[key])
		{

		}

	}
}
