using Core.Ads;
using Core.Analytics;
using Core.Market;
using UI;
using UnityEngine;

/// <summary>
/// The root of the main scene: makes the singletons the game runs on, registers the store's
/// products and brings up the start screen.
/// </summary>
public class GameStart : MonoBehaviour
{
    [SerializeField]
    private UI.Screen m_startScreen;

    private void Awake()
    {
        // The save singleton comes first, so every later SaveDataManager.Instance is this one.
        _ = TensSaveManager.Instance;
        _ = PlayerHandler.Instance;
        _ = AppsFlyerSetup.Instance;
        _ = AdsManager.Instance;
        _ = RateAppManager.Instance;
        _ = GameSettingsUtils.Instance;

        ProductManager.Instance.RegisterProducts(new TensProducts());
    }

    private void Start()
    {
        ScreenManager.Instance.PushScreen(m_startScreen, false);
    }
}
