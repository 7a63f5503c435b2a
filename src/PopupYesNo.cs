/*
 * Yes/no dialog. ShowPopup loads the prefab from Resources, puts it on top of its parent's
 * children, and passes the texts and callback to Init. Each button reports YES (0) or NO (1)
 * through the callback and then closes the dialog.
 */
using Core.Utils;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class PopupYesNo : BaseBehaviour
{
    #region Constants

    public const int YES = 0;
    public const int NO = 1;

    private const string ANIM_INTRO = "Intro";
    private const string ANIM_OUTRO = "Outro";

    public const string PREFAB_NAME = "Prefabs/PopupYesNo";

	#endregion

	#region Member Variables

	[SerializeField]
    private Text m_title;
    [SerializeField]
    private Text m_body;

    private System.Action<int> m_callback;

    #endregion

    //
    //
    // SETUP
    //
    //
    public static void ShowPopup(string title, string body, System.Action<int> callback, Transform parent)
    {
        GameObject prefab = Resources.Load(PREFAB_NAME) as GameObject;
        GameObject popup = Instantiate(prefab, parent);
        popup.transform.SetAsLastSibling();
        PopupYesNo popupYesNo = popup.GetComponent<PopupYesNo>();

        popupYesNo.Init(title, body, callback);
    }

    public void Init(string title, string body, System.Action<int> callback)
    {
        m_title.text = title;
        m_body.text = body;
        m_callback = callback;
    }

    //
    //
    // INTERFACE
    //
    //
    public void PressedYes()
    {
        // The callback runs before the close starts, and it must be non-null because it is invoked
        // directly.
        m_callback(YES);
        Close();
    }

    public void PressedNo()
    {
        m_callback(NO);
        Close();
    }

    private void Close()
    {
        UIAnimator uiAnimator = GetComponent<UIAnimator>();

        // With a UIAnimator, the dialog is destroyed only once the outro finishes; without one, it
        // is destroyed at once.
        if (uiAnimator != null)
        {
            uiAnimator.PlayAnimation(ANIM_OUTRO, () =>
            {
                Destroy(gameObject);
            });
        }
        else
        {
            Destroy(gameObject);
        }
    }

}
