/*
 * TakeOff makes the ship leave automatically, while PreventShipLeaver finds the start lever and
 * plays its pull effects through a server RPC.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace SelroRia.Features
{
    internal class ShipActions : MonoBehaviour
    {
        private StartMatchLever StartMatchLever;

        public void TakeOff()
        {
            StartOfRound.Instance.ShipLeaveAutomatically(true);
        }

        public void PreventShipLeaver()
        {
            StartMatchLever = FindObjectOfType<StartMatchLever>();
            if(StartMatchLever != null)
            {
                StartMatchLever.PlayLeverPullEffectsServerRpc(true);
            }
        }
    }
}
