/*
 * Randomises a wire-cutting puzzle so that every client sees the same layout. Five seconds after
 * Awake, a server RPC picks a material and a distinct label for each wire, and gives each hazard a
 * distinct wire. It then sends the three index arrays to all clients in one client RPC, which
 * applies them. Each hazard copies the material and label of its assigned wire, and the wire and
 * hazard both store the hazard's index as WireHazardId. CutWireDisableHazardClientRpc takes that
 * index and fires the hazard's DisableEvent on every client.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;
using System.Linq;
using TMPro;

namespace SelroRia.Features
{
    class WirePuzzleController : NetworkBehaviour
    {
        public List<CuttableWire> Wires;
        public List<WireHazard> Hazards;
        public List<Material> WireMaterials;

        public List<string> Labels = new List<string>() { "No", "A1000", "A1235", "A1425", "A1735", "A15B2", "A12B2", "A12B5", "A15B3", "A1304", "A2000", "A2250", "A2520", "A2650", "A2470", "A2830", "A25B2", "A23B5", "A22B3", "A22B0", "A26B1", "B1000", "B1235", "B1425", "B1735", "B15B3", "B12B2", "B12B5", "B15B2", "B1304", "B2000", "B2250", "B2520", "B2650", "B2470", "B2830", "B25B2", "B23B5", "B22B3", "B22B0", "B26B1" };

        /// <summary>
        /// Index arrays filled on the server and sent to clients: material and label ids run
        /// parallel to Wires, while hazard ids run parallel to Hazards and hold indices into Wires.
        /// </summary>
        int[] WireMaterialIds;
        int[] WireLabelIds;
        int[] WireHazardIds;

        void Awake()
        {
            StartCoroutine(DelayCoroutine());
            // The coroutine's first step is the 5 s wait, so these arrays are allocated before
            // InitialisePuzzle reads them; the inspector lists must already be filled by Awake.
            WireMaterialIds = new int[Wires.Count];
            WireLabelIds = new int[Wires.Count];
            WireHazardIds = new int[Hazards.Count];
        }

        IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5f);
            InitialisePuzzle();
        }

        void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        [ServerRpc]
        private void InitialisePuzzleServerRpc()
        {
            for (int i = 0; i < Wires.Count; i++)
            {
                // Materials may repeat between wires; only labels are kept distinct.
                WireMaterialIds[i] = UnityEngine.Random.Range(0, WireMaterials.Count);

                bool picked = false;
                int randLabel = 0;
                // WireLabelIds starts zero-filled, so index 0 already counts as used and the first
                // label is never drawn; with 41 labels, more than 40 wires would keep this loop
                // from ending.
                while (!picked)
                {
                    randLabel = UnityEngine.Random.Range(0, Labels.Count);
                    if (!WireLabelIds.Contains(randLabel)) { picked = true; }
                }
                WireLabelIds[i] = randLabel;
            }

            for (int i = 0; i < Hazards.Count; i++)
            {
                bool picked = false;
                int wireIndex = 0;
                while (!picked)
                {
                    wireIndex = UnityEngine.Random.Range(0, Wires.Count);
                    // The check is against the hazards already assigned, so each gets a distinct
                    // wire. Hazards.Count must not exceed Wires.Count or the loop never ends.
                    if (!WireHazardIds.Take(i).Contains(wireIndex)) { picked = true; }
                }
                WireHazardIds[i] = wireIndex;
                // Hazard i now stands for wire WireHazardIds[i]; the client RPC sets the same id
                // again on every client.
                Hazards[i].WireHazardId = i;
            }

            // The whole arrays go to clients so they apply the server's random picks instead of
            // rolling their own.
            InitialisePuzzleClientRpc(WireMaterialIds, WireLabelIds, WireHazardIds);
        }

        [ClientRpc]
        private void InitialisePuzzleClientRpc(int[] MaterialIds, int[] LabelIds, int[] HazardIds)
        {
            for (int i = 0; i < Wires.Count; i++)
            {
                Wires[i].WireRenderer.material = WireMaterials[MaterialIds[i]];
                Wires[i].CutWireRenderer.material = WireMaterials[MaterialIds[i]];
                Wires[i].Label.text = Labels[LabelIds[i]];
                // HasWire is set only on wires that some hazard was assigned to; the other wires
                // keep their inspector value.
                if (HazardIds.Contains(i))
                {
                    Wires[i].HasWire = true;
                }
            }

            for (int i = 0; i < Hazards.Count; i++)
            {
                // A hazard takes its wire's look; for example, HazardIds[1] = 4 gives hazard 1 the
                // material and label of wire 4, and sets wire 4's WireHazardId to 1.
                Hazards[i].WireRenderer.material = WireMaterials[MaterialIds[HazardIds[i]]];
                Hazards[i].Label.text = Labels[LabelIds[HazardIds[i]]];
                Hazards[i].WireHazardId = i;
                Wires[HazardIds[i]].WireHazardId = i;
            }
        }

        [ClientRpc]
        public void CutWireDisableHazardClientRpc(int HazardId)
        {
            // HazardId indexes Hazards directly, so a value outside 0..Hazards.Count-1 throws.
            Hazards[HazardId].DisableWireHazard();
        }
    }

    /// <summary>
    /// Passive half of a wire/hazard pair: the controller sets its id, material and label, and
    /// DisableEvent runs whatever the inspector hooks up when the controller's disable RPC targets
    /// it.
    /// </summary>
    class WireHazard : MonoBehaviour
    {
        public int WireHazardId;
        public Renderer WireRenderer;
        public TMP_Text Label;
        public UnityEvent DisableEvent;

        public void DisableWireHazard()
        {
            DisableEvent.Invoke();
        }
    }
}
