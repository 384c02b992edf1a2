/*
 * Lets a scene event despawn a referenced network object; the call does nothing on clients and
 * skips a null reference.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class NetworkObjectRemover : NetworkBehaviour
    {
        public NetworkObject networkObject;
        public bool RemoveInOrbit;

        public void RemoveObject()
        {
            if (!IsServer) return;
            // despawn object when called
            if (networkObject != null)
            {
                networkObject.Despawn();
            }
        }
    }
}
