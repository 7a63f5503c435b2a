/*
 * Reference-counted loading spinner. RequestSent adds to a pending count and restarts a timer, and
 * Update shows the object only once the timer passes the show delay. RequestReceived counts down
 * and hides everything when the count reaches zero. Awake hides the object, so it starts
 * invisible.
 */
using Core.Utils;
using UI;
using UnityEngine;

public class LoadingSpinnerWidget : BaseBehaviour
{
    #region Constants

    public const string PREFAB_NAME = "Prefabs/LoadingSpinnerWidget";

    private const string ANIM_TICKRIPPLE = "TickRipple";
    private const string ANIM_STARTSTATE = "StartState";

	#endregion

	#region Member Variables

	private UIAnimator m_uiAnimator;

    private float m_timer = 0;
    private int m_numRequests = 0;
    private bool m_requestSent = false;
    private bool m_active = false;

    //
    // PROPERTIES
    //

    [SerializeField]
    private float m_delayShowBy = 0.2f;

    #endregion

    //
    //
    // SETUP
    //
    //
    public LoadingSpinnerWidget()
    {
    }

    public void SetDelay(float delay)
    {
        m_delayShowBy = delay;
    }

    /// <summary>
    /// The timer stops growing once the spinner shows, because Update counts only while waiting to
    /// show.
    /// </summary>
    public float GetTimeActive()
    {
        return m_timer;
    }

    protected override void Awake()
    {
        base.Awake();

        m_uiAnimator = GetComponent<UIAnimator>();

        gameObject.SetActive(false);
    }

    //
    //
    // UPDATE
    //
    //

    protected override void Update()
    {
        // The timer restarts on each RequestSent, so a new request postpones showing. With the 0.2
        // s default and 16 ms frames, the spinner appears on the thirteenth frame, at 0.208 s.
        if(m_requestSent)
        {
            m_timer += Time.deltaTime;
            if(m_timer > m_delayShowBy)
            {
                m_requestSent = false;
                m_active = true;
                gameObject.SetActive(true);
            }
        }
    }


    //
    //
    // PUBLIC INTERFACE
    //
    //

    public void Clear()
    {
        m_numRequests = 0;
        RemoveSpinner();
    }

    public void RequestSent(int numRequestsSent = 1)
    {
        m_numRequests += numRequestsSent;
        m_timer = 0;
        if (m_numRequests > 0)
        {
            m_uiAnimator.PlayAnimation(ANIM_TICKRIPPLE);
            m_requestSent = true;
        }
    }

    public bool RequestReceived(bool forceNegativeValues = false)
    {
        // Without forcing, a zero count stays at zero. Forcing can drive the count below zero; the
        // result is then false and the spinner is not removed.
        if (m_numRequests > 0 || forceNegativeValues)
        {
            m_numRequests--;

            if (m_numRequests == 0)
                RemoveSpinner();
        }
        return m_numRequests == 0;
    }

    public void RemoveSpinner(bool fade = false)
    {
        m_numRequests = 0;
        m_timer = 0;
        m_requestSent = false;
        m_active = false;
        gameObject.SetActive(false);
    }

    public bool IsActive()
    {
        return m_active;
    }
}
