/*
 * Out-of-lives popup offering a rewarded video for one life or one of three paid life packs. Awake
 * fills the price labels from the product manager, and the life counts and pack visibility from
 * the game settings. It keeps the video button in step with ad availability until the object is
 * destroyed. A finished video and a successful purchase both add lives through the lives manager.
 */
using Core.Ads;
using Core.Analytics;
using Core.Market;
using Core.Utils;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class PopupNoLives : BaseBehaviour
{
    [SerializeField]
    private GameObject m_watchVideoButton;

    [SerializeField]
    private GameObject m_product1;
    [SerializeField]
    private GameObject m_product2;
    [SerializeField]
    private GameObject m_product3;
    [SerializeField]
    private Text m_product1Cost;
    [SerializeField]
    private Text m_product2Cost;
    [SerializeField]
    private Text m_product3Cost;
    [SerializeField]
    private Text m_product1Num;
    [SerializeField]
    private Text m_product2Num;
    [SerializeField]
    private Text m_product3Num;

    [SerializeField]
    private GameObject m_noConnectionPopup;

    protected override void Awake()
    {
        base.Awake();

        AdEvents.RewardAdAvailability += HandeRewardAdAvailability;

        // setup the live packs
        m_watchVideoButton.SetActive(MonoSingleton<AdsManager>.Instance.CanShowUserRequestedAd());

        // Product ids 26, 27 and 28 are the same ids PurchaseLifePack buys for packs 0, 1 and 2,
        // so each price label matches its pack.
        m_product1Cost.text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(26);
        m_product2Cost.text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(27);
        m_product3Cost.text = MonoSingleton<ProductManager>.Instance.GetLocalisedPrice(28);

        TensServerObjects.GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

        m_product1Num.text = gameSettings.livesSettings.lifePack1.lives.ToString();
        m_product2Num.text = gameSettings.livesSettings.lifePack2.lives.ToString();
        m_product3Num.text = gameSettings.livesSettings.lifePack3.lives.ToString();

        // set the life pack buttons visible if the gamesettings approve
        m_product1.SetActive(gameSettings.livesSettings.lifePack1.enabled);
        m_product2.SetActive(gameSettings.livesSettings.lifePack2.enabled);
        m_product3.SetActive(gameSettings.livesSettings.lifePack3.enabled);

    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        AdEvents.RewardAdAvailability -= HandeRewardAdAvailability;
    }

    private void HandeRewardAdAvailability(bool available)
    {
        m_watchVideoButton.SetActive(available);
    }

    //
    //
    // INTERACTION
    //
    //
    public void OnWatchVideoPressed()
    {
        
        MonoSingleton<AdsManager>.Instance.ShowUserRequestedAd((AdsManager.VideoResult result) =>
        {
            // Only a finished video grants the life; any other result leaves the popup open and
            // does nothing. On success the parent object is hidden, and an analytics event records
            // the time left until the next life.
            if (result == AdsManager.VideoResult.Finished)
            {
                MonoSingleton<LivesManager>.Instance.AddLife(1);
                transform.parent.gameObject.SetActive(false);
                Dispatcher.SendEvent("watched_reward_ad_for_life", "time", MonoSingleton<LivesManager>.Instance.GetTimeMillUntilNextLife());
            }
        });
    }

    public void PurchaseLifePack(int pack)
    {
        // When offline, the no-connection popup opens alongside the purchase request.
        if (Application.internetReachability == NetworkReachability.NotReachable)
            m_noConnectionPopup.SetActive(true);

        // Pack numbers outside 0 to 2 match no case and start no purchase.
        switch (pack)
        {
            case 0:
                MonoSingleton<ProductManager>.Instance.BuyProduct(26, (ProductManager.PurchaseResult result) => { ProductPurchased(result, pack); });
                break;
            case 1:
                MonoSingleton<ProductManager>.Instance.BuyProduct(27, (ProductManager.PurchaseResult result) => { ProductPurchased(result, pack); });
                break;
            case 2:
                MonoSingleton<ProductManager>.Instance.BuyProduct(28, (ProductManager.PurchaseResult result) => { ProductPurchased(result, pack); });
                break;
        }

    }

    private void ProductPurchased(ProductManager.PurchaseResult result, int product)
    {
        // Life counts are read from the settings when the purchase result arrives, not from the
        // labels set in Awake.
        TensServerObjects.GameSettings gameSettings = MonoSingleton<GameSettingsManager>.Instance.GetGameSettings();

        // Any result other than SUCCESS adds nothing.
        if (result == ProductManager.PurchaseResult.SUCCESS)
        {
            switch (product)
            {
                case 0:
                    MonoSingleton<LivesManager>.Instance.AddLife(gameSettings.livesSettings.lifePack1.lives);
                    break;
                case 1:
                    MonoSingleton<LivesManager>.Instance.AddLife(gameSettings.livesSettings.lifePack2.lives);
                    break;
                case 2:
                    MonoSingleton<LivesManager>.Instance.AddLife(gameSettings.livesSettings.lifePack3.lives);
                    break;
            }

        }

    }

    public void OnCloseNoConnectionPopup()
    {
        m_noConnectionPopup.SetActive(false);
    }

}
