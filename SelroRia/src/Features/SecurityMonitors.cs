/*
 * Runs a networked monitor puzzle in which all player input goes to the server as server RPCs, and
 * the server answers with client RPCs that update triggers, textures, glow and sounds on every
 * client. Five seconds after Awake, the server picks a required monitor, a different open monitor
 * and a selected monitor, then shows the required index through the scene's ContainmentNumber.
 * Players move the selection and press switch. Opening the required monitor finishes the puzzle
 * and locks the triggers.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

public class SecurityMonitors : NetworkBehaviour
{
    private ContainmentNumber ContainmentNumber;
    public List<SecurityMonitor> Monitors = new List<SecurityMonitor>();
    /// <summary>
    /// Index into Monitors; the server keeps it within 0 to Count-1.
    /// </summary>
    private int SelectedMonitor = 0;
    public bool Started = false;
    private bool Finished = false;
    /// <summary>
    /// Index of the monitor drawn with OnTexture, or -1 when none is open; server-side state.
    /// </summary>
    private int MonitorOpen = 0;
    /// <summary>
    /// Target index; the puzzle completes when MonitorOpen equals it.
    /// </summary>
    private int RequiredMonitorOpen = 0;

    public AudioSource MonitorsSfx;
    public AudioSource KeyboardSfx;
    public List<AudioClip> KeyClips;
    public AudioClip SwitchClip;
    public AudioClip EnableClip;
    public AudioClip DisableClip;
    public AudioClip FailClip;
    public AudioClip StartClip;
    public UnityEvent CompleteHost;

    public InteractTrigger IncreaseTrigger;
    public InteractTrigger DecreaseTrigger;
    public InteractTrigger SwitchTrigger;

    private void Awake()
    {
        StartCoroutine(DelayCoroutine());
    }

    IEnumerator DelayCoroutine()
    {
        yield return new WaitForSeconds(5);
        InitialisePuzzle();
    }

    private void InitialisePuzzle()
    {
        // Only the server rolls the puzzle; clients learn the result through the RPCs below.
        if (!IsServer) return;
        RequiredMonitorOpen = Random.Range(0, Monitors.Count);
        MonitorOpen = Random.Range(0, Monitors.Count);
        SelectedMonitor = Random.Range(0, Monitors.Count);
        // Rerolls so the puzzle never begins already solved.
        while (MonitorOpen == RequiredMonitorOpen)
        {
            MonitorOpen = Random.Range(0, Monitors.Count);
        }
        // The open monitor's texture is not sent here; it is first drawn when StartPuzzle
        // broadcasts MonitorOpen.
        SetMonitorActiveClientRpc(SelectedMonitor);
        SetContainmentNumberClientRpc(RequiredMonitorOpen);
    }

    [ClientRpc]
    private void SetContainmentNumberClientRpc(int number)
    {
        // Each client looks up the ContainmentNumber in its own scene at the moment the RPC
        // arrives.
        ContainmentNumber = GameObject.FindObjectOfType<ContainmentNumber>();
        ContainmentNumber.SetNumber(number);
    }

    public void SwitchDoors()
    {
        SwitchDoorsServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void SwitchDoorsServerRpc()
    {
        if (Finished) return;
        int sound;
        // Example: if monitor 2 is open and selected, it closes (-1, disable sound); if none is
        // open and 3 is selected, 3 opens (enable sound); if 2 is open and 3 is selected, nothing
        // changes and the fail sound plays.
        if (MonitorOpen == SelectedMonitor)
        {
            MonitorOpen = -1;
            sound = 1;
        }
        else if (MonitorOpen == -1)
        {
            MonitorOpen = SelectedMonitor;
            sound = 2;
        }
        else
        {
            sound = 3;
        }
        UpdatePuzzleClientRpc(MonitorOpen, false, sound);
        // The value -1 never matches a valid index, so closing a monitor cannot finish the puzzle;
        // Finished makes later switches return early.
        if (RequiredMonitorOpen == MonitorOpen)
        {
            Finished = true;
            // CompleteHost is invoked only on the server.
            CompleteHost.Invoke();
            FinishPuzzleClientRpc();
        }
    }

    [ClientRpc]
    private void FinishPuzzleClientRpc()
    {
        IncreaseTrigger.interactable = false;
        DecreaseTrigger.interactable = false;
        SwitchTrigger.interactable = false;
    }

    public void StartPuzzle()
    {
        StartPuzzleServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void StartPuzzleServerRpc()
    {
        Started = true;
        // A sound value of 0 matches no case, so only the start and key sounds play.
        UpdatePuzzleClientRpc(MonitorOpen, true, 0);
    }

    [ClientRpc]
    private void UpdatePuzzleClientRpc(int monitorOpen, bool starting, int sound)
    {
        if (starting)
        {
            IncreaseTrigger.interactable = true;
            DecreaseTrigger.interactable = true;
            SwitchTrigger.interactable = true;
            MonitorsSfx.PlayOneShot(StartClip);
        }

        PlayKeySound();
        switch (sound)
        {
            case 1:
                MonitorsSfx.PlayOneShot(DisableClip);
                break;
            case 2:
                MonitorsSfx.PlayOneShot(EnableClip);
                break;
            case 3:
                MonitorsSfx.PlayOneShot(FailClip);
                break;
        }
        // When monitorOpen is -1, every monitor shows OffTexture.
        for (int i = 0; i < Monitors.Count; i++)
        {
            if (i == monitorOpen)
                Monitors[i].Renderer.material.SetTexture("_BaseColorMap", Monitors[i].OnTexture);
            else
                Monitors[i].Renderer.material.SetTexture("_BaseColorMap", Monitors[i].OffTexture);
        }
    }

    private void PlayKeySound()
    {
        var index = Random.Range(0, KeyClips.Count);
        KeyboardSfx.PlayOneShot(KeyClips[index]);
    }

    public void IncreaseSelectedMonitor()
    {
        UpdateSelectedScreenServerRpc(true);
    }

    public void DecreaseSelectedMonitor()
    {
        UpdateSelectedScreenServerRpc(false);
    }

    [ServerRpc(RequireOwnership = false)]
    private void UpdateSelectedScreenServerRpc(bool increase)
    {
        // The selection stops at either end instead of wrapping, and the highlight is re-sent even
        // when the index did not change.
        if (increase && SelectedMonitor < Monitors.Count - 1)
        {
            SelectedMonitor++;
        }

        if (!increase && SelectedMonitor > 0)
        {
            SelectedMonitor--;
        }

        SetMonitorActiveClientRpc(SelectedMonitor);
    }

    [ClientRpc]
    private void SetMonitorActiveClientRpc(int monitor)
    {
        MonitorsSfx.PlayOneShot(SwitchClip);
        PlayKeySound();
        foreach (var screen in Monitors)
        {
            screen.Renderer.material.SetColor("_EmissiveColor", Color.white * 2);
        }
        // The selected monitor glows at 6 times white while the others stay at 2.
        Monitors[monitor].Renderer.material.SetColor("_EmissiveColor", Color.white * 6);
    }
}
