/*
 * Posts analytics events to the analytics_events endpoint in two ways. Send queues an
 * authenticated batch, with the events list added to the request arguments by AnalyticsOptions. It
 * passes the options' group id and cache timeout, and marks the request to retry from disk.
 * SendAnonymous posts a single new-install table as an unauthenticated payload under the
 * new_game_installation action, with no group id.
 */
using System;
using System.Collections;
using Evrario;
using Core.Utils;

namespace SysaLia
{
    
    public static class EvrarioAnalytics
    {   
        public static void Send(AnalyticsOptions requestOptions, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback)
        {
            
            Request request = new Request
            {
                method = "POST",
                endpoint = "analytics_events",
                retryRequestFromDisk = true
            };
                   
            // The base arguments are written first, then the events list goes under the "events"
            // key.
            requestOptions.UpdateArgs(request.requestData.args);

            string optionID = requestOptions.requestGroupId;

            Server.Instance.QueueRequest( request, optionID, errorCallback, successCallback, null, requestOptions.cacheTimeOut, null );
        }

        public static void SendAnonymous(Hashtable newInstallEvent, Action<Hashtable> errorCallback, Action<ResponseObjectHandler> successCallback)
        {
           Request request = new Request
            {
                method = "POST",
                endpoint = "analytics_events",
                action = "new_game_installation",
                unAuthPayload = newInstallEvent
            };
            
            Server.Instance.QueueRequest( request, null, errorCallback, successCallback, null );
        }

        public class AnalyticsOptions : BaseOptions
        {
            private ArrayList m_events = new ArrayList();

            public AnalyticsOptions(ArrayList events)
            {
                m_events = events;
            }

            public override void UpdateArgs(Hashtable args)
            {
                base.UpdateArgs(args);

                // Hashtable.Add throws on a key that already exists, so UpdateArgs must run only
                // once on a given argument table.
                args.Add("events", m_events);
            }
        }
    }
}
