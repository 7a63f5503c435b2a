/*
 * Shows the running total of one row or column of grid pieces and reacts when it changes.
 * Configure supplies the axis and the first piece, and each GridHasChanged event sums from that
 * piece and animates the displayed number up or down. A total of exactly 10 starts
 * MarkDiceForDestruction, which plays the line's pieces. FinishedAnimations then broadcasts
 * another grid change so all totals are recomputed. Static fields are shared by every counter: an
 * ActivateBomb event arms all of them, and the first one clicked plays its line's pieces.
 */
using Core.Debugging;
using Core.Utils;
using UnityEngine.UI;
using UnityEngine;
using System.Collections;

public class Counter : BaseBehaviour
{
	/// <summary>
	/// Animation names passed to the UIAnimator; BombIn is also compared with GetCurrentAnim when a
	/// grid change leaves the total unchanged.
	/// </summary>
	private const string ANIM_INCREMENTUP = "IncrementUp";
	private const string ANIM_INCREMENTDOWN = "IncrementDown";
	private const string ANIM_TENMADE = "TenMade";
	private const string ANIM_BUBBLEIN = "BubbleIn";
	private const string ANIM_BOMBIN = "BombIn";
	private const string ANIM_BOMBACTIVATE= "BombActivate";

	public enum Axis
	{
		ROW,
		COLUMN
	}

	[SerializeField]
	private Text m_total;	// The final total text
	[SerializeField]
	private Text m_upTotal;	// Intermediary text for incrementing
	[SerializeField]
	private Text m_downTotal;	// Intermediary text for decrementing
	[SerializeField]
	private Image m_bubble;
	[SerializeField]
	private Image m_triangle;
	[SerializeField]
	private float m_delayForExplosion = 0.2f;
	[SerializeField]
	private BubbleColours m_colours;

	/// <summary>
	/// Chooses how totals are read from m_firstPiece: ROW sums LEFT and COLUMN sums DOWN, and the
	/// same directions are used when a bomb is clicked.
	/// </summary>
	private Counter.Axis m_direction;
	private GridPiece m_firstPiece;
	private UI.UIAnimator m_animator;
	/// <summary>
	/// Last shown total; compared with the new total to pick the up or down animation, and used by
	/// FinishedScroll for the text and colour.
	/// </summary>
	private int m_previousTotal = 0;

	/// <summary>
	/// Frame on which a ten was last found, so the other counters handling the same broadcast on
	/// that frame are not blocked by the raised s_animating.
	/// </summary>
	private static int s_frameAnimationStarted = 0;
	/// <summary>
	/// Shared count of line animations in progress, raised by MarkDiceForDestruction and bomb
	/// clicks and lowered only by FinishedAnimations.
	/// </summary>
	private static int s_animating = 0;

	/// <summary>
	/// Shared by every counter: set by ActivateBomb, cleared by a click, any grid change or a
	/// restart.
	/// </summary>
	private static bool s_bombActive = false;

	public static bool IsAnimating()
	{
		return s_animating == 0 ? false : true;
	}

	public void Configure(Axis direction, GridPiece firstPiece)
	{
		m_colours = MonoSingleton<ThemeManager>.Instance.GetBubbleColours();

		m_direction = direction;
		m_firstPiece = firstPiece;
	}

	protected override void Awake()
	{
		base.Awake();

		// Resets the static count so a value left by earlier counters cannot block grid updates.
		s_animating = 0;

		m_animator = GetComponent<UI.UIAnimator>();
		GameplayEvents.GridHasChanged += HandleGridHasChanged;
		GameplayEvents.Restart += Restart;

		GameplayEvents.ActivateBomb += HandleActivateBomb;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		GameplayEvents.GridHasChanged -= HandleGridHasChanged;
		GameplayEvents.Restart -= Restart;

		GameplayEvents.ActivateBomb -= HandleActivateBomb;
    }

	protected override void Start()
	{
		base.Start();

		// Shows the starting total of 0 and its colour before any grid change arrives.
		FinishedScroll();

		s_bombActive = false;
	}

	private void Restart()
	{
		m_total.text = "0";
		s_bombActive = false;
    }

	public void OnClicked()
	{
		// Acts only with a bomb armed and nothing animating; clearing the flag first stops another
		// counter acting on the same bomb.
		if(s_bombActive && s_animating == 0)
		{
			s_bombActive = false;
			// Balanced by FinishedAnimations, which the pieces call when their destroying pass
			// ends.
			++s_animating;

			GameplayEvents.SendTurnStartEvent();

			MonoSingleton<AudioManager>.Instance.PlayAudioClip("ContinueBombFuseLoopV01");

			// After the fuse animation, the line is played from the first piece in the same
			// direction GetTotal reads it, with destroy set.
			switch (m_direction)
			{
				case Axis.COLUMN:
					m_animator.PlayAnimation(ANIM_BOMBACTIVATE, () =>
				    {
					    MonoSingleton<AudioManager>.Instance.StopSoundEffect();
					    MonoSingleton<AudioManager>.Instance.PlayAudioClip("ContinueBombBomb");

					    m_firstPiece.PlayAnimations(GridPiece.Direction.DOWN, FinishedAnimations, true);
				    });
					break;
				case Axis.ROW:
					m_animator.PlayAnimation(ANIM_BOMBACTIVATE, () =>
		            {
						MonoSingleton<AudioManager>.Instance.StopSoundEffect();
						MonoSingleton<AudioManager>.Instance.PlayAudioClip("ContinueBombBomb");

				        m_firstPiece.PlayAnimations(GridPiece.Direction.LEFT, FinishedAnimations, true);
			        });
					break;
			}
		}
	}

