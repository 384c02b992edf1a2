/*
 * Runs a puzzle where lights are matched to switches. Five seconds after Awake, the server
 * randomises each light's target state and each switch's starting position, then pairs every light
 * with its own switch. It sends the pairing and the states to clients, which colour the LEDs and
 * show the cord to each paired switch. CheckValues declares success once every light's target
 * state equals its paired switch's Switch value. On success it raises PuzzleCompleteEvent and has
 * all clients lock the switches and play the finish effects, and ForceFinish takes the same
 * completion path without checking.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

/// <summary>
/// Per-light scene data: enabled holds the light's target state and connectedId holds the Id of its
/// paired switch, and the server fills in both.
/// </summary>
[System.Serializable]
public class SmallLight
{
    public MeshRenderer Renderer;
    public List<MeshRenderer> CordRenderers;
    public bool enabled;
    public int connectedId;
}

public class LightsPuzzle : NetworkBehaviour
{
    public List<SmallLight> Lights;

    public Material LedOff;
    public Material LedOn;

    public List<LampSwitch> LampSwitches;
    private int[] LightIds;
    private bool[] LightStatuses;
    private bool HasFinished = false;

    public ParticleSystem FinishParticles;
    public AudioSource AudioSource;
    public AudioClip FinishAudioClip;
    public UnityEvent PuzzleCompleteEvent;

    private void Awake()
    {
        // Ids follow list order, so a switch's Id equals its index in LampSwitches, which lets
        // Lights[i].connectedId index LampSwitches directly in CheckValues.
        for (int i = 0; i < LampSwitches.Count; i++)
        {
            LampSwitches[i].Controller = this;
            LampSwitches[i].Id = i;
        }
        StartCoroutine(DelayCoroutine());
    }

    System.Collections.IEnumerator DelayCoroutine()
    {
        yield return new WaitForSeconds(5f);
        InitialisePuzzle();
    }

    private void InitialisePuzzle()
    {
        InitialisePuzzleServerRpc();
    }

    [ServerRpc]
    private void InitialisePuzzleServerRpc()
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        if (IsServer || IsHost)
        {
            LightIds = new int[Lights.Count];
            LightStatuses = new bool[Lights.Count];

            // Slot i holds the switch index chosen for light i, and -1 marks a free slot, which
            // works as a marker because real indices start at 0.
            int[] assignedSwitches = new int[LampSwitches.Count];
            for (int i = 0; i < assignedSwitches.Length; i++)     // Set all to -1 as a default value
            {
                assignedSwitches[i] = -1;
            }

            // Needs at least as many switches as lights, because index i reads LampSwitches[i] and
            // the re-roll loop below only ends once it draws an unused switch.
            for (int i = 0; i < LightIds.Length; i++)    // Set the lights and lampswitches with random statuses, then assign a lightswitch to a light
            {
                bool lightStatus = Random.Range(0f, 1f) < 0.5f ? true : false;
                LightStatuses[i] = lightStatus;
                Lights[i].enabled = lightStatus;

                bool switchStatus = Random.Range(0f, 1f) < 0.5f ? true : false;
                LampSwitches[i].SetLightSwitch(switchStatus);

                int chosenSwitch = Random.Range(0, LampSwitches.Count);

                // With three switches where 0 and 2 are taken, rolls repeat until 1 comes up, so
                // each switch is paired with at most one light.
                while (assignedSwitches.Contains(chosenSwitch))      // Re roll a different light switch if it's already linked to a different light
                {
                    chosenSwitch = Random.Range(0, LampSwitches.Count);
                }
                assignedSwitches[i] = chosenSwitch;
                LightIds[i] = LampSwitches[chosenSwitch].Id;
                Lights[i].connectedId = LampSwitches[chosenSwitch].Id;
            }
            SetSwitchesClientRpc(LightIds, LightStatuses);
        }
    }

    [ClientRpc]
    private void SetSwitchesClientRpc(int[] lightIds, bool[] lightStatuses)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        for (int i = 0; i < lightIds.Length; i++)
        {
            if (lightStatuses[i]) Lights[i].Renderer.material = LedOn;
            else Lights[i].Renderer.material = LedOff;
            // Each light has one cord renderer per switch, and only the renderer for its paired
            // switch is turned on.
            Lights[i].CordRenderers[lightIds[i]].enabled = true;
        }
    }

    public void CheckValues()
    {
        if (HasFinished) return;

        bool hasFinished = true;
        for (int i = 0; i < Lights.Count; i++)
        {
            // A light is satisfied when its paired switch matches the light's target state, for
            // example target on and switch on, and a single mismatch keeps the puzzle open.
            if (LightStatuses[i] != LampSwitches[Lights[i].connectedId].Switch)
            {
                hasFinished = false;
            }
        }

        if (hasFinished)
        {
            HasFinished = true;
            PuzzleCompleteEvent.Invoke();
            FinishPuzzleClientRpc();
        }
    }

    [ClientRpc]
    public void FinishPuzzleClientRpc()
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        foreach (LampSwitch lampSwitch in LampSwitches)
        {
            lampSwitch.Trigger.interactable = false;
        }
        AudioSource.PlayOneShot(FinishAudioClip);
        FinishParticles.Play();
    }

    public void ForceFinish()
    {
        // Sets HasFinished like a real solve, so a later CheckValues call returns at once and the
        // completion event is not raised a second time that way.
        HasFinished = true;
        PuzzleCompleteEvent.Invoke();
        FinishPuzzleClientRpc();
    }
}
