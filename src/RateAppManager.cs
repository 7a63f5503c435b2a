/*
 * Keeps rate-prompt state in a JSON file under the persistent data path and decides when the
 * prompt appears. Init loads the file, counts one more session, writes it back and reports that
 * count to MenuObserver. Once game settings arrive, RetrieveSettings registers start-screen
 * interests whose thresholds come from those settings. MenuObserver then calls Notify, and when
 * all three trigger groups are set the rate-app event is sent.
 */
using System.Collections;
using UnityEngine;
using System.IO;
using Core.Utils;
using Core.Debugging;

public class RateAppManager : MonoSingleton<RateAppManager>, MenuObserver.IDelegate
{

	private const string SAVE_FILE = "rate_app_settings.txt";

	/// <summary>
	/// The key named for a positive rating stores m_appRatedNotNow, and Init reads it back into
	/// that same field.
	/// </summary>
	private const string APP_REVIEWED = "APP_REVIEWED";
	private const string APP_RATED_POSITIVE = "APP_RATED_POSITIVE";
	private const string SESSIONS_SINCE_RATING_NOT_NOW_KEY = "SESSIONS_SINCE_RATING_NOT_NOW";

	private const int NUM_INTERESTS = 4;

	private bool m_appReviewed = false;
	private bool m_appRatedNotNow = false;

	/// <summary>
	/// Three flags shared with the interests; the completed-challenge interest reuses
	/// m_triggers[2], so either it or the high-score interest sets the third flag.
	/// </summary>
	private TriggerGroup[] m_triggers = new TriggerGroup[3];
	/// <summary>
	/// Starts high so a first run with no save file counts as long past any not-now; Init raises it
	/// to 1001.
	/// </summary>
	private int m_sessionsSinceRatingNotNow = 1000;

	private class TriggerGroup
	{
		public bool triggered = false;
	}

	#region overrides

	protected override void Init()
	{
		string path = System.IO.Path.Combine(Application.persistentDataPath, SAVE_FILE);

		if (System.IO.File.Exists(path))
		{
			string fileContents = System.IO.File.ReadAllText(path);

			Hashtable table = JSON.JsonDecode(fileContents) as Hashtable;

			// A missing key or a value of another type leaves the field at its current value.
			m_appReviewed = table[APP_REVIEWED] as bool? ?? m_appReviewed;
			m_appRatedNotNow = table[APP_RATED_POSITIVE] as bool? ?? m_appRatedNotNow;
			m_sessionsSinceRatingNotNow = table[SESSIONS_SINCE_RATING_NOT_NOW_KEY] as int? ?? m_sessionsSinceRatingNotNow;

			// On a new version the session count returns to 1000 and the review flag is cleared so
			// the prompt can appear again; the not-now flag is kept.
			if (TensServer.Instance.IsNewVersion)
			{
				m_sessionsSinceRatingNotNow = 1000;
				m_appReviewed = false;
			}
		}

		m_sessionsSinceRatingNotNow++;
		WriteOutSettings();

		MenuObserver.Instance.FireTrigger(MenuObserver.Triggers.SESSIONS_SINCE_RATING_NOT_NOW, m_sessionsSinceRatingNotNow);

	}

	private void WriteOutSettings()
	{
		string path = System.IO.Path.Combine(Application.persistentDataPath, SAVE_FILE);

		Hashtable table = new Hashtable();
		table.Add(APP_REVIEWED, m_appReviewed);
		table.Add(APP_RATED_POSITIVE, m_appRatedNotNow);
		table.Add(SESSIONS_SINCE_RATING_NOT_NOW_KEY, m_sessionsSinceRatingNotNow);

		string jsonString = JSON.JsonEncode(table);

		// Deleting first means AppendText writes into an empty file, so the file holds only the
		// latest JSON.
		if (File.Exists(path))
		{
			File.Delete(path);
		}

		StreamWriter sw = File.AppendText(path);
		sw.Write(jsonString);
		sw.Close();

	}

	protected override void Awake()
	{
		base.Awake();
		TensServerEvents.GameSettingsUpdated += HandleRecievedGameSettings;
		
	}

