/*
 * Builds requests against the users endpoint and queues each one on Server.Instance with the
 * caller's error and success callbacks. Each options class extends BaseOptions and writes its own
 * fields into the request arguments after the base arguments are written. Create and Facebook
 * authentication instead carry an unauthenticated payload, because no auth id exists yet or one is
 * being obtained. Both updates target a single user through the request URI object.
 */
using System;
using System.Collections;
using EvrarioObjects;
using Evrario;
using Core.Utils;

namespace SysaLia
{

    public class Users
    {
        public Users()
        { }

        //--------------------
        // Create
        //--------------------

        public static void CreateUser(string locale, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback, Action<ResponseObjectHandler> cacheCallback = null)
        {
            // The only call here that queues with an empty-string group id; the Facebook call
            // passes null instead.
            Request request = new Request {
                method = "POST",
                endpoint = "users"
            };

            request.unAuthPayload = new Hashtable();
            (request.unAuthPayload as Hashtable).Add("locale", locale);

            Server.Instance.QueueRequest( request, string.Empty, errorCallback, successCallback, cacheCallback );
        }

        //--------------------
        // Get
        //--------------------

        public static void GetUsers(UsersOptions requestOptions, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback, Action<ResponseObjectHandler> cacheCallback = null)
        {
            // The fetch is marked not to be cached to disk; the options' cache timeout is still
            // passed to the queue.
            Request request = new Request
            {
                method = "GET",
                endpoint = "users",
                cacheToDisk = false
            };

            requestOptions.UpdateArgs(request.requestData.args);

            string optionID = requestOptions.requestGroupId;

            Server.Instance.QueueRequest(request, optionID, errorCallback, successCallback, cacheCallback, requestOptions.cacheTimeOut);

        }

        public class UsersOptions : BaseOptions
        {
            private string[] m_playerIDs;

            public UsersOptions(string[] playerIDs)
            {
                m_playerIDs = playerIDs;
            }

            public override void UpdateArgs(Hashtable args)
            {
                base.UpdateArgs(args);

                // The id array is added as a single value under "player_ids".
                args.Add("player_ids", m_playerIDs);
            }
        }

        //--------------------
        // Update
        //--------------------

        public static void UpdateUser(UpdateOptions requestOptions, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback, Action<ResponseObjectHandler> cacheCallback = null)
        {
         
            // The URI object is the saved auth player id, so this update always targets the
            // signed-in user.
            Request request = new Request
            {
                method = "PUT",
                endpoint = "users",
                uriObject = Server.Instance.AuthDetails.authPlayerId,
                cacheToDisk = false
            };

            requestOptions.UpdateArgs(request.requestData.args);

            string optionID = requestOptions.requestGroupId;

            Server.Instance.QueueRequest(request, optionID, errorCallback, successCallback, cacheCallback, requestOptions.cacheTimeOut);
        }

        public class UpdateOptions : BaseOptions
        {
            private string m_countryCode;
            private string m_facebookBusinessToken;
            private string m_name;
            private string m_facebookID;
            private string m_facebookAuthCode;

            /// <summary>
            /// Every parameter is optional, so a caller sets only what it changes. For example, new
            /// UpdateOptions("GB") sends just the country.
            /// </summary>
            public UpdateOptions(string countryCode = null, string facebookAuthCode = null, string businessToken = null, string name = null, string facebookID = null)
            {
                m_countryCode = countryCode;
                m_facebookAuthCode = facebookAuthCode;
                m_facebookBusinessToken = businessToken;
                m_name = name;
                m_facebookID = facebookID;
            }

