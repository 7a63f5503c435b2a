/*
 * Share popup for a scored moment. ShowPopup instantiates the given model under a parent,
 * remembers it for HidePopup, and fills in the grid image and score. Pressing share captures the
 * share area once at the end of a frame, caches that texture and posts it with the configured
 * link. Pressing outside plays the outro and then destroys the popup.
 */
using Core.Analytics;
using Core.Utils;
using System.Collections;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class PopupShareMoment : BaseBehaviour
{
    #region Constants

    public const string PREFAB_NAME = "Prefabs/PopUpShareMoment";

    private const string ANIM_INTRO = "Intro";
    private const string ANIM_OUTRO = "Outro";

    #endregion

    #region Member Variables

    [SerializeField]
    private Text m_scoreText;
    [SerializeField]
    private RawImage m_gridImage;
    [SerializeField]
    private GameObject m_shareObject;
    private Texture2D m_texture;

    private UIAnimator m_uiAnimator;

    private int m_score;

    /// <summary>
    /// Holds only the most recent popup from ShowPopup, so HidePopup removes that one alone. After
    /// an outro destroys it, Unity's null comparison treats this reference as null.
    /// </summary>
    private static GameObject s_gameObject;

    #endregion

    //
    //
    // SETUP
    //
    //
    protected override void Awake()
    {
        base.Awake();

        m_uiAnimator = GetComponent<UIAnimator>();
    }

    private void Initialize(Texture2D gridImage, int score)
    {
        m_score = score;
        m_gridImage.texture = gridImage;
        m_scoreText.text = m_score.ToString();


        m_uiAnimator.PlayAnimation(ANIM_INTRO);

    }

    //
    //
    // OUTCOME
    //
    //

    private void TakeShotAndShare()
    {
        // The first share takes the snapshot and shares from its callback; later presses reuse the
        // cached texture.
        if (m_texture == null)
        {
            StartCoroutine(OnPostRenderSnapShot());
        }
        else
        {
            Share();
        }
    }

    private void Share()
    {
        TensServerObjects.GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();
        string link = gameSettings.shareLink;

        // An empty or missing link from the settings falls back to a fixed default.
        if (string.IsNullOrEmpty(link))
        {
            link = "http://share.example/app";
        }

        NativeShare.PostImage(link, m_texture);

        Dispatcher.SendEvent("moment_shared", "score", m_score);

    }

    private IEnumerator OnPostRenderSnapShot()
    {
        // Waiting for the end of the frame lets the canvas finish rendering before it is captured.
        yield return new WaitForEndOfFrame();

        RectTransform rectT = (RectTransform)m_shareObject.transform;

        SnapShot.TakeCanvasSnapshot(rectT, (Texture2D texture2d) =>
        {
            m_texture = texture2d;
            Share();
        });

    }

    //
    //
    // PUBLIC INTERFACE
    //
    //

    public static void ShowPopup(Texture2D gridImage, int score, Transform parent, GameObject model)
    {
        GameObject gameObject = Instantiate(model, parent);
        gameObject.transform.SetAsLastSibling();

        s_gameObject = gameObject;

        PopupShareMoment popupShareMoment = gameObject.GetComponent<PopupShareMoment>();

        popupShareMoment.Initialize(gridImage, score);
    }

    public static void HidePopup()
    {
        if(s_gameObject != null)
        {
            Destroy(s_gameObject);
            s_gameObject = null;
        }
    }

    //
    //
    // INTERACTION
    //
    //
    public void PressedShare()
    {
        TakeShotAndShare();
    }

    public void PressedOutSide()
    {


        m_uiAnimator.PlayAnimation(ANIM_OUTRO, () =>
        {
            Destroy(gameObject);
        });
    }
}
