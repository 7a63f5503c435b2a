/*
 * Wraps the Users request calls for creating, fetching and updating the player, and the calls that
 * update its acquisition data. It reports results to one delegate that implements IDelegateCreate.
 * Create, get and country-update successes each take the first hit of the response and pass it on.
 * Create also saves the returned auth details and initializes analytics with the new id before the
 * delegate is told. Acquisition updates report to no one; their results are only logged.
 */
using System.Collections;
using EvrarioObjects;
using Core.Utils;
using Core.Analytics;
using Core.Debugging;
using Evrario;
using SysaLia;

public class PlayerServer : BaseServer
{
    public interface IDelegateCreate
    {
        void PlayerCreated(Player player);
        void SetPlayer(Player player);
        void Error();
    }

    private IDelegateCreate m_delegateCreate;
    
    /// <summary>
    /// The delegate is also handed to the base class through an `as` cast, so an implementer that
    /// is not a RequestBaseBehaviour gives the base a null.
    /// </summary>
    public PlayerServer(IDelegateCreate myDelegateCreate)
        : base(myDelegateCreate as RequestBaseBehaviour)
    {
        m_delegateCreate = myDelegateCreate;
    }

    //======================================================
	// Basic Create
	//======================================================
    public void CreatePlayer()
    {
        // The locale is the device language code, sent in the unauthenticated create payload.
        string locale = DeviceSettingsManager.Instance.Settings.GetLanguageCode();
        SysaLia.Users.CreateUser(locale, NewPlayerError, NewPlayerSuccess);
    }
    private void NewPlayerSuccess(ResponseObjectHandler response)
    {
        Debugger.Log("created new blank player");

        // Must run first: Handler.Initialize below and every later authenticated request read the
        // player id that SaveAuth stores.
        Server.Instance.AuthDetails.SaveAuth(response);

        // initialize the analytics handler with the proper auth id
        Handler.Initialize(Server.Instance.AuthDetails.authPlayerId);

        // get the hit form the responce
        Player hit = response.GetHitFromIndex<Player>(0);

        // inform whoever registered as the delegate
        m_delegateCreate.PlayerCreated(hit);
    }
    private void NewPlayerError(Hashtable error)
    {
        Debugger.Error("new player failed");
        m_delegateCreate.Error();
    }

    //======================================================
	// Get
	//======================================================
	public void GetPlayer()
	{
        // Asks for exactly one id, the saved auth player id, so the first hit of the response is
        // that player.
        Users.UsersOptions options = new Users.UsersOptions(new string[] {Server.Instance.AuthDetails.authPlayerId});
        Users.GetUsers(options, GetPlayerError, GetPlayerSuccess);
	}
	private void GetPlayerSuccess(ResponseObjectHandler response)
	{
		Debugger.Log("get player success");
        // get the hit form the responce
        Player hit = response.GetHitFromIndex<Player>(0);

        // inform whoever registered as the delegate
        m_delegateCreate.SetPlayer(hit);
	}
	private void GetPlayerError(Hashtable error)
	{
		Debugger.Error("get player failed");
        m_delegateCreate.Error();
	}


    //======================================================
	// Update
	//======================================================
    public void UpdatePlayer(string countryCode)
    {
        // Only the country is filled; every other UpdateOptions field stays null and is left out
        // of the request arguments.
        Users.UpdateOptions options = new Users.UpdateOptions(countryCode);
        Users.UpdateUser(options, UpdatePlayerError, UpdatePlayerSuccess);
    }
    private void UpdatePlayerSuccess(ResponseObjectHandler response)
    {
        Debugger.Log("update player success");
        // get the hit form the responce
        Player hit = response.GetHitFromIndex<Player>(0);

        // inform whoever registered as the delegate
        m_delegateCreate.SetPlayer(hit);
    }
    private void UpdatePlayerError(Hashtable error)
    {
        Debugger.Error("new player failed");
        m_delegateCreate.Error();
    }


    /// <summary>
    /// The player id is passed in explicitly and becomes the request URI object, where UpdatePlayer
    /// uses the saved auth id instead.
    /// </summary>
    public void UpdateAcquisition(string playerID, Player.Acquisition acquisition)
    {
        Users.UpdatePlayerAcquisitionDataOptions options = new Users.UpdatePlayerAcquisitionDataOptions(playerID, acquisition);
        Users.UpdatePlayerAcquisitionData(options, UpdatePlayerAcquisitionError, UpdatePlayerAcquisitionSuccess);
    }
    private void UpdatePlayerAcquisitionSuccess(ResponseObjectHandler response)
    {   
        Debugger.Log("UpdatePlayerAcquisitionSuccess");
    }

    private void UpdatePlayerAcquisitionError(Hashtable error)
    {
        // Logs the numeric error code together with the status from the error table.
        Debugger.Error(((int)error["code"]).ToString()+" :: "+error["status"]);
    }
}
