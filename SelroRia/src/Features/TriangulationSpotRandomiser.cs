/*
 * Keeps one of several triangulation spots and despawns the rest. The server builds a
 * System.Random from the save's spot seed, so the same save keeps the same spot. A coroutine waits
 * until every listed spot is spawned and every player has reported through NotifyServerRpc, then
 * removes the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class TriangulationSpotRandomiser : NetworkBehaviour
    {
        public List<TriangulationSpot> TriangulationSpots;
        public int TriangulationSpotSeed;
        /// <summary>
        /// Counts NotifyServerRpc calls on the server, the host's own call included.
        /// </summary>
        private int PlayersLoaded = 0;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Debug.Log("NETWORKSPAWN");
            NotifyServerRpc();

            if (IsServer)
            {
                Debug.Log("NETWORKSPAWN ON THE SERVER");
                TriangulationSpotSeed = SelroRiaPlugin.CurrentSave.GetTriangulationSpotSeed();

                System.Random rnd = new System.Random(TriangulationSpotSeed);
                // Next's upper bound is exclusive, so keptSpot always falls within 0..Count-1.
                int keptSpot = rnd.Next(0, TriangulationSpots.Count);
                Debug.Log("GONNA DO THE THEING");
               StartCoroutine(DelayCoroutine(keptSpot));
            }
        }

        [ServerRpc(RequireOwnership = false)]
        void NotifyServerRpc()
        {
            PlayersLoaded++;
        }

        IEnumerator DelayCoroutine(int keptSpot)
        {
            Debug.Log("START OF COROUTINE");
            // Wait until all instances are fully spawned
            while (TriangulationSpots.Any(spot => spot == null || spot.NetworkObject == null || !spot.NetworkObject.IsSpawned))
            {
                Debug.Log("HEYWEREKJAGSKYTRUGKTSA");
                yield return null; // Wait for the next frame
            }

            // Spots are removed only once every connected player has reported.
            while (PlayersLoaded < GameNetworkManager.Instance.connectedPlayers)
            {
                Debug.Log("PENIS");
                yield return null;
            }

            Debug.Log("END OF COROUTINE");
            DestroyExtraTriangulationSpots(keptSpot);
        }

        void DestroyExtraTriangulationSpots(int keptSpot)
        {
            // Despawns every index except keptSpot. With four spots and keptSpot 2, indices 0, 1
            // and 3 are removed.
            for (int i = 0; i < TriangulationSpots.Count; i++)
            {
                Debug.Log("HEY WE ARE TRYING TO DELETE THINGS");
                if (i != keptSpot)
                {
                    TriangulationSpots[i].NetworkObject.Despawn();
                }
            }
        }
    }
}
