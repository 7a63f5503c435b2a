using UnityEngine;
using UnityEngine.UI;
using Core.Utils;
using UI;

/// <summary>
/// Shows the number of lives, or the countdown to the next life when none are left.
/// </summary>
public class LivesReadout : BaseBehaviour
{
    private const float START_POS = -90f;

    [SerializeField]
    private Text m_livesText;
    [SerializeField]
    private RectTransform m_fill;
    [SerializeField]
    private Text m_hours;
    [SerializeField]
    private Text m_minutes;
    [SerializeField]
    private Text m_seconds;

    //
    //
    // SETUP
    //
    //
    protected override void Awake()
    {
        base.Awake();
        // Subscribed in Awake and removed in OnDestroy so a disabled readout still follows
        // replenish events.
        GeneralEvents.LifeReplenished += HandleLifeReplenished;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        GeneralEvents.LifeReplenished -= HandleLifeReplenished;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if(m_livesText != null)
            m_livesText.text = MonoSingleton<LivesManager>.Instance.GetNumLives().ToString();
    }

    //
    //
    // UPDATE
    //
    //

    private void HandleLifeReplenished()
    {
        if(m_livesText != null)
            m_livesText.text = MonoSingleton<LivesManager>.Instance.GetNumLives().ToString();
    }

    protected override void Update()
    {
        base.Update();

        TensServerObjects.GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        long timeTillNextLife = MonoSingleton<LivesManager>.Instance.GetTimeMillUntilNextLife();
        
        // find the percentage between 0 and lives time for the fill
        if (MonoSingleton<LivesManager>.Instance.GetNumLives() > 0)
        {// if we have lives, set the fill to full
            m_fill.localPosition = Vector3.zero;
        }
        else
        {// if we have no lives set the fill as a percentage
            // Ratio of time remaining to the full refill time; it falls from 1 toward 0 as the
            // next life gets closer.
            float percentageComplete = (float)timeTillNextLife / (float)gameSettings.livesSettings.replenishTime;

            // At ratio 1 the fill sits 90 units down; at 0 it reaches the full position.
            m_fill.localPosition = new Vector3(0, START_POS * percentageComplete, 0);
        }


        // if we dont have any lives, update the text to show the time until next life
        if (MonoSingleton<LivesManager>.Instance.GetNumLives() == 0)
        {
            // Splits milliseconds into parts, e.g. 3,725,000 ms gives 1 h, 2 min, 5 s.
            int hours = (int)(timeTillNextLife / 3600000L);
            int minutes = (int)((timeTillNextLife - hours * 3600000L) / 60000L);
            int seconds = (int)((timeTillNextLife - hours * 3600000L - minutes * 60000L) / 1000L);

            
            // The compact layout shows only minutes and seconds, so any hours are not shown there.
            if(m_livesText != null)
                m_livesText.text = minutes.ToString("00") + ":" + seconds.ToString("00");
            else
            {
                // set the time text for the number of hours left until the next life
                m_hours.text = hours.ToString();
                m_minutes.text = minutes.ToString();
                m_seconds.text = seconds.ToString("00");
            }
        }
    }

}
