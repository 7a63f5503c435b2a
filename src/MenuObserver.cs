using System.Collections.Generic;
using Core.Utils;
using UnityEngine;

public enum Operator
{
	EQUAL,
	GREATER
}

/// <summary>
/// Observers register interests in triggers the game fires with a value; an interest whose
/// operator and value the fired value meets notifies its observer with the interest's data. The
/// last value of each trigger is kept, so interests registered later still hear earlier fires.
/// An interest met while its screen is not showing waits until that screen shows.
/// </summary>
public class MenuObserver : MonoSingleton<MenuObserver>
{
	private const string SESSIONS_SINCE_UPDATE_KEY = "sessions_since_update";

	public enum Triggers
	{
		SESSIONS_SINCE_UPDATE,
		SESSIONS_SINCE_RATING_NOT_NOW,
		TIMES_HIGHSCORE_BEATEN,
		COMPLETED_CHALLENGE
	}

	public interface IDelegate
	{
		void Notify(System.Object data);
	}

	public class Interest
	{
		public ScreenID screen;
		public Triggers trigger;
		public Operator op;
		public int value;
		public System.Object data;
	}

	public class Observer
	{
		public string name;
		public Interest[] interests;
		public IDelegate observerInterface;
	}

	private List<Observer> m_observers = new List<Observer>();
	private Dictionary<Triggers, int> m_lastValues = new Dictionary<Triggers, int>();
	private List<KeyValuePair<Observer, Interest>> m_waiting = new List<KeyValuePair<Observer, Interest>>();

	/// <summary>
	/// Each start counts as a session; the count starts again with a new build.
	/// </summary>
	protected override void Init()
	{
		int sessions = TensServer.Instance.IsNewVersion ? 1 : PlayerPrefs.GetInt(SESSIONS_SINCE_UPDATE_KEY, 0) + 1;
		PlayerPrefs.SetInt(SESSIONS_SINCE_UPDATE_KEY, sessions);
		FireTrigger(Triggers.SESSIONS_SINCE_UPDATE, sessions);
	}

	public static Interest GenerateInterest(ScreenID screen, Triggers trigger, Operator op, int value, System.Object data)
	{
		return new Interest { screen = screen, trigger = trigger, op = op, value = value, data = data };
	}

	/// <summary>
	/// Replaces any observer of the same name and checks its interests against the triggers
	/// already fired.
	/// </summary>
	public void RegisterInterests(Observer observer)
	{
		m_observers.RemoveAll(other => other.name == observer.name);
		m_waiting.RemoveAll(waiting => waiting.Key.name == observer.name);
		m_observers.Add(observer);

		foreach (KeyValuePair<Triggers, int> fired in new List<KeyValuePair<Triggers, int>>(m_lastValues))
		{
			Notify(observer, fired.Key, fired.Value);
		}
	}

	public void FireTrigger(Triggers trigger, int value = -1)
	{
		m_lastValues[trigger] = value;

		foreach (Observer observer in m_observers.ToArray())
		{
			Notify(observer, trigger, value);
		}
	}

	private void Notify(Observer observer, Triggers trigger, int value)
	{
		foreach (Interest interest in observer.interests)
		{
			bool met = interest.op == Operator.EQUAL ? value == interest.value : value > interest.value;
			if (interest.trigger == trigger && met)
			{
				m_waiting.Add(new KeyValuePair<Observer, Interest>(observer, interest));
			}
		}
		NotifyShowing();
	}

	protected override void Update()
	{
		base.Update();
		NotifyShowing();
	}

	private void NotifyShowing()
	{
		foreach (KeyValuePair<Observer, Interest> waiting in m_waiting.ToArray())
		{
			if (IsShowing(waiting.Value.screen) && m_waiting.Remove(waiting))
			{
				waiting.Key.observerInterface.Notify(waiting.Value.data);
			}
		}
	}

	private static bool IsShowing(ScreenID screen)
	{
		return screen == ScreenID.START_SCREEN && UI.ScreenManager.Instance.GetCurrentScreen() is StartScreen;
	}
}
