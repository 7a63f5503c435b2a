/*
 * Maps product indices to store identifiers held in one name array. Product values 0 to 25 are
 * non-consumables, and ConsumableProduct continues from Product.NUM (26), so life packs sit at 26
 * to 28 in the same array. The no-ads offer has three product variants, and a game setting selects
 * which one is offered.
 */
using UnityEngine.Purchasing;
using Core.Market;
using Core.Utils;

public class TensProducts : Products
{
	public override int GetNumberOfProducts()
	{
		// Counts consumables too: 29 names in all.
		return s_productNames.Length;
	}

	public override string[] GetProductNames()
	{
		return s_productNames;
	}

	public override string[] GetConsumableProductNames()
	{
		// Sized 29 - 26 = 3; index i - 26 maps life packs 26 to 28 onto slots 0 to 2.
		string[] consumables = new string[(int)ConsumableProduct.NUM - (int)ConsumableProduct.LIFE_PACK_1];

		for (int i = (int)ConsumableProduct.LIFE_PACK_1; i < (int)ConsumableProduct.NUM; i++)
		{
			consumables[i - (int)ConsumableProduct.LIFE_PACK_1] = s_productNames[i];
		}

		return consumables;
	}

	public override string[] GetNonConsumableProductNames()
	{
		// Slots line up with Product values, so slot 24 holds the name at array index 24.
		string[] nonconsumables = new string[(int)Product.NUM];

		for (int i = (int)Product.NO_ADS_0; i < (int)Product.NUM; i++)
		{
			nonconsumables[i] = s_productNames[i];
		}

		return nonconsumables;
	}

	public override string GetProductName(int index)
	{
		return s_productNames[index];
	}

	public override string GetEnumName(int index)
	{
		// Consumable indices have no Product name of their own: 26 prints as NUM, and 27 or 28
		// print as digits.
		return ((TensProducts.Product)index).ToString();
	}

	public override bool HasPurchasedNoAds()
	{

		// Owning any one of the three no-ads variants counts.
		if (ProductManager.Instance.HasPurchasedProduct((int)Product.NO_ADS_0))
		{
			return true;
		}
		if (ProductManager.Instance.HasPurchasedProduct((int)Product.NO_ADS_1))
		{
			return true;
		}
		if (ProductManager.Instance.HasPurchasedProduct((int)Product.NO_ADS_2))
		{
			return true;
		}
		return false;
	}

	public override int GetNoAdsProduct()
	{
		TensServerObjects.GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
		
		// A setting of 1 or 2 gives index 24 or 25; 0 and any other value give NO_ADS_0.
		switch (settings.noAdsProduct)
		{
			case 0:
			default:
				return (int)Product.NO_ADS_0;
			case 1:
				return (int)Product.NO_ADS_1;
			case 2:
				return (int)Product.NO_ADS_2;

		}

	}

	public enum Product
	{
		NO_ADS_0 = 0,
		DICE_FREE = 1,
		DICE_RATE,
		DICE_TWO,
		DICE_THREE,
		DICE_FOUR,
		DICE_FIVE,
		DICE_SIX,
		DICE_SEVEN,
		DICE_EIGHT,
		DICE_NINE,
		DICE_TEN,
		DICE_ELEVEN,
		DICE_TWELVE,
		EXPERT_MODE,
		DICE_TWITTER,
		DICE_FACEBOOK,
		DICE_FB_INVITE,
		DICE_FB_SHARE,
		DICE_CHALLENGE_1,
		DICE_STAR_1,
		DICE_STAR_2,
		DICE_STAR_3,
		DICE_POINTS_1,
		NO_ADS_1,
		NO_ADS_2,
		NUM,
	}

	public enum ConsumableProduct
	{
		LIFE_PACK_1 = Product.NUM,
		LIFE_PACK_2,
		LIFE_PACK_3,
		NUM,
	}

	/// <summary>
	/// Position equals the enum value, so adding a product means inserting its name at the matching
	/// place.
	/// </summary>
	private static string[] s_productNames = new string[]{
		"tens_no_ads",
		"tens_dice_free",
		"tens_dice_rate",
		"tens_dice_two",
		"tens_dice_three",
		"tens_dice_four",
		"tens_dice_five",
		"tens_dice_six",
		"tens_dice_seven",
		"tens_dice_eight",
		"tens_dice_nine",
		"tens_dice_ten",
		"tens_dice_eleven",
		"tens_dice_twelve",
		"expert_mode",
		"tens_dice_twitter",
		"tens_dice_facebook",
		"tens_dice_fb_invite",
		"tens_dice_fb_share",
		"tens_dice_challenge_1",
		"tens_dice_challenge_2",
		"tens_dice_challenge_3",
		"tens_dice_challenge_4",
		"tens_dice_points_1",
		"tens_no_ads_1",
		"tens_no_ads_2",
		"tens_life_pack_1",
		"tens_life_pack_2",
		"tens_life_pack_3"
	};
}
