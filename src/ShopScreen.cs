/*
 * Runs a dice-skin shop screen. Start fetches the skins from ThemeManager, creates one cell per
 * skin under the grid, and calls UpdateShopItems, which wires each cell to an equip handler or an
 * unlock handler and recounts owned and visible skins. A locked click is routed by skin kind to
 * opening a URL, a social invite or share, or a store purchase. Each success path unlocks or
 * equips the skin and calls UpdateShopItems again. m_currentDiceSkin and m_currentIndex carry the
 * clicked skin into those later callbacks, and m_backClicked stops back navigation from running
 * twice.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UI;
using Core.Analytics;
using Core.Utils;
using Core.Market;
using Core.Ads;
using Core.Debugging;
using Core.Localisation;
using Core.Facebook;

public class ShopScreen : UI.Screen
{
	private const string IOS_PURCHASE_PREFIX = "ios_shop_";

	private const string ANDROID_PURCHASE_PREFIX = "android_shop_";

	public const string APP_LINK = "https://fb.me/APP_LINK_ID";

	private const int FB_SHARE_CONTENT_URL_INDEX_ANDROID = 0;

	private const int FB_SHARE_CONTENT_URL_INDEX_IOS = 1;

	private const int FB_SHARE_CONTENT_URL_INDEX_AMAZON = 2;

	private const int FB_INVITE_IMAGE_URL_INDEX = 0;

	/// <summary>
	/// Store id of expert mode, which decides whether the expert cell and the cell at index 1 are
	/// shown.
	/// </summary>
	private const int EXPERT_PRODUCT_ID = 14;

	[SerializeField]
	private string m_unlockedText;

	[SerializeField]
	private Sprite m_unlockedSprite;

	[SerializeField]
	private RectTransform m_gridTransform;

	[SerializeField]
	private Text m_expertModePrice;

	[SerializeField]
	private ShopItemCell m_shopItemPrefab;

	[SerializeField]
	private UI.Screen m_startScreen;

	[SerializeField]
	private UI.Screen m_gamePlayScreen;

	[SerializeField]
	private GameObject m_expertCell;

	[SerializeField]
	private GameObject m_noAds;

	[SerializeField]
	private Text m_numberOwned;

	[SerializeField]
	private Text m_totalNumber;

	[SerializeField]
	private PopupDiceUnlockWidget m_unlockedNewDiceWidget;

	[SerializeField]
	private GameObject m_noConnectionPopup;

	[SerializeField]
	private Button m_backButton;

	/// <summary>
	/// Set on each locked click and read by DidUnlockDice, OnPurchasedSkin and
	/// SendDiceUnlockAnalytics after the click has returned, so a second locked click before a
	/// callback arrives replaces it.
	/// </summary>
	private ShopDiceSkin m_currentDiceSkin;

	private ShopItemCell[] m_shopItemCells;

	private ShopDiceSkin[] m_shopDiceSkins;

	private int m_currentIndex;

	/// <summary>
	/// Read by OnBackClicked to choose between replacing this screen with the gameplay screen and
	/// popping back to the previous one.
	/// </summary>
	private bool m_replaceOnBackClicked;

	/// <summary>
	/// Set on the first back press and cleared in OnEnable, so each visit navigates back only once.
	/// </summary>
	private bool m_backClicked;

	protected override void Start()
	{
		base.Start();
		m_shopDiceSkins = MonoSingleton<ThemeManager>.Instance.GetShopDiceSkins();
		m_expertCell.SetActive(!MonoSingleton<ProductManager>.Instance.HasPurchasedProduct(EXPERT_PRODUCT_ID));
		// Cells are sized to the skin array so that m_shopItemCells[i] always pairs with
		// m_shopDiceSkins[i], which UpdateShopItems and the click callbacks' index rely on.
		m_shopItemCells = new ShopItemCell[m_shopDiceSkins.Length];
		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{
			// Cells are created blank and only get content when UpdateShopItems runs; passing
			// false places them in the grid's local layout.
			m_shopItemCells[i] = UnityEngine.Object.Instantiate(m_shopItemPrefab, m_gridTransform, false);
		}
		UpdateShopItems();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Unsubscribed in OnDisable, so the system back key acts only while this screen is
		// enabled.
		GeneralEvents.SystemBackPressed += OnBackClicked;
		m_backClicked = false;
		m_backButton.interactable = true;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		GeneralEvents.SystemBackPressed -= OnBackClicked;
	}

	private void UpdateShopItems()
	{
		// num counts owned skins for the owned label; num2, counted later, counts the cells that
		// are active.
		int num = 0;
		if (MonoSingleton<ProductManager>.Instance.HasPurchasedProduct(EXPERT_PRODUCT_ID))
		{
			m_expertModePrice.text = TextManager.Get("ShopScreen.Unlocked");
		}
		else
		{
			m_expertModePrice.text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(EXPERT_PRODUCT_ID);
		}
		for (int i = 0; i < m_shopItemCells.Length; i++)
		{
			// Index 1 always gets the equip handler. Without expert mode it is hidden and its
			// count is undone, e.g. num goes 0 to 1 and back to 0.
			if (i == 1)
			{
				m_shopItemCells[i].Configure(m_shopDiceSkins[i], i, OnUnlockedClicked);
				num++;
				if (!MonoSingleton<ProductManager>.Instance.HasPurchasedProduct(EXPERT_PRODUCT_ID))
				{
					m_shopItemCells[i].gameObject.SetActive(false);
					num--;
				}
				continue;
			}
			// Index 2 also gets the equip handler but stays hidden and uncounted until
			// ThemeManager reports it unlocked.
			if (i == 2)
			{
				m_shopItemCells[i].Configure(m_shopDiceSkins[i], i, OnUnlockedClicked);
				num++;
				if (!MonoSingleton<ThemeManager>.Instance.HasUnlockedDiceSkin(m_shopDiceSkins[i]))
				{
					m_shopItemCells[i].gameObject.SetActive(false);
					num--;
				}
				continue;
			}
			// When the stored flag is 1, cells of these four products are hidden. They are still
			// configured below and count as owned if unlocked, but they drop out of num2.
			if (PlayerPrefs.GetInt("fb_banned", 0) == 1)
			{
				switch (m_shopDiceSkins[i].product)
				{
				case TensProducts.Product.DICE_FACEBOOK:
				case TensProducts.Product.DICE_FB_INVITE:
				case TensProducts.Product.DICE_FB_SHARE:
				case TensProducts.Product.DICE_TWITTER:
					m_shopItemCells[i].gameObject.SetActive(false);
					break;
				}
			}
			if (MonoSingleton<ThemeManager>.Instance.HasUnlockedDiceSkin(m_shopDiceSkins[i]))
			{
				m_shopItemCells[i].Configure(m_shopDiceSkins[i], i, OnUnlockedClicked);
				num++;
			}
			else
			{
				m_shopItemCells[i].Configure(m_shopDiceSkins[i], i, OnLockedProductClicked);
			}
		}
		int num2 = 0;
		for (int j = 0; j < m_shopItemCells.Length; j++)
		{
			// activeInHierarchy also depends on parents, so the total reflects cells actually
			// visible in the grid.
			if (m_shopItemCells[j].gameObject.activeInHierarchy)
			{
				num2++;
			}
		}
		m_numberOwned.text = num.ToString();
		m_totalNumber.text = num2.ToString();
	}

	private void OnUnlockedClicked(ShopDiceSkin diceSkin, int index)
	{
		// The cell's own index is passed so the skin knows which slot it was equipped from; the
		// refresh afterwards redraws all cells.
		diceSkin.SetEquipped(index);
		MonoSingleton<AudioManager>.Instance.PlayAudioClip("DiceSkinEquipped");
		UpdateShopItems();
	}

	private void OnLockedProductClicked(ShopDiceSkin diceSkin, int index)
	{
		m_currentDiceSkin = diceSkin;
		m_currentIndex = index;
		// Offline, only skins with no challenge or point count show the popup, and the others do
		// nothing. Online, the checks run in order: URL, invite, share, then paid. A free skin
		// matching none of them gets no action here.
		bool flag = Application.internetReachability != NetworkReachability.NotReachable;
		if (!flag)
		{
			if (diceSkin.challengeCount <= 0 && diceSkin.pointCount <= 0)
			{
				m_noConnectionPopup.SetActive(true);
			}
		}
		else if (!string.IsNullOrEmpty(diceSkin.url))
		{
			Application.OpenURL(diceSkin.url);
			// The unlock is not confirmed by the opened page. It is deferred one frame and then
			// treated as done.
			StartCoroutine(UnlockDiceNextFrame(diceSkin));
		}
		else if (diceSkin.isFBInvite)
		{
			// facebookData[0] is a text key, resolved through TextManager into the invite message
			// or the share link.
			FacebookHelper.SendAppInvite(APP_LINK, TextManager.Get(diceSkin.facebookData[0]), DidUnlockDice);
		}
		else if (diceSkin.isFBShare)
		{
			FacebookHelper.ShareLink(new Uri(TextManager.Get(diceSkin.facebookData[0])), null, DidUnlockDice);
		}
		else if (!diceSkin.isFree)
		{
			// The product enum value is used directly as the store product id.
			MonoSingleton<ProductManager>.Instance.BuyProduct((int)m_currentDiceSkin.product, OnPurchasedSkin);
			Debugger.Log("purchasing item");
		}
	}

	private IEnumerator UnlockDiceNextFrame(ShopDiceSkin diceSkin)
	{
		yield return null;
		MonoSingleton<ThemeManager>.Instance.UnlockSkin(diceSkin);
		SendDiceUnlockAnalytics();
		m_unlockedNewDiceWidget.gameObject.SetActive(true);
		m_unlockedNewDiceWidget.Configure(MonoSingleton<ThemeManager>.Instance.GetRecentlyUnlocked());
		UpdateShopItems();
	}

	private void SendDiceUnlockAnalytics()
	{
		if (m_currentDiceSkin.isFBInvite)
		{
			Dispatcher.SendEvent("invite_your_friends");
		}
		else if (m_currentDiceSkin.isFBShare)
		{
			Dispatcher.SendEvent("share_tens_on_facebook");
		}
		else if (m_currentDiceSkin.isTwitterFollow)
		{
			Dispatcher.SendEvent("follow_us_on_twitter");
		}
		else if (m_currentDiceSkin.isFacebookLike)
		{
			Dispatcher.SendEvent("like_us_on_facebook");
		}
	}

	/// <summary>
	/// Shared callback for invite and share. On false nothing changes and the skin stays locked.
	/// </summary>
	private void DidUnlockDice(bool unlocked)
	{
		if (unlocked)
		{
			MonoSingleton<ThemeManager>.Instance.UnlockSkin(m_currentDiceSkin);
			m_unlockedNewDiceWidget.gameObject.SetActive(true);
			m_unlockedNewDiceWidget.Configure(MonoSingleton<ThemeManager>.Instance.GetRecentlyUnlocked());
			SendDiceUnlockAnalytics();
			UpdateShopItems();
		}
	}

	private void OnPurchasedSkin(ProductManager.PurchaseResult result)
	{
		if (result == ProductManager.PurchaseResult.SUCCESS)
		{
			// Paid skins are equipped here rather than unlocked through ThemeManager. The
			// analytics title swaps spaces for underscores, e.g. "Red Dice" becomes "Red_Dice".
			m_currentDiceSkin.SetEquipped(m_currentIndex);
			UpdateShopItems();
			MonoSingleton<AudioManager>.Instance.PlayAudioClip("PurchaseComplete");
			Dispatcher.Param[] parameters = new Dispatcher.Param[2]
			{
				new Dispatcher.Param(),
				new Dispatcher.Param()
			};
			parameters[0].name = "name";
			parameters[0].value = m_currentDiceSkin.defaultTitle.Replace(" ", "_");
			parameters[1].name = "product_id";
			parameters[1].value = MonoSingleton<ProductManager>.Instance.ProductName((int)m_currentDiceSkin.product);
			Dispatcher.SendEvent("skin_purchased", parameters);
		}
		Debugger.Log("purchased result: " + result);
	}

	private void OnPurchasedExpertMode(ProductManager.PurchaseResult result)
	{
		if (result == ProductManager.PurchaseResult.SUCCESS)
		{
			// Index 1 is reactivated before the refresh so that UpdateShopItems counts it in the
			// visible total.
			m_expertCell.SetActive(false);
			int num = 1;
			m_shopItemCells[num].gameObject.SetActive(true);
			Dispatcher.SendEvent("expert_mode_purchased", "location", "collection_screen");
			MonoSingleton<AudioManager>.Instance.PlayAudioClip("PurchaseComplete");
			UpdateShopItems();
		}
	}

	public void OnPurchaseNoAds()
	{
		// Offline shows the popup and starts no purchase.
		bool flag = Application.internetReachability != NetworkReachability.NotReachable;
		if (!flag)
		{
			m_noConnectionPopup.SetActive(true);
		}
		else
		{
			MonoSingleton<ProductManager>.Instance.BuyProduct(MonoSingleton<ProductManager>.Instance.GetNoAdsProductID(), NoAdsFinished);
		}
	}

	/// <summary>
	/// On success AdsManager is told about the purchase. Any other result is only logged.
	/// </summary>
	private void NoAdsFinished(ProductManager.PurchaseResult result)
	{
		if (result == ProductManager.PurchaseResult.SUCCESS)
		{
			MonoSingleton<AdsManager>.Instance.OnPurchasedNoAds();
			Dispatcher.SendEvent("no_ads_purchased", "location", "collection_screen");
		}
		else
		{
			Debugger.Error("Purchase failure");
		}
	}

	public void SetReplaceOnBackClicked()
	{
		m_replaceOnBackClicked = true;
	}

	public void OnBackClicked()
	{
		if (!m_backClicked)
		{
			MonoSingleton<AudioManager>.Instance.PlayAudioClip("ButtonPositive");
			m_backClicked = true;
			m_backButton.interactable = false;
			// The button is disabled as well as flagged, so a tap and the system back key can't
			// both navigate.
			if (m_replaceOnBackClicked)
			{
				MonoSingleton<ScreenManager>.Instance.ReplaceScreen(m_gamePlayScreen);
			}
			else
			{
				MonoSingleton<ScreenManager>.Instance.PopScreen();
			}
		}
	}

	public void OnExpertModeClicked()
	{
		// A purchase starts only when online and not already owned. If already owned, the click
		// does nothing.
		bool flag = Application.internetReachability != NetworkReachability.NotReachable;
		if (!flag)
		{
			m_noConnectionPopup.SetActive(true);
		}
		else if (!MonoSingleton<ProductManager>.Instance.HasPurchasedProduct(EXPERT_PRODUCT_ID))
		{
			MonoSingleton<ProductManager>.Instance.BuyProduct(EXPERT_PRODUCT_ID, OnPurchasedExpertMode);
		}
	}
}
