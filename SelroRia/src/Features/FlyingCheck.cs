/*
 * Invokes PlayerExplodeEvent with the player's controller when a collider tagged "Player" enters
 * this trigger while that player has jetpackControls set.
 */
using DunGen;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class FlyingCheck : MonoBehaviour
    {
        public InteractEvent PlayerExplodeEvent;
        public void OnTriggerEnter(Collider other)
        {
            if (other.tag == "Player")
            {
                GameNetcodeStuff.PlayerControllerB PlayerController = other.GetComponent<GameNetcodeStuff.PlayerControllerB>();
                if (PlayerController != null && PlayerController.jetpackControls)
                {
                    PlayerExplodeEvent.Invoke(PlayerController);
                }
            }
        }
    }
}