	public static bool IsBombAnimating()
	{
		return s_bombActive;
    }

	private void HandleActivateBomb()
	{
		s_bombActive = true;
		m_animator.PlayAnimation(ANIM_BOMBIN);
		SetColour(m_colours.colours[4]);
    }

	private void HandleGridHasChanged()
	{
		// Ignores changes while a line animates, except on the frame the ten was found, so every
		// counter still handles that broadcast.
		if(IsAnimating() && Time.frameCount != s_frameAnimationStarted)
			return;

		int total = 0;

		// Any grid change disarms a pending bomb.
		s_bombActive = false;

		switch(m_direction)
		{
			case Axis.ROW:
				total = m_firstPiece.GetTotal(GridPiece.Direction.LEFT);
				break;
			case Axis.COLUMN:
				total = m_firstPiece.GetTotal(GridPiece.Direction.DOWN);
				break;
		}

		// Only exactly 10 triggers: a line of 4 and 6 clears, but 4, 6 and 1 (11) does not.
		// Nothing is triggered while FTUE freezes gameplay.
		if(total == 10 && !FTUE.FreezeGameplay())
		{
			MonoSingleton<AudioManager>.Instance.PlayAudioClip("TenMadePhase1");
			StartCoroutine(MarkDiceForDestruction());
			// StartCoroutine has already raised s_animating before its first yield, so the frame
			// is stamped after the count is up.
			s_frameAnimationStarted = Time.frameCount;
			
			GameplayEvents.SendTenMadeEvent();
		}

		// The intermediate text carries the new value during the animation; FinishedScroll then
		// writes it to m_total.
		if(total > m_previousTotal)
		{
			m_upTotal.text = total.ToString();
			m_animator.PlayAnimation(ANIM_INCREMENTUP);
		}
		else if(total < m_previousTotal)
		{
			m_downTotal.text = total.ToString();
			m_animator.PlayAnimation(ANIM_INCREMENTDOWN);
		}
		else
		{

			// Unchanged total: if the bomb-in animation is still showing, return to the normal
			// bubble, since the bomb was just disarmed.
			if(m_animator.GetCurrentAnim() == ANIM_BOMBIN)
				m_animator.PlayAnimation(ANIM_BUBBLEIN);
		}

		m_previousTotal = total;

		FinishedScroll();
	}

	private void FinishedScroll()
	{
		m_total.text = m_previousTotal.ToString();

		// m_colours comes from Configure or the inspector; without it only the text is updated.
		if(m_colours == null)
			return;

		// Colour bands: 0 to 5 use index 0, 6 to 10 index 1, 11 to 13 index 2, 14 and above index
		// 3; for example, 12 uses index 2. Index 4 is used only by HandleActivateBomb.
		if(m_previousTotal <= 5)
		{
			SetColour(m_colours.colours[0]);
		}
		else if(m_previousTotal < 11)
		{
			SetColour(m_colours.colours[1]);
		}
		else if(m_previousTotal < 14)
		{
			SetColour(m_colours.colours[2]);
		}
		else
		{
			SetColour(m_colours.colours[3]);
		}
	}

	private void SetColour(Color color)
	{
		m_bubble.color = color;
		m_triangle.color = color;
    }

	private IEnumerator MarkDiceForDestruction()
	{
		// Raised before the first yield so IsAnimating is already true on the frame the ten is
		// found.
		++s_animating;

		yield return null;

		GridPiece piece = null;
		
		// Starts at the far end of the line and plays back toward the counter: a non-destroying
		// pass first, then after m_delayForExplosion a destroying pass whose end calls
		// FinishedAnimations.
		switch(m_direction)
		{
			case Axis.ROW:
				piece = m_firstPiece.GetLastPiece(GridPiece.Direction.LEFT);
				piece.PlayAnimations(GridPiece.Direction.RIGHT,null,false);
				MonoSingleton<AudioManager>.Instance.PlayAudioClip("TenMadePhase2");
				yield return new WaitForSeconds(m_delayForExplosion);
				piece.PlayAnimations(GridPiece.Direction.RIGHT, FinishedAnimations, true);
				break;
			case Axis.COLUMN:
				piece = m_firstPiece.GetLastPiece(GridPiece.Direction.DOWN);
				piece.PlayAnimations(GridPiece.Direction.UP, null, false);
				MonoSingleton<AudioManager>.Instance.PlayAudioClip("TenMadePhase2");

				yield return new WaitForSeconds(m_delayForExplosion);
				piece.PlayAnimations(GridPiece.Direction.UP, FinishedAnimations, true);
				break;
		}
	}

	private void FinishedAnimations()
	{
		// Frees the animation slot, then rebroadcasts so every counter recomputes its total once
		// the pieces have played.
		--s_animating;

		GameplayEvents.SendGridHasChangedEvent();
    }
}
