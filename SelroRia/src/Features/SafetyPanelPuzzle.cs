/*
 * Sets up and runs a wire-cutting puzzle over the network. Five seconds after spawn it requests
 * three distinct random indexes from 0 to 7 from the server, and each client lights those LEDs and
 * flags those wires as safety wires. Every wire gets this panel as its controller. CheckWiresCut
 * fires the finish events once all flagged wires are cut.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

internal class SafetyPanelPuzzle : NetworkBehaviour
{
    [Header("References")] public List<MeshRenderer> LedRenderers;

    public List<SafetyWire> SafetyWires;

    [Header("Settings")]
    public Material LedOn;

    public AudioSource WirePanelSfx;
    public AudioClip FinishPuzzleClip;
    public UnityEvent FinishEventHost;
    public UnityEvent FinishEventClients;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Initialisation is delayed so that dungeon generation has time to finish first.
        StartCoroutine(DelayCoroutine());
    }

    private IEnumerator DelayCoroutine()
    {
        // Have to do it this way because the generation from dungen isn't set until a few frames into the game, I don't like this either, I know its shit
        yield return new WaitForSeconds(5f);
        InitialisePuzzle();
    }

    private void InitialisePuzzle()
    {
        InitialisePuzzleServerRpc();
        foreach (var wire in SafetyWires)
        {
            wire.Controller = this;
        }
    }

    [ServerRpc]
    private void InitialisePuzzleServerRpc()
    {
        // The -1 sentinels can never match a rolled index, so Contains only rejects repeats. For
        // example, 3 then 3 again makes the second roll repeat.
        var finalIndexes = new int[] { -1, -1, -1 };
        for (var i = 0; i < finalIndexes.Length; i++)
        {
            // The integer upper bound is exclusive, so indexes run 0 to 7, and both lists need at
            // least eight entries.
            var index = Random.Range(0, 8);
            while (finalIndexes.Contains(index)) index = Random.Range(0, 8);
            finalIndexes[i] = index;
        }

        SetSafetyWiresClientRpc(finalIndexes);
    }

    [ClientRpc]
    private void SetSafetyWiresClientRpc(int[] wires)
    {
        for (var i = 0; i < wires.Length; i++)
        {
            // The same index selects the LED and the wire, so both lists must be in matching
            // order.
            LedRenderers[wires[i]].material = LedOn;
            SafetyWires[wires[i]].IsSafety = true;
        }
    }

    public void CheckWiresCut()
    {
        // If no wire is flagged as a safety wire, finished stays true and the puzzle completes.
        var finished = true;
        foreach (var wire in SafetyWires)
            if (wire.IsSafety && !wire.isCut)
            {
                finished = false;
            }

        // The host event runs only locally, and the client event and sound go out by RPC.
        if (finished)
        {
            // Host
            FinishEventHost.Invoke();

            // Client
            FinishEventClientRpc();
        }
    }

    [ClientRpc]
    private void FinishEventClientRpc()
    {
        FinishEventClients.Invoke();
        WirePanelSfx.PlayOneShot(FinishPuzzleClip);
    }
}
