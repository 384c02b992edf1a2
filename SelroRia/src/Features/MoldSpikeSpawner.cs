/*
 * The server places mold spikes when this object spawns on the network. It picks a point above
 * this object, casts random rays from there against Room geometry and spawns a networked spike on
 * each surface hit. The spikes are kept in nObjects so they are despawned when the spawner is
 * destroyed, and clients are told to set a rendering layer bit on nearby room meshes.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class MoldspikeSpawner : NetworkBehaviour
    {
        public GameObject MoldSpikeObject;
        public int MoldSpikeCount;
        public List<NetworkObject> nObjects = new();

        public override void OnNetworkSpawn()
        {
            if (IsServer) FindMoldSpikePoints();
        }

        void FindMoldSpikePoints()
        {
            // The int overload gives 5 to 19; this value is used only when no ceiling is hit
            // within 30 units.
            float size = Random.Range(5, 20);
            float roomHeight = 0f;
            // raycast up to find Room height
            if (Physics.Raycast(transform.position, Vector3.up, out RaycastHit ceilingHit, 30, LayerMask.GetMask("Room")))
            {
                // Set spawn area size between 1 up and the height
                roomHeight = ceilingHit.distance;
                // The int overload of Random.Range returns -1 or 0, so an 8 unit ceiling puts the
                // origin 3 or 4 units up.
                size = roomHeight / 2 + Random.Range(-1, 1);
            }

            Vector3 spawnPos = transform.position;
            spawnPos.y += size;

            for (int i = 0; i < MoldSpikeCount; i++)
            {
                Vector3 rayDirection = Random.onUnitSphere;
                // A missed ray places nothing, so fewer than MoldSpikeCount spikes can appear.
                if (Physics.Raycast(spawnPos, rayDirection, out RaycastHit surfaceHit, 20, LayerMask.GetMask("Room")))
                {
                    // The rotation turns the spike's up axis onto the surface normal, so spikes
                    // stand out from walls and ceilings alike.
                    Quaternion rotation = Quaternion.FromToRotation(Vector3.up, surfaceHit.normal);
                    GameObject spike = Instantiate(MoldSpikeObject, surfaceHit.point, rotation, gameObject.transform);
                    spike.GetComponent<NetworkObject>().Spawn();
                    spike.transform.SetParent(gameObject.transform);
                    nObjects.Add(spike.GetComponent<NetworkObject>());

                    // Set LayerMask with white light by default
                    ChangeRendererLayerMasksInAreaClientRpc(roomHeight);
                }
            }
        }

        [ClientRpc]
        void ChangeRendererLayerMasksInAreaClientRpc(float radius)
        {
            // The radius is the ceiling distance, which stays 0 when the upward ray missed.
            Collider[] colliders = Physics.OverlapSphere(transform.position, radius, LayerMask.GetMask("Room"));

            foreach (Collider collider in colliders)
            {
                MeshRenderer meshRenderer = collider.GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    // Ignores volumetric light
                    meshRenderer.renderingLayerMask |= 4096;
                }
            }
        }

        public override void OnDestroy()
        {
            foreach (NetworkObject obj in nObjects)
            {
                // The null and IsSpawned checks skip spikes that were already destroyed or
                // despawned.
                if (obj != null && obj.IsSpawned) obj.Despawn();
            }
        }
    }
}
