/*
 * Fires one request out to every GlobalNetworkEvent in the scene. Any client calls
 * InvokeGlobalEvents. The server broadcasts a client RPC, then runs GlobalEventServer on each
 * instance it finds. Each receiving client runs GlobalEventClient on each instance it finds.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class GlobalNetworkEvent : NetworkBehaviour
    {
        public UnityEvent GlobalEventServer;
        public UnityEvent GlobalEventClient;
        
        public void InvokeGlobalEvents()
        {
            InvokeGlobalEventsServerRpc();
        }
        
        [ServerRpc(RequireOwnership = false)]
        public void InvokeGlobalEventsServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            // On a host the client RPC also runs locally, so both the client and server events
            // fire there.
            InvokeGlobalEventClientRpc();
            
            // Server
            List<GlobalNetworkEvent> GlobalEvents = new List<GlobalNetworkEvent>();
            // FindObjectsOfType skips inactive objects by default, so events on disabled instances
            // do not fire.
            GlobalEvents.AddRange(FindObjectsOfType<GlobalNetworkEvent>());

            foreach (GlobalNetworkEvent globalNetworkEvent in GlobalEvents)
            {
                globalNetworkEvent.GlobalEventServer.Invoke();
            }
        }
        
        [ClientRpc]
        void InvokeGlobalEventClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            List<GlobalNetworkEvent> GlobalEvents = new List<GlobalNetworkEvent>();
            GlobalEvents.AddRange(FindObjectsOfType<GlobalNetworkEvent>());

            foreach (GlobalNetworkEvent globalNetworkEvent in GlobalEvents)
            {
                globalNetworkEvent.GlobalEventClient.Invoke();
            }
        }
    }
}
