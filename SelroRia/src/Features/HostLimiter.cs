/*
 * Invokes HostEvent only when this peer is the server or host, so TryInvokeEvent does nothing on a
 * plain client and can be called from any peer.
 */
using UnityEngine;
using Unity.Netcode;
using DunGen.Adapters;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class HostLimiter : NetworkBehaviour
    {
        public UnityEvent HostEvent;

        public void TryInvokeEvent()
        {
            if (IsServer || IsHost)
            HostEvent.Invoke();
        }

        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            base.__initializeRpcs();
        }

        protected override string __getTypeName()
        {
            return "HostLimiter";
        }
    }
}
