/*
 * Runs the leaderboard screen. FetchData asks FacebookHelper for leaderboard JSON, GotLeaderboard
 * parses it into FBLeaderboardData and lays out one RankingCell per entry under the scroll
 * content, and either back route hides the widget. The cells live on in m_cells between fetches,
 * so a refresh reconfigures rows in place instead of rebuilding the whole list.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using Core.Utils;
using Core.Facebook;
using Core.Analytics;
using Core.Localisation;

public class RankingWidget : BaseBehaviour 
{
	[SerializeField]
	private RankingCell m_cellPrefab;
	[SerializeField]
	private RectTransform m_scrollTransform;

	/// <summary>
	/// Cell at index i always shows entry i, and the list holds exactly one cell per entry after
	/// each successful parse.
	/// </summary>
	private List<RankingCell> m_cells = new List<RankingCell>();

	protected override void OnEnable()
	{
		base.OnEnable();
		// The handler is subscribed only while the widget is enabled, and OnDisable removes it, so
		// a hidden widget ignores the system back button.
		GeneralEvents.SystemBackPressed += OnSystemBackButtonPressed;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		GeneralEvents.SystemBackPressed -= OnSystemBackButtonPressed;
	}

	private void OnSystemBackButtonPressed()
	{
		OnBackClicked();
	}

	public void FetchData()
	{
		FacebookHelper.GetLeaderboard(GotLeaderboard, GetLeaderboardError);
	}

	private void GotLeaderboard(string result)
	{
		FBLeaderboardData leaderboardData = JsonUtility.FromJson<FBLeaderboardData>(result);
		// A null parse result leaves the existing cells exactly as they were.
		if(leaderboardData != null)
		{
			for(int a = 0 ; a < leaderboardData.data.Length ; a++)
			{
				RankingCell cell = null;
				// Existing cells are reused by index and new ones are added only when the list
				// grows.
				if(m_cells.Count > a)
				{
					cell = m_cells[a];
				}
				else
				{
					cell = GameObject.Instantiate<RankingCell>(m_cellPrefab);
					// Passing false keeps the prefab's local position, scale and rotation under
					// the scroll content instead of preserving its world placement.
					cell.transform.SetParent(m_scrollTransform, false);
					m_cells.Add(cell);
				}

				// The loop index doubles as the rank, so the first entry is rank 0 and gets the
				// crown.
				cell.Configure(leaderboardData.data[a], a);
			}

			// Cells left over from a longer earlier result go.
			for(int a = m_cells.Count - 1 ; a >= leaderboardData.data.Length ; a--)
			{
				Destroy(m_cells[a].gameObject);
				m_cells.RemoveAt(a);
			}
		}
	}

	private void GetLeaderboardError()
	{

	}

	public void OnBackClicked()
	{
		MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonNegative");
		// Deactivating also runs OnDisable, which unsubscribes from the system back event.
		gameObject.SetActive(false);
	}

	public void PlayAudioClip(string name)
	{
		MonoSingleton<AudioManager>.Instance.PlayAudioClip(name);
	}
}
