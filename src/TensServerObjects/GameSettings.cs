/*
 * Server document holding game tuning: store links, interstitial, banner and timed ad pacing,
 * undos, dice spawning, unlock requirements, rating-prompt triggers, lives and push notifications.
 * Every field is registered in AddMappings by pairing a JSON key with a lambda naming the field.
 * The nested info classes register their inner keys the same way in their own AddMappings.
 * Renaming a field therefore leaves its JSON key unchanged, and changing a key means editing the
 * mapping string.
 */
using UnityEngine;
using System;
using Evrario;
using System.Linq.Expressions;

namespace TensServerObjects
{
	[Serializable]
	public class GameSettings : ServerObjectDocument
	{
		public string appstoreAmazonURL;
		public string appstoreAndroidURL;
		public string appstoreIOSURL;
		public string appstoreURL;
		public int maxGamesBetweenInterstitials;
		public int maxChallengesBetweenInterstitials;
		public int noAdsProduct;
		public long interstitialStartDelay;
		public int minTimeBetweenInterstitialChallenges;
		public long bannerRefreshTimer;
		public int numUndos;
		public bool alwaysSpawnOneNumberDice;
		public float shifterCellPushSpeed;
		public int spawnBlankDiceGroupsAfter;
		public int[] challengeRequirements;
		public int[] pointRequirements;
		public int[] starRequirements;
		/// <summary>
		/// Star ratings strictly above this value take RatingWidget's review path, and those at or
		/// below it take the feedback path.
		/// </summary>
		public int ratingReviewThreshold;
		public int ratingSessionsSinceUpdate;
		public int ratingTimesHighScoreBeaten;
		public int ratingsessionsSinceNotNow;
		public long rewardAdInterstitialCooldown;
		public long timedAdPopupGameTime;
		public long timedAdPopupStartCooldown;
		public bool showTimedAd;
		public bool timedAdIsInterstitial;
		public bool useDicePlacedForTimedAdPopup;
		public bool useGameTimeForTimedAdPopup;
		public int timedAdDicePlacedCount;
		public bool undoExploit;
		public bool adsIconOn;
		public bool noAdsGivesFreeBomb;
		public bool noAdsGivesFreeUndo;
		public bool homeOnlyThreeStars;
		public string shareLink;
		public LevelSettings expertSettings;
		public LevelSettings levelSettings;
		public LivesSettings livesSettings;
		public OtherGameInfo[] otherGameInfos;
		public IntersitialLocation[] interstitialLocations;
		public PushNotificationInfo[] pushNotificationInfos;
		public PushNotificationInfo[] inProgressPushNotificationInfos;

		/// <summary>
		/// Links to another game: a store page for each platform plus an image URL.
		/// </summary>
		[Serializable]
		public class OtherGameInfo : ServerObjectBase
		{
			public string iosStorePageURL;
			public string amazonStorePageURL;
			public string androidStorePageURL;
			public string imageURL;

			protected override void AddMappings ()
			{
				AddMapping("iosStorePageURL", () => iosStorePageURL);
				AddMapping("amazonStorePageURL", () => amazonStorePageURL);
				AddMapping("androidStorePageURL", () => androidStorePageURL);
				AddMapping("imageURL", () => imageURL);
			}
		}

		/// <summary>
		/// One push notification entry: a time value, a title and a message text.
		/// </summary>
		public class PushNotificationInfo : ServerObjectBase
		{
			public long timeInMilliSeconds;
			public string title;
			public string message;

			protected override void AddMappings()
			{
				AddMapping("timeInMilliSeconds", () => timeInMilliSeconds);
				AddMapping("title", () => title);
				AddMapping("message", () => message);
			}
		}

		/// <summary>
		/// Pairs an interstitial location name with a flag for whether an ad can show there.
		/// </summary>
		public class IntersitialLocation : ServerObjectBase
		{
			public string location;
			public bool canShow;

			protected override void AddMappings()
			{
				AddMapping("location", () => location);
				AddMapping("canShow", () => canShow);
			}
		}

