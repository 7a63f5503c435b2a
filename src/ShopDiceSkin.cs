using Core.Utils;
using UnityEngine;

/// <summary>
/// A dice skin of the shop: its look, its dice prefab and how it is unlocked (free, a product, a
/// count of challenges, points or stars, or a social action).
/// </summary>
[System.Serializable]
public class ShopDiceSkin
{
	public string defaultTitle;
	public string unlockDescription;
	public Sprite sprite;
	public Dice dicePrefab;
	/// <summary>
	/// Indexed by Dice.State.AsShapeType().
	/// </summary>
	public Color[] primaryShapeColours;
	public Color[] secondaryShapeColours;
	public TensProducts.Product product;
	public bool isDefault;
	public bool isFree;
	public bool isRateUs;
	public bool isFBInvite;
	public bool isFBShare;
	public bool isFacebookLike;
	public bool isTwitterFollow;
	public int challengeCount;
	public int pointCount;
	public int starCount;
	public string url;
	/// <summary>
	/// Text keys for the Facebook invite or share.
	/// </summary>
	public string[] facebookData;

	/// <summary>
	/// Makes this skin, at its index in ThemeManager's skins, the one the dice wear.
	/// </summary>
	public void SetEquipped(int index)
	{
		SaveDataManager.SetInt(TensSaveManager.SELECTED_SKIN_KEY, index);
	}
}