	private void HandleRecievedGameSettings()
	{
		// Unsubscribing here makes the settings event register interests only once;
		// RetrieveSettings can still be called directly.
		TensServerEvents.GameSettingsUpdated -= HandleRecievedGameSettings;
		RetrieveSettings();
	}

	public void RetrieveSettings()
	{

		// Once reviewed, no interests are registered with MenuObserver.
		if (m_appReviewed == true)
		{
			return;
		}

		TensServerObjects.GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
		MenuObserver.Interest[] interests = new MenuObserver.Interest[NUM_INTERESTS];

		// Fresh groups discard any flags set under an earlier registration.
		for (int i = 0; i < m_triggers.Length; i++)
		{
			m_triggers[i] = new TriggerGroup();
		}

		interests[0] = MenuObserver.GenerateInterest(ScreenID.START_SCREEN, MenuObserver.Triggers.SESSIONS_SINCE_UPDATE, Operator.GREATER, settings.ratingSessionsSinceUpdate, m_triggers[0]);
		interests[1] = MenuObserver.GenerateInterest(ScreenID.START_SCREEN, MenuObserver.Triggers.SESSIONS_SINCE_RATING_NOT_NOW, Operator.GREATER, settings.ratingsessionsSinceNotNow, m_triggers[1]);
		interests[2] = MenuObserver.GenerateInterest(ScreenID.START_SCREEN, MenuObserver.Triggers.TIMES_HIGHSCORE_BEATEN, Operator.GREATER, settings.ratingTimesHighScoreBeaten, m_triggers[2]);
		interests[3] = MenuObserver.GenerateInterest(ScreenID.START_SCREEN, MenuObserver.Triggers.COMPLETED_CHALLENGE, Operator.EQUAL, -1, m_triggers[2]);


		MenuObserver.Observer observer = new MenuObserver.Observer();
		observer.name = this.name;
		observer.interests = interests;
		observer.observerInterface = this;

		MenuObserver.Instance.RegisterInterests(observer);

	}

	#endregion

	public bool IsAppReviewed()
	{
		return m_appReviewed;
	}

	public void SetAppRatedNotNow()
	{
		m_appRatedNotNow = true;
		m_sessionsSinceRatingNotNow = 0;
		WriteOutSettings();
	}

	public void SetAppReviewed()
	{
		m_appReviewed = true;
		WriteOutSettings();
	}

	/// <summary>
	/// Marks the app reviewed before opening the store page, then picks the Android, iOS or general
	/// store URL from game settings by platform.
	/// </summary>
	public void GoToReviewPage()
	{
		SetAppReviewed();

		TensServerObjects.GameSettings settings = GameSettingsManager.Instance.GetGameSettings();

		if (Application.platform == RuntimePlatform.Android)
		{
			Application.OpenURL(settings.appstoreAndroidURL);
		}
		else if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			Application.OpenURL(settings.appstoreIOSURL);
		}
		else
		{
			Application.OpenURL(settings.appstoreURL);
		}

	}

	#region observer

	public void PopupClosed(int buttonIndex)
	{
		WriteOutSettings();
	}

	public void Notify(System.Object data)
	{
		bool os = false;

		if (data != null)
		{
			(data as TriggerGroup).triggered = true;
		}

		bool hasBeaten = true;
		
		// The prompt needs all three flags; e.g. with groups 0 and 1 set but 2 unset, nothing
		// happens until a later Notify sets group 2.
		for (int i = 0; i < m_triggers.Length; i++)
		{
			if (m_triggers[i].triggered == false)
			{
				hasBeaten = false;
			}
		}

		if (hasBeaten)
		{
			Debugger.Log("rate app triggered", 27);
			os = true;
		}

		

		if (os == true)
		{
			GeneralEvents.SendShowRateAppEvent();

			// Clearing every flag means all three conditions must be met again before the next
			// prompt.
			for (int i = 0; i < m_triggers.Length; i++)
			{
				for (int j = 0; j < m_triggers.Length; j++)
				{
					m_triggers[i].triggered = false;
				}

			}
		}
	}

	#endregion
}
