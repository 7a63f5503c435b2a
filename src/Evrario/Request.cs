using System.Collections;

namespace Evrario
{
    /// <summary>
    /// One call to the game server: the endpoint (and object id in it) with an optional action, the
    /// args the options wrote, and a payload sent as it is.
    /// </summary>
    public class Request
    {
        public class RequestData
        {
            public Hashtable args = new Hashtable();
        }

        public string method = "GET";
        public string endpoint;
        public string uriObject;
        public string action;
        public object unAuthPayload;
        public RequestData requestData = new RequestData();

        // Successful answers are kept on disk and handed to a cache callback on later requests.
        public bool cacheToDisk = false;
        // A request that fails to reach the server is kept on disk and sent again at the next start.
        public bool retryRequestFromDisk = false;

        public Hashtable ToHashtable()
        {
            Hashtable table = new Hashtable();
            table.Add("method", method);
            table.Add("endpoint", endpoint);
            table.Add("uriObject", uriObject);
            table.Add("action", action);
            table.Add("args", requestData.args);
            table.Add("payload", unAuthPayload);
            return table;
        }
    }

    public class BaseOptions
    {
        // A newer request of the same group replaces one still waiting in the queue.
        public string requestGroupId = null;
        // Seconds a cached answer stays usable; 0 keeps it for ever.
        public long cacheTimeOut = 0;

        public virtual void UpdateArgs(Hashtable args)
        {
        }
    }

    public class ResponseObjectHandler
    {
        public Hashtable data;

        public ResponseObjectHandler(Hashtable responseData)
        {
            data = responseData;
        }

        public Hashtable GetHitTable(int index)
        {
            ArrayList hits = data["hits"] as ArrayList;
            return hits != null && index < hits.Count ? hits[index] as Hashtable : null;
        }

        public T GetHitFromIndex<T>(int index) where T : ServerObjectBase, new()
        {
            Hashtable hit = GetHitTable(index);
            if (hit == null)
            {
                return null;
            }

            T result = new T();
            result.Parse(hit);
            return result;
        }
    }
}
