/*
 * Fills one leaderboard row from a leaderboard entry and its zero-based rank, then loads the
 * user's profile picture in two asynchronous steps. A Graph API call returns the picture URL, and
 * a coroutine downloads that URL into the RawImage, so the name and score appear before the
 * picture does.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using Core.Utils;
using Facebook.Unity;

public class RankingCell : BaseBehaviour
{
	[SerializeField]
	private Text m_nameField;
	[SerializeField]
	private Text m_score;
	[SerializeField]
	private RawImage m_profilePic;
	[SerializeField]
	private Image m_bg;
	[SerializeField]
	private GameObject m_crown;

	public void Configure(FBLeaderboardData.Data data, int rank)
	{
		m_nameField.text = data.user.name;
		m_score.text = data.score.ToString();
		// The background shows only on even ranks, so rows 0, 2 and 4 get it and 1 and 3 do not,
		// giving alternating stripes.
		m_bg.enabled = rank % 2 == 0;
		// Only rank 0, the first entry, gets the crown.
		m_crown.SetActive(rank == 0);
		// With redirect=false the Graph API answers with JSON holding data.url instead of the
		// image bytes, and ProfilePhotoCallback reads that URL.
		FB.API(data.user.id + "/picture?type=normal&redirect=false", HttpMethod.GET, ProfilePhotoCallback, null);
	}

	private void ProfilePhotoCallback(IGraphResult result)
	{
		// On an error or a cancelled request nothing is fetched and the row keeps its current
		// texture.
		if(string.IsNullOrEmpty(result.Error) && !result.Cancelled)
		{
			IDictionary pictureData = result.ResultDictionary["data"] as IDictionary;
			string url = pictureData["url"] as string;
			StartCoroutine(FetchProfilePic(url));
		}
	}

	private IEnumerator FetchProfilePic(string url)
	{
		WWW www = new WWW(url);
		yield return www;
		// A failed download leaves the picture unset too.
		if(!string.IsNullOrEmpty(www.error))
			yield break;
		m_profilePic.texture = www.texture;
	}
}