            public override void UpdateArgs(Hashtable args)
            {
                base.UpdateArgs(args);
               

                // Each field is added only when non-empty, so a null or "" value never overwrites
                // anything on the server.
                if (!string.IsNullOrEmpty(m_countryCode))
                {
                    args.Add("country", m_countryCode);
                }

				if(!string.IsNullOrEmpty(m_facebookAuthCode))
                {
                    args.Add("facebook_auth_code", m_facebookAuthCode);
				}

                if(!string.IsNullOrEmpty(m_facebookID))
                {
                    args.Add("facebook_id", m_facebookID);
                }
            
				if(!string.IsNullOrEmpty(m_facebookBusinessToken))
                {
                    args.Add("facebook_business_token", m_facebookBusinessToken);
				}

				if(!string.IsNullOrEmpty(m_name))
                {
                    args.Add("name", m_name);
                }
            }
        }

        //--------------------
        // Update Player Acquisition Data
        //--------------------
        public static void UpdatePlayerAcquisitionData(UpdatePlayerAcquisitionDataOptions options, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback)
        {
            // Unlike UpdateUser, this request sets no cacheToDisk flag and passes no cache
            // timeout.
            Request request = new Request
            {
                method = "PUT",
                endpoint = "users",
                uriObject = options.GetPlayerID()   
            };

            options.UpdateArgs(request.requestData.args);
            string optionID = options.requestGroupId;
            Server.Instance.QueueRequest(request, optionID, errorCallback, successCallback, null);
        }

        public class UpdatePlayerAcquisitionDataOptions : BaseOptions
        {
            private string m_playerID;
            private Player.Acquisition m_acquisition;
            
            
            public UpdatePlayerAcquisitionDataOptions(string playerID, Player.Acquisition acquisition)
            {
                m_playerID = playerID;
                m_acquisition = acquisition;
            }

            public string GetPlayerID()
            {
                return m_playerID;
            }


            public override void UpdateArgs(Hashtable args)
            {
                base.UpdateArgs(args);
                // The acquisition is sent as one nested table under the "acquisition" key.
                args.Add("acquisition", m_acquisition.GenerateHashTable(false));

            }
        }

        //--------------------
        // FB Authenticate
        //--------------------
        public static void FacebookaAuthenticate(FBAuthOptions options, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback, Action<ResponseObjectHandler> cacheCallback = null)
        {
            // The payload is built first; the request then carries both this payload and the base
            // arguments written below.
            Hashtable hashtable = options.GeneratePayload();

            Request request = new Request
            {
                method = "POST",
                endpoint = "users",
                action = "facebook-authenticate",
                unAuthPayload = hashtable
            };

            options.UpdateArgs(request.requestData.args);
            Server.Instance.QueueRequest(request, null, errorCallback, successCallback, cacheCallback);
        }

        public class FBAuthOptions : BaseOptions
        {
            private string m_authPlayer;
            private string m_facebookID;
            private string m_businessToken;
            private string m_authToken;
            private string m_installID;
            private string m_locale;
            private string m_gameID;
            private string m_gameEditionID;
            private string m_gameEditionVersion;

            public FBAuthOptions(string   authPlayerId, 
                                 string   facebookId, 
                                 string   businessToken, 
                                 string   authToken, 
                                 string   isntallId, 
                                 string   locale, 
                                 string   gameId, 
                                 string   gameEditionId,
                                 string   gameEditionversion)
            {
                m_authPlayer = authPlayerId;
                m_facebookID = facebookId;
                m_businessToken = businessToken;
                m_authToken = authToken;
                m_installID = isntallId;
                m_locale = locale;
                m_gameID = gameId;
                m_gameEditionID = gameEditionId;
                m_gameEditionVersion = gameEditionversion;
            }

            public Hashtable GeneratePayload()
            {
                Hashtable payload = new Hashtable();

                // All nine keys are always added, even when their values are null, which Hashtable
                // allows.
                payload.Add("auth_player_id",m_authPlayer);
                payload.Add("facebook_id", m_facebookID);
                payload.Add("facebook_business_token", m_businessToken);
                payload.Add("facebook_auth_code", m_authToken);
                payload.Add("install_id", m_installID);
                payload.Add("locale", m_locale);
                payload.Add("game_id", m_gameID);
                payload.Add("game_edition_id", m_gameEditionID);
                payload.Add("game_edition_version", m_gameEditionVersion);

                return payload;
            }
        }

    }
}
