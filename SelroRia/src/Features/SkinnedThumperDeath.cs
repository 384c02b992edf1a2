/*
 * On the server only, ThumperKilled finds an Exterminator in the scene and raises its thumper
 * count, so calls on clients change nothing.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class SkinnedThumperDeath : NetworkBehaviour
    {
        private Exterminator Exterminator;
        public void ThumperKilled()
        {
            if(IsServer)
            {
                Exterminator = FindAnyObjectByType<Exterminator>();
                if(Exterminator != null) Exterminator.IncreaseThumperCount();
            }
        }
    }
}
