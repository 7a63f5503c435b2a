using System;
using System.Collections;
using Core.Utils;

namespace Evrario.Utils
{
    /// <summary>
    /// Keeps the save on the game server under the player's id, and merges the server's copy into
    /// the local one when it is loaded.
    /// </summary>
    public class EvrarioSaveDataManager : SaveDataManager
    {
        private const string SAVE_ENDPOINT = "saves";

        public override void LoadFromServer(bool forceKeepServerData = false, Action finishLoadCallback = null)
        {
            base.LoadFromServer(forceKeepServerData, finishLoadCallback);

            Request request = new Request
            {
                method = "GET",
                endpoint = SAVE_ENDPOINT,
                uriObject = Server.Instance.AuthDetails.authPlayerId
            };

            Server.Instance.QueueRequest(request, SAVE_ENDPOINT + "_load", error => Finish(finishLoadCallback), response =>
            {
                Hashtable save = response.GetHitTable(0);
                Hashtable serverData = save != null ? save["data"] as Hashtable : null;
                // A player who never saved has no save on the server yet.
                if (serverData != null)
                {
                    // The merged data differs from what the server holds, so it is sent back.
                    m_savedToCloud = false;
                    CompareData(serverData);
                }
                Finish(finishLoadCallback);
            }, null);
        }

        public override void SaveToServer()
        {
            if (m_savedToCloud)
            {
                return;
            }

            Request request = new Request
            {
                method = "PUT",
                endpoint = SAVE_ENDPOINT,
                uriObject = Server.Instance.AuthDetails.authPlayerId
            };
            request.requestData.args.Add("data", new Hashtable(m_data));

            // A newer save replaces one still waiting to be sent.
            m_savedToCloud = true;
            Server.Instance.QueueRequest(request, SAVE_ENDPOINT + "_save", error => m_savedToCloud = false, null, null);
        }

        private static void Finish(Action finishLoadCallback)
        {
            if (finishLoadCallback != null)
            {
                finishLoadCallback();
            }
        }
    }
}
