/*
 * Implements a stim whose use count lives on the server and is mirrored to clients. UsesSync is
 * the server's count and Uses each client's copy, refreshed by the client RPC the server sends
 * after Start asks for a sync and after each use. Activation checks the local copy, asks the
 * server to decrement, then either heals the holder or applies a short drunkenness and sprint
 * effect, updating the HUD only on the holder's own machine.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using SelroRia.Features;

namespace SelroRia.Items
{
    class StimItem : GrabbableObject
    {
        public int UsesSync = 2;
        public int Uses = 2;

        public AudioSource StimSfx;
        public AudioClip StimClip;

        public bool HealthStim;

        


        public override void Start()
        {
            base.Start();
            // Passing false only requests the current count, so a newly started instance picks up
            // the server's value without spending a use.
            SyncUsesServerRpc(false);
        }
        private void OnEnable()
        {
        }
        private void OnDisable()
        {
        }
        public override void EquipItem()
        {
            base.EquipItem();
            SetTooltip();
        }
        public override void GrabItem()
        {
            base.GrabItem();
            SetTooltip();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if(Uses>0)
            {
                UseStim();
            }
        }

        private void UseStim()
        {

            SyncUsesServerRpc(true);

            if (HealthStim)
            {
                // Adds one point per pass up to 125, so at most 75 is gained: from 60 the holder
                // reaches 125 after 65 passes and the rest add nothing. Once health is 20 or more,
                // each remaining pass clears the critical-injury state.
                for(int i=0; i<75; i++)
                {
                    if (playerHeldBy.health < 125)
                    {
                        playerHeldBy.health++;
                    }
                    if(playerHeldBy.health >= 20)
                    {
                        playerHeldBy.MakeCriticallyInjured(false);
                    }
                }
            }
            else
            {
                playerHeldBy.drunknessInertia = 18f;
                // Gives a 0.3 second burst of drunkenness speed 8 before it settles at 0.4.
                StartCoroutine(DrunkenNessSpeedCoroutine());
                playerHeldBy.increasingDrunknessThisFrame = true;
                playerHeldBy.sprintMeter = 2f;
            }
            if(GameNetworkManager.Instance.localPlayerController == playerHeldBy)
            {
                // Visor cracks and the health bar are redrawn from the new health value.
                HUDManager.Instance.flashFilter = 0.5f;
                HUDManager.Instance.SetCracksOnVisor(playerHeldBy.health);
                HUDManager.Instance.UpdateHealthUI(playerHeldBy.health, false);
            }
        }

        private void SetTooltip()
        {
            // Control tips belong to the local player, so other machines skip this.
            if(GameNetworkManager.Instance.localPlayerController != playerHeldBy)
            {
                return;
            }
            string tooltip;
            // Covers zero and any negative count.
            if (!(Uses > 0))
            {
                tooltip = "No uses left";
            }
            else
            {
                tooltip = string.Format("{0} uses left", Uses);
            }
            HUDManager.Instance.ChangeControlTip(2, tooltip, false);
        }

        private System.Collections.IEnumerator DrunkenNessSpeedCoroutine()
        {
            playerHeldBy.drunknessSpeed = 8f;
            yield return new WaitForSeconds(0.3f);
            playerHeldBy.drunknessSpeed = 0.4f;
        }

        [ServerRpc(RequireOwnership = false)]
        private void SyncUsesServerRpc(bool remove)
        {
            // Only a real use lowers the server count; the value is broadcast either way so every
            // client ends up with it.
            if(remove)
                UsesSync--;
            SyncUsesClientRpc(UsesSync, remove);
        }
      

        [ClientRpc]
        private void SyncUsesClientRpc(int uses, bool remove)
        {
            Uses = uses;
            // Sound and tooltip refresh run only for a real use, so the sync from Start stays
            // silent.
            if (remove)
            {
                SetTooltip();
                StimSfx.PlayOneShot(StimClip);
            }
            
        }
    }

}