		/// <summary>
		/// The base registration runs first, and then each field in this class gets one mapping.
		/// </summary>
		protected override void AddMappings()
		{
			base.AddMappings ();
			AddMapping ("appstoreAmazonURL", () => appstoreAmazonURL);
			AddMapping ("appstoreAndroidURL", () => appstoreAndroidURL);
			AddMapping ("appstoreIOSURL", () => appstoreIOSURL);
			AddMapping ("appstoreURL", () => appstoreURL);
			AddMapping ("maxGamesBetweenInterstitials", () => maxGamesBetweenInterstitials);
			AddMapping ("maxChallengesBetweenInterstitials", () => maxChallengesBetweenInterstitials);
			// This is the only key here that differs from its field name: "noAdsProductID" fills
			// noAdsProduct.
			AddMapping ("noAdsProductID", () => noAdsProduct);
			AddMapping ("interstitialStartDelay", () => interstitialStartDelay);
			AddMapping ("minTimeBetweenInterstitialChallenges", () => minTimeBetweenInterstitialChallenges);
			AddMapping ("bannerRefreshTimer", () => bannerRefreshTimer);
			AddMapping ("numUndos", () => numUndos);
			AddMapping ("alwaysSpawnOneNumberDice", () => alwaysSpawnOneNumberDice);
			AddMapping ("spawnBlankDiceGroupsAfter", () => spawnBlankDiceGroupsAfter);
			AddMapping ("challengeRequirements", () => challengeRequirements);
			AddMapping ("pointRequirements", () => pointRequirements);
			AddMapping ("starRequirements", () => starRequirements);
			AddMapping ("ratingReviewThreshold", () => ratingReviewThreshold);
			AddMapping ("ratingSessionsSinceUpdate", () => ratingSessionsSinceUpdate);
			AddMapping ("ratingTimesHighScoreBeaten", () => ratingTimesHighScoreBeaten);
			AddMapping ("ratingsessionsSinceNotNow", () => ratingsessionsSinceNotNow);

			// Timed-ad popup settings: the two use-flags select dice placed or game time as the
			// trigger measure, and timedAdDicePlacedCount pairs with the dice-placed option.
			AddMapping ("rewardAdInterstitialCooldown", () => rewardAdInterstitialCooldown);
			AddMapping ("timedAdPopupGameTime", () => timedAdPopupGameTime);
			AddMapping ("timedAdPopupStartCooldown", () => timedAdPopupStartCooldown);
			AddMapping ("showTimedAd", () => showTimedAd);
			AddMapping ("useDicePlacedForTimedAdPopup", () => useDicePlacedForTimedAdPopup);
			AddMapping ("useGameTimeForTimedAdPopup", () => useGameTimeForTimedAdPopup);
			AddMapping ("timedAdDicePlacedCount", () => timedAdDicePlacedCount);
			AddMapping ("timedAdIsInterstitial", () => timedAdIsInterstitial);
			AddMapping ("undoExploit", () => undoExploit);

			AddMapping("shifterCellPushSpeed", () => shifterCellPushSpeed);

			AddMapping("noAdsGivesFreeBomb", () => noAdsGivesFreeBomb);
			AddMapping("noAdsGivesFreeUndo", () => noAdsGivesFreeUndo);

			AddMapping("adsIconOn", () => adsIconOn);

			// These keys map whole nested objects. LevelSettings, LivesSettings and the info
			// classes each register their inner keys in their own AddMappings.
			AddMapping("expertSettings", () => expertSettings);
			AddMapping("levelSettings", () => levelSettings);

			AddMapping("livesSettings", () => livesSettings);

			// The array keys hold lists of the nested info types, each element read through that
			// type's mappings.
			AddMapping("otherGameInfos", () => otherGameInfos);

			AddMapping("interstitialLocations", () => interstitialLocations);
			AddMapping("pushNotificationInfos", () => pushNotificationInfos);
			AddMapping("inProgressPushNotificationInfos", () => inProgressPushNotificationInfos);

			AddMapping("homeOnlyThreeStars", () => homeOnlyThreeStars);

			AddMapping("shareLink", () => shareLink);
		}
	}
}
