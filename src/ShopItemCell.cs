/*
 * Shows one dice skin in the shop. Configure reads the skin's unlock and equip state from
 * ThemeManager, decides whether the skin is a store product, and picks a title. It then fills the
 * status text and plays an animation through the locked or the unlocked branch. OnClick sends the
 * skin and its index back through the callback given to Configure, and does nothing before
 * Configure has supplied one.
 */
using UnityEngine;
using UnityEngine.UI;
using Core.Utils;
using static TensProducts;
using Core.Market;
using Core.Localisation;
using UI;

public class ShopItemCell : BaseBehaviour 
{
	private const string ANIM_EQUIP = "Equip";
	private const string ANIM_EQUIPPED = "Equipped";
	private const string ANIM_PURCHASE = "Purchase";
	private const string ANIM_CHALLENGE = "Challenge";
	private const string ANIM_FACEBOOK = "Facebook";

	[SerializeField]
	private Text m_title;
	[SerializeField]
	private Text m_priceText;
	[SerializeField]
	private Text m_challengeText;
	[SerializeField]
	private Text m_urlText;
	[SerializeField]
	private Image m_image;
	[SerializeField]
	private GameObject m_lockOverlay;
	[SerializeField]
	private UIAnimator m_animator;

	/// <summary>
	/// These fields record the state as of the last Configure call and do not follow later unlocks
	/// or equips by themselves.
	/// </summary>
	private ShopDiceSkin m_diceSkin;
	private System.Action<ShopDiceSkin, int> m_clickCallback;
	private int m_index;
	private bool m_isLocked;
	private bool m_isEquipped;
	private bool m_isProduct;

	public void Configure(ShopDiceSkin diceSkin, int index, System.Action<ShopDiceSkin, int> clickCallback)
	{
		m_index = index;
		m_diceSkin = diceSkin;
		m_isLocked = !MonoSingleton<ThemeManager>.Instance.HasUnlockedDiceSkin(diceSkin);
		m_isEquipped = MonoSingleton<ThemeManager>.Instance.HasEquippedDiceSkin(diceSkin);
		m_image.sprite = diceSkin.sprite;
		// Product skins are those whose enum value is below 15, other than DICE_FREE and
		// DICE_RATE. They take their title and price from ProductManager, and every other skin
		// uses its localisation keys.
		m_isProduct = ((int)diceSkin.product < 15 && diceSkin.product != Product.DICE_FREE && diceSkin.product != Product.DICE_RATE);
		m_clickCallback = clickCallback;

		m_title.text = (m_isProduct) ? MonoSingleton<ProductManager>.Instance.GetTitle((int)m_diceSkin.product) 
			: TextManager.Get(m_diceSkin.defaultTitle);

		if(m_isLocked)
		{
			ConfigureLocked();
		}
		else
		{
			ConfigureUnlocked();
		}
	}

	private void ConfigureUnlocked()
	{
		// An unlocked skin only ever shows Equip or Equipped, never a price.
		m_priceText.text = (m_isEquipped) ? TextManager.Get("ShopScreen.Equipped") : TextManager.Get("ShopScreen.Equip");
		m_animator.PlayAnimation((m_isEquipped) ? ANIM_EQUIPPED : ANIM_EQUIP);
	}

	private void ConfigureLocked()
	{
		string text;
		if(m_isProduct)
		{
			text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice((int)m_diceSkin.product);
		}
		else
		{
			text = TextManager.Get(m_diceSkin.unlockDescription);

			// The unlock description is a format string. The first nonzero count among challenges,
			// points and stars, checked in that order, fills it: challengeCount 0 and pointCount
			// 500 gives string.Format(text, 500). When all three are zero the text stays
			// unformatted.
			if(m_diceSkin.challengeCount > 0)
			{
				text = string.Format(text, m_diceSkin.challengeCount);
			}
			else if(m_diceSkin.pointCount > 0)
			{
				text = string.Format(text, m_diceSkin.pointCount);
			}
			else if(m_diceSkin.starCount > 0)
			{
				text = string.Format(text, m_diceSkin.starCount);
			}
		}

		m_priceText.text = m_challengeText.text = m_urlText.text = text;

		// Locked-state animations play only while the animator's object is active in the
		// hierarchy. Otherwise the cell gets its text but no animation.
		if(m_animator.gameObject.activeInHierarchy)
		{
			// A non-empty url wins over the counts. Skins with only a star count, and product
			// skins without a url, fall through to the Purchase animation.
			if(!string.IsNullOrEmpty(m_diceSkin.url))
			{
				m_animator.PlayAnimation(ANIM_FACEBOOK);
			}
			else if(m_diceSkin.challengeCount > 0 || m_diceSkin.pointCount > 0)
			{
				m_animator.PlayAnimation(ANIM_CHALLENGE);
			}
			else
			{
				m_animator.PlayAnimation(ANIM_PURCHASE);
			}
		}
	}

	public void OnClick()
	{
		if(m_clickCallback != null)
		{
			m_clickCallback.Invoke(m_diceSkin, m_index);
		}
	}
}
