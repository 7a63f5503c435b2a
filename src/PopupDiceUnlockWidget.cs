/*
 * Shows a list of unlocked dice skins one at a time. Configure starts at the first skin. Each
 * close, from a button or from the system back event while enabled, advances to the next skin
 * until the list runs out and the popup hides.
 */
using Core.Analytics;
using Core.Localisation;
using Core.Utils;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PopupDiceUnlockWidget : MonoBehaviour
{
    [SerializeField]
    private Text m_diceName;
    [SerializeField]
    private Image m_diceImage;
    [SerializeField]
    private UI.UIAnimator m_anim;


    private const string ANIM_DICEUNLOCKED = "DiceUnlocked";

    private List<ShopDiceSkin> m_skins;

    private int currentIndex;

    private void OnEnable()
    {
        GeneralEvents.SystemBackPressed += ClosePopup;
    }

    private void OnDisable()
    {
        GeneralEvents.SystemBackPressed -= ClosePopup;
    }

    //
    // SETUP
    //

    public void Configure(List<ShopDiceSkin> skins)
    {
        currentIndex = 0;

        m_skins = skins;

        // The list must hold at least one skin, since index 0 is read directly.
        ShowSkin(0);
    }

    private void ShowSkin(int i)
    {
        ShopDiceSkin skin = m_skins[i];

        // Free skins share one localised title instead of using their own.
        if (skin.isFree)
            m_diceName.text = TextManager.Get("ShopScreen.FreeDiceTitle");
        else
            m_diceName.text = TextManager.Get(skin.defaultTitle);

        m_diceImage.sprite = skin.sprite;

        m_anim.PlayAnimation(ANIM_DICEUNLOCKED);

        MonoSingleton<AudioManager>.Instance.PlayAudioClip("YouWin");
    }

    //
    //
    // BUTTON PRESSES
    //

    public void ClosePopup()
    {
        currentIndex++;

        // With three skins, the first two closes show skins 1 and 2, and the third close hides the
        // popup.
        if (currentIndex < m_skins.Count)
            ShowSkin(currentIndex);
        else
        {
            MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
            gameObject.SetActive(false);
        }
    }
}
