/*
 * Drives the star-rating prompt. A star press lights that many stars. A rating above the server's
 * ratingReviewThreshold switches to review text and its thank-you animation at once. A lower
 * rating shows feedback text and, after SHOW_BUTTON_DELAY seconds, the feedback title and
 * animation. Confirm sends an analytics event and then either opens the review page and unlocks
 * the rate-us dice skin or opens a feedback email, and the widget hides on either path.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using Core.Analytics;
using Core.Utils;
using Core.Localisation;
using UI;

public class RatingWidget : BaseBehaviour
{
	public const string PREFAB_NAME = "RatingWidget";

	private const string ANIM_THANKSFORALLTHESTARS = "ThanksForAllTheStars";
	private const string ANIM_THANKSFORTHERATING = "ThanksForTheRating";
	private const string ANIM_PLEASEGIVEUSFEEDBACK = "PleaseGiveUsFeedback";
	private const string ANIM_RATEUS = "RateUs";

	private const float SHOW_BUTTON_DELAY = 1.5f;

	[SerializeField]
	private Toggle[] m_stars;
	[SerializeField]
	private Text m_title;
	[SerializeField]
	private Text m_confirmText;
	[SerializeField]
	private Text m_actionLaterText;
	[SerializeField]
	private UIAnimator m_animator;

	/// <summary>
	/// Handle to the pending delayed feedback switch, kept so a later star press can cancel it.
	/// </summary>
	private Coroutine m_showButtonsCoroutine;

	private int m_rating;
	private bool m_rated;

	protected override void Awake()
	{
		base.Awake();
		m_title.text = TextManager.Get("RatingWidget.Title");
	}

	public void OnStarPressed(int number)
	{
		// m_rated locks the stars only once a path has finished. During the 1.5 s delay after a
		// low rating the player can still change the rating.
		if(m_rated)
		{
			return;
		}

		var gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

		m_rating = number;

		for(int i = 0; i < m_stars.Length; i++)
		{
			// number is a star count, not an index: pressing 3 turns on toggles 0, 1 and 2 and
			// turns the rest off.
			m_stars[i].isOn = i < m_rating;
		}

		// The test is strictly greater: with a threshold of 3, ratings 4 and 5 take the review
		// path and 3 takes the feedback path.
		if(m_rating > gameSettings.ratingReviewThreshold)
		{
			m_title.text = TextManager.Get("RatingWidget.ReviewTitle");
			m_confirmText.text = TextManager.Get("RatingWidget.Review");
			m_actionLaterText.text = TextManager.Get("RatingWidget.NotNow");

			// Stops a delay left running by an earlier low rating, so its feedback title and
			// animation cannot replace the review ones shown here.
			if(m_showButtonsCoroutine != null)
			{
				StopCoroutine(m_showButtonsCoroutine);
			}

			m_animator.PlayAnimation(ANIM_THANKSFORALLTHESTARS);

			m_rated = true;
		}
		else
		{
			m_confirmText.text = TextManager.Get("RatingWidget.GiveFeedback");
			m_actionLaterText.text = TextManager.Get("RatingWidget.NotNow");

			if(m_showButtonsCoroutine != null)
			{
				StopCoroutine(m_showButtonsCoroutine);
			}

			// The delay restarts on every low press, so the 1.5 s counts from the most recent one.
			m_showButtonsCoroutine = StartCoroutine(ShowButtonsCoroutine());
		}
	}

	private IEnumerator ShowButtonsCoroutine()
	{
		yield return new WaitForSeconds(SHOW_BUTTON_DELAY);

		m_title.text = TextManager.Get("RatingWidget.FeedbackTitle");
		m_animator.PlayAnimation(ANIM_PLEASEGIVEUSFEEDBACK);
		// The stars lock only after the delay has run out.
		m_rated = true;
	}

	public void OnNotNowPressed()
	{
		gameObject.SetActive(false);
		MonoSingleton<RateAppManager>.Instance.SetAppRatedNotNow();
	}

	public void OnConfirmPressed()
	{
		var gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
		Dispatcher.SendEvent("rate_us_pressed", "rating", m_rating.ToString());
		// Same threshold test as OnStarPressed. m_rating starts at 0, so Confirm pressed before
		// any star takes the feedback branch unless the threshold is negative.
		if(m_rating > gameSettings.ratingReviewThreshold)
		{
			MonoSingleton<RateAppManager>.Instance.GoToReviewPage();

			var unlockCondition = MonoSingleton<ThemeManager>.Instance.GetRateUsDiceSkin();

			// The unlock is skipped when the skin is already owned.
			if(!MonoSingleton<ThemeManager>.Instance.HasUnlockedDiceSkin(unlockCondition))
			{
				MonoSingleton<ThemeManager>.Instance.UnlockSkin(unlockCondition);
			}
		}
		else
		{
			LeaveFeedback();
		}

		gameObject.SetActive(false);
	}

	public void LeaveFeedback()
	{
		string id = MonoSingleton<PlayerHandler>.Instance.GetPlayerID();
		string version = TensServer.Instance.AuthDetails.authGameEditionVersion;

		string sendEmailToaddress = Core.Localisation.TextManager.Get("StartScreen.EmailRecipient");
		string otherText = EscapeURL(Core.Localisation.TextManager.Get("StartScreen.EmailSubject"));
		// The body carries the player ID and game edition version so each feedback mail identifies
		// its sender and build.
		string emailBody = EscapeURL("PlayerID: " + id + "\nVersion: " + version);
		string uri = "mailto:" + sendEmailToaddress + "?subject=" + otherText + "&body=" + emailBody;
		Application.OpenURL(uri);
		Dispatcher.SendEvent("email_feedback_clicked");
	}

	string EscapeURL(string url)
	{
	    return WWW.EscapeURL(url).Replace("+", "%20");
	}
}
