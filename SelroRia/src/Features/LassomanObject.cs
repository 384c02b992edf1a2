using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    /// <summary>
    /// Not networked; it is driven by LassomanCrystalEvent's ClientRpc on each client.
    /// </summary>
    internal class LassomanObject : MonoBehaviour
    {
        public Animator Animator;
        public UnityEvent Event;

        // UnityEvents are not synchronised, meaning they need to be setup for each individual client
        public void LassomanReleasedEvent()
        {
            // Null-conditional lets objects carry only an animator or only an event.
            Animator?.SetBool("stop", true);
            Event?.Invoke();
        }
    }
}
