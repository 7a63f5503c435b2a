/*
 * Holds the serialized dice skins and themes and looks up the selected ones by indices stored in
 * save data. Skin unlock thresholds are overwritten from server game settings on Start and on
 * every settings update. The reward checks unlock each locked skin whose threshold is met, store a
 * per-skin flag and collect the skin in a list that GetRecentlyUnlocked hands out once.
 */
using UnityEngine;
using System.Collections.Generic;
using Core.Market;
using Core.Utils;

public class ThemeManager : MonoSingleton<ThemeManager>
{
	[SerializeField][HideInInspector]
	private ShopDiceSkin[] m_shopDiceSkins;

	[SerializeField]
	private Theme[] m_themes;

	private ShopDiceSkin m_currentDiceSkin;
	/// <summary>
	/// Null until the first unlock and set back to null whenever it is read.
	/// </summary>
	private List<ShopDiceSkin> m_recentlyUnlocked;

	protected override void Init()
	{
		TensServerEvents.GameSettingsUpdated += HandleUpdateSettings;
	}

	protected override void OnDestroy()
	{
		TensServerEvents.GameSettingsUpdated -= HandleUpdateSettings;
	}

	protected override void Start()
	{
		base.Start();

		HandleUpdateSettings();


	}

	private void HandleUpdateSettings()
	{
		TensServerObjects.GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
		UpdateUnlockRequirements(settings.challengeRequirements, settings.pointRequirements, settings.starRequirements);
	}

	/// <summary>
	/// Each array is assigned in order only to skins whose current count is above zero; skins at
	/// zero keep it, a null array changes nothing, and extra entries are ignored. E.g. challenge
	/// counts 0, 5, 0, 8 with values 3, 7, 9 become 0, 3, 0, 7.
	/// </summary>
	public void UpdateUnlockRequirements(int[] challengeReqs, int[] pointReqs, int[] starReqs)
	{

		int challengeIndex = 0;
		int pointIndex = 0;
		int starIndex = 0;

		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{

			if (challengeReqs != null && challengeReqs.Length > challengeIndex)
			{

				if (m_shopDiceSkins[i].challengeCount > 0)
				{
					m_shopDiceSkins[i].challengeCount = challengeReqs[challengeIndex];
					challengeIndex++;
				}
			}

			if (pointReqs != null && pointReqs.Length > pointIndex)
			{

				if (m_shopDiceSkins[i].pointCount > 0)
				{
					m_shopDiceSkins[i].pointCount = pointReqs[pointIndex];
					pointIndex++;
				}
			}

			if (starReqs != null && starReqs.Length > starIndex)
			{

				if (m_shopDiceSkins[i].starCount > 0)
				{
					m_shopDiceSkins[i].starCount = starReqs[starIndex];
					starIndex++;
				}
			}
		}
	}

	public ShopDiceSkin[] GetShopDiceSkins()
	{
		return m_shopDiceSkins;
	}

	public Theme[] GetThemes()
	{
		return m_themes;
	}

	public ShopDiceSkin GetCurrentDiceSkin()
	{
		int index = SaveDataManager.GetInt(TensSaveManager.SELECTED_SKIN_KEY, 0);

		return m_shopDiceSkins[index];
	}

	public Theme GetCurrentTheme()
	{
		int index = SaveDataManager.GetInt(TensSaveManager.SELECTED_THEME_KEY, 0);
		return m_themes[index];
	}

	public BubbleColours GetBubbleColours()
	{
		int index = SaveDataManager.GetInt(TensSaveManager.SELECTED_THEME_KEY, 0);
		return ThemeManager.Instance.GetThemes()[index].scoreBubbleColours;
	}

	public GridPiece GetGridPiecePrefab()
	{
		int index = SaveDataManager.GetInt(TensSaveManager.SELECTED_THEME_KEY, 0);
		return ThemeManager.Instance.GetThemes()[index].gridPrefab;
	}

	public bool HasEquippedDiceSkin(ShopDiceSkin diceSkin)
	{
		ShopDiceSkin tmp = GetCurrentDiceSkin();
		return (tmp == diceSkin);
	}

	public bool HasUnlockedDiceSkin(ShopDiceSkin diceSkin)
	{

		// Default or free skins, then the saved unlock flag, then a store purchase each count as
		// unlocked.
		if (diceSkin.isDefault || diceSkin.isFree)
		{
			return true;
		}

		if (SaveDataManager.GetInt(TensSaveManager.UNLOCKED_SKIN_KEY + diceSkin.defaultTitle, 0) == 1)
		{
			return true;
		}

		if (ProductManager.Instance.HasPurchasedProduct((int)diceSkin.product) == true)
		{
			return true;
		}

		return false;
	}

	public void CheckChallengeReward(int number)
	{

		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{
			// The challenge check adds one to number, so a skin needing 3 unlocks when number is
			// 2.
			if (HasUnlockedDiceSkin(m_shopDiceSkins[i]) == false && m_shopDiceSkins[i].challengeCount > 0 && number + 1 >= m_shopDiceSkins[i].challengeCount)
			{
				UnlockSkin(m_shopDiceSkins[i]);

			}
		}

	}

	public void CheckPointsReward(int number)
	{

		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{
			// Point and star checks compare directly, e.g. a point count of 500 unlocks at 500 or
			// more.
			if (HasUnlockedDiceSkin(m_shopDiceSkins[i]) == false && m_shopDiceSkins[i].pointCount > 0 && m_shopDiceSkins[i].pointCount <= number)
			{
				UnlockSkin(m_shopDiceSkins[i]);

			}
		}

	}

	public void CheckStarReward(int number)
	{

		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{
			if (HasUnlockedDiceSkin(m_shopDiceSkins[i]) == false && m_shopDiceSkins[i].starCount > 0 && m_shopDiceSkins[i].starCount <= number)
			{
				UnlockSkin(m_shopDiceSkins[i]);

			}
		}

	}

	public List<ShopDiceSkin> GetRecentlyUnlocked()
	{
		List<ShopDiceSkin> returnList = m_recentlyUnlocked;
		// Clearing here means a second call returns null until another skin is unlocked.
		m_recentlyUnlocked = null;
		return returnList;
	}

	public void UnlockSkin(ShopDiceSkin skin)
	{

		if (m_recentlyUnlocked == null)
		{
			m_recentlyUnlocked = new List<ShopDiceSkin>();
		}

		m_recentlyUnlocked.Add(skin);
		// The flag key joins the unlocked-skin prefix and the skin's defaultTitle, so skins
		// sharing a title share one flag.
		SaveDataManager.SetInt(TensSaveManager.UNLOCKED_SKIN_KEY + skin.defaultTitle, 1);
	}

	public void SetExpertMode(bool isOn)
	{
		if (isOn)
		{
			// Expert mode is theme index 1; off selects theme 0.
			SaveDataManager.SetInt(TensSaveManager.SELECTED_THEME_KEY, 1);
		}
		else
		{
			SaveDataManager.SetInt(TensSaveManager.SELECTED_THEME_KEY, 0);
		}
	}

	public ShopDiceSkin GetRateUsDiceSkin()
	{
		for (int i = 0; i < m_shopDiceSkins.Length; i++)
		{
			if (m_shopDiceSkins[i].isRateUs)
			{
				return m_shopDiceSkins[i];
			}
		}

		// Null when no skin is marked isRateUs.
		return null;
	}

}
