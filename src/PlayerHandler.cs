/*
 * Keeps the current player record in step with the server for the lifetime of the scene. At Start
 * it creates a blank player when no auth player id is saved, and otherwise fetches the saved one.
 * PlayerServer calls back into SetPlayer or PlayerCreated, which store the player and then flush
 * any pending conversion data. Ad-attribution data arriving through HandleConversionData is held
 * in m_conversionData until a player exists, then merged into the player's acquisition list. The
 * first non-empty country code from device settings is sent to the server, and only once.
 */
using UnityEngine;
using EvrarioObjects;
using Evrario;
using Core.Utils;
using Core.Analytics;
using Core.Debugging;
using Core.Market;
using Evrario.Utils;

public class PlayerHandler :
    MonoSingleton<PlayerHandler>,
    PlayerServer.IDelegateCreate
{
    /// <summary>
    /// Conversion data that is waiting for a player; it is cleared only after it has been checked
    /// against a loaded player.
    /// </summary>
    Player.Acquisition m_conversionData;

    PlayerServer m_playerServer;
    Player                  m_player;
    /// <summary>
    /// Set before the country update request is queued, so a failed update is not retried by a
    /// later country code event.
    /// </summary>
    bool m_sentCountryCode = false;

    protected override void Init()
    {
        // Passes this object as the delegate, so every PlayerServer success callback ends in
        // SetPlayer or PlayerCreated, and failures end in Error.
        m_playerServer = new PlayerServer(this);
    }

    protected override void Awake()
    {
        base.Awake();

        // Both subscriptions are made in Awake, before Start issues any server request, so no
        // event raised during loading is missed.
        AppDelegateLoudspeaker.RegisteredForRemoteNotifications += new AppDelegateLoudspeaker.RegisteredForRemoteNotificationsDelegate(GotNotificationToken);

        DeviceSettings.RecievedCountryCode += HandleRecievedCountryCode;
    }

    protected override void Start()
    {
        base.Start();

        //if the user does not have an auth id we need to create a blank user else get the user
        if (string.IsNullOrEmpty(Server.Instance.AuthDetails.authPlayerId))
        {
            // The create path reports through PlayerCreated, which also fires the new-player
            // event; the fetch path reports through SetPlayer alone.
            m_playerServer.CreatePlayer();
        }
        else
        {
            m_playerServer.GetPlayer();
        }
    }

    public bool HasAuthPlayer()
    {
        return !string.IsNullOrEmpty(Server.Instance.AuthDetails.authPlayerId);
    }

    public Player GetPlayer()
    {
        return m_player;
    }

    public string GetPlayerID()
    {
        return Server.Instance.AuthDetails.authPlayerId;
    }


    //--------------------
    // Conversion Data
    //--------------------

    public void HandleConversionData(Player.Acquisition conversionData)
    {
        m_conversionData = conversionData;
        ProcessConversionData();
    }

    /// <summary>
    /// Sends an analytics event on every call while data is pending. It writes to the server only
    /// when a player is loaded and the stored acquisition differs from the new data.
    /// </summary>
    void ProcessConversionData()
    {
        if (m_conversionData != null)
        {
			// The event name tells whether attribution came before or after the user had an auth
			// id; the hashing before it is the same in both branches.
			if(!string.IsNullOrEmpty(Server.Instance.AuthDetails.authPlayerId))//Player ID exists, PUT to server.
            {
                if(!string.IsNullOrEmpty(m_conversionData.campaign))
                {
                    m_conversionData.campaignHash = StringExtensions.CalculateMD5Hash(m_conversionData.campaign);
                }
                if(!string.IsNullOrEmpty(m_conversionData.source))
                {
                    m_conversionData.sourceHash = StringExtensions.CalculateMD5Hash(m_conversionData.source);
                }
                
                SendAcquisitionEvent(m_conversionData, "adAttribution");
			}
            else
            {
                if(!string.IsNullOrEmpty(m_conversionData.campaign))
                {
                    m_conversionData.campaignHash = StringExtensions.CalculateMD5Hash(m_conversionData.campaign);
                }
                if(!string.IsNullOrEmpty(m_conversionData.source))
                {
                    m_conversionData.sourceHash = StringExtensions.CalculateMD5Hash(m_conversionData.source);
                }
               
                SendAcquisitionEvent(m_conversionData, "adAttributionAnonPlayer");
            }

            // Returning here keeps m_conversionData, so SetPlayer retries once the player arrives,
            // and the analytics event above is sent again on that call.
            if (m_player == null)
            {
                return;
            }
			
			bool dataChanged = false;
            Player.Acquisition playerAcquisition = null;
			// An organic result is written only when the player has no acquisition data at all; if
			// any is stored, nothing changes and no update is sent.
			if(m_conversionData.status == AppsFlyerTrackerCallbacks.CONVERSION_STATUS_ORGANIC )
			{
                playerAcquisition = m_player.GetOrganicAcquisition();
				if(m_player.acquisition == null)
				{
					playerAcquisition = new Player.Acquisition();
					playerAcquisition.status = m_conversionData.status ;
					dataChanged = true;
				}
			}
			else
			{
                // Hashes are recomputed here without the empty checks above, because the campaign
                // hash is the key used to find the matching stored entry.
                m_conversionData.campaignHash = StringExtensions.CalculateMD5Hash(m_conversionData.campaign);
                m_conversionData.sourceHash = StringExtensions.CalculateMD5Hash(m_conversionData.source);
                // Reuses the stored entry for the same campaign if there is one, otherwise starts
                // a new one that gets every field copied below.
                playerAcquisition = m_player.GetAcquisitionWithCampaignHash(m_conversionData.campaignHash);
				if(playerAcquisition == null)
				{
					playerAcquisition = new Player.Acquisition();
				}

				// Each field is compared separately, and any single difference forces an update.
				// For example, the same campaign with a new status changes one field and sends one
				// request.
				if(playerAcquisition.status != m_conversionData.status)
				{
					playerAcquisition.status = m_conversionData.status;
					dataChanged = true;
				}

				if(playerAcquisition.source != m_conversionData.source)
				{
					playerAcquisition.source = m_conversionData.source;
					dataChanged = true;
				}
				
				if(playerAcquisition.campaign != m_conversionData.campaign)
				{
					playerAcquisition.campaign = m_conversionData.campaign;
					dataChanged = true;
				}
				
				if(playerAcquisition.campaignHash != m_conversionData.campaignHash)
				{
					playerAcquisition.campaignHash = m_conversionData.campaignHash;
					dataChanged = true;
				}

				if(playerAcquisition.sourceHash != m_conversionData.sourceHash)
				{
					playerAcquisition.sourceHash = m_conversionData.sourceHash;
					dataChanged = true;
				}
			}
			if (dataChanged)
			{
				Debugger.Log("ProcessConversionData() dataChanged : " + dataChanged);
				// update the player if the data has changed.
				m_playerServer.UpdateAcquisition(m_player.objectID, playerAcquisition);
			}
			m_conversionData = null;
        }
    }

    /// <summary>
    /// Null fields become empty strings, so all five parameters are always present, under the
    /// snake_case names shown.
    /// </summary>
    private void SendAcquisitionEvent(Player.Acquisition playerAcquisition, string eventName)
    {

        Dispatcher.Param status = new Dispatcher.Param()
            {
                name = "status",
                value = playerAcquisition.status != null ? playerAcquisition.status : string.Empty
            };

            Dispatcher.Param source = new Dispatcher.Param()
            {
                name = "source",
                value = playerAcquisition.source != null ? playerAcquisition.source : string.Empty
            };

            Dispatcher.Param sourceHash = new Dispatcher.Param()
            {
                name = "source_hash",
                value = playerAcquisition.sourceHash != null ? playerAcquisition.sourceHash : string.Empty
            };
            
            Dispatcher.Param campaign = new Dispatcher.Param()
            {
                name = "campaign",
                value = playerAcquisition.campaign != null ? playerAcquisition.campaign : string.Empty
            };
            
            Dispatcher.Param campaignHash = new Dispatcher.Param()
            {
                name = "campaign_hash",
                value = playerAcquisition.campaignHash != null ? playerAcquisition.campaignHash : string.Empty
            };

            Dispatcher.Param[] eventParams = new Dispatcher.Param[]
            {
                status,
                source,
                sourceHash,
                campaign,
                campaignHash
            };

            Dispatcher.SendEvent(eventName, eventParams);
    }

    private void HandleRecievedCountryCode(string countryCode)
    {
        // A null or empty code does not use up the single send; the first non-empty code does.
        if (!m_sentCountryCode && !string.IsNullOrEmpty(countryCode))
        {
            m_sentCountryCode = true;

            // On success PlayerServer hands the returned player to SetPlayer, which re-runs
            // ProcessConversionData.
            m_playerServer.UpdatePlayer(countryCode);
        }
    }

    /// <summary>
    /// The token argument is not used; only the acceptance event is sent.
    /// </summary>
    public void GotNotificationToken(string token)
    {
        Dispatcher.SendEvent("push_notifications_accepted_ios");
    }

    public void SetPlayer(Player player)
    {
        // A null player is ignored, leaving any earlier player and any pending conversion data in
        // place.
        if (player != null)
        {
            m_player = player;
            if (string.IsNullOrEmpty(m_player.country))
            {
                // Runs only while the server record has no country, so a player that already has
                // one never triggers this product locale request.
                DeviceSettingsManager.Instance.Settings.RequestProductLocale(ProductManager.Instance.GetNoAdsProduct());
            }

            //Now that the player exists it is time to send conversion data to the server.
            ProcessConversionData();
        }
    }

    public void PlayerCreated(Player player)
    {
        // The player is stored, and pending conversion data processed, before the new-player event
        // is sent.
        SetPlayer(player);
        EvrarioEvents.SendNewPlayerEvent(player);
    }

    /// <summary>
    /// Failures are only logged by PlayerServer; this delegate takes no action on them.
    /// </summary>
    public void Error() { }
}
