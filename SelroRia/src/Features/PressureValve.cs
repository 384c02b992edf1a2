/*
 * One valve of a puzzle with three positions, 0 to 2, starting at 1. Each step moves the puzzle
 * total by ValveValue through PressureValvePuzzleController. Any client can request a turn. The
 * server applies it, checks completion after every request and broadcasts the new position. Each
 * client then animates the valve, locks both triggers for a second and re-enables only the
 * directions still open.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using Unity.Netcode;

namespace SelroRia.Features;

internal class PressureValve : NetworkBehaviour
{
    public PressureValvePuzzleController Controller;
    private int ValveState = 1;
    public int ValveValue = 0;

    public Animator ValveAnimator;

    public InteractTrigger LeftTrigger;
    public InteractTrigger RightTrigger;

    public AudioSource ValveAudio;
    public AudioClip ValveAudioClip;

    public ParticleSystem Particles;

    public TMP_Text LeftText;
    public TMP_Text RightText;

    public bool Completed;

    public void TurnRight()
    {
        TurnValveServerRpc(false);
    }

    public void TurnLeft()
    {
        TurnValveServerRpc(true);
    }

    /// <summary>
    /// Meant to run on the server. It stores the value locally and pushes it to clients, whose
    /// labels show it as +value on the left and -value on the right.
    /// </summary>
    public void InitialiseValve(int value)
    {
        ValveValue = value;
        InitialiseValveClientRpc(value);
    }

    [ClientRpc]
    private void InitialiseValveClientRpc(int value)
    {
        ValveValue = value;
        LeftText.text = ("+" + value.ToString());
        RightText.text = ("-" + value.ToString());
    }

    [ServerRpc(RequireOwnership = false)]
    public void TurnValveServerRpc(bool left)
    {
        // A right turn below 2 raises the state and subtracts ValveValue; a left turn above 0
        // lowers the state and adds it. A turn past either end does nothing.
        if (!left && ValveState < 2)
        {
            ValveState++;
            Controller.AddValue(false, ValveValue);
        }
        else if (left && ValveState > 0)
        {
            ValveState--;
            Controller.AddValue(true, ValveValue);
        }
        
        Controller.CheckPuzzleCompletion();

        TurnValveClientRpc(ValveState);
    }

    [ClientRpc]
    private void TurnValveClientRpc(int valveState)
    {
        ValveAnimator.SetInteger("valveState", valveState);

        // Both triggers are disabled on every turn, even a refused one past an end, until the
        // one-second delay restores them.
        LeftTrigger.interactable = false;
        RightTrigger.interactable = false;

        ValveAudio.PlayOneShot(ValveAudioClip);

        StartCoroutine(EnableDelayCoroutine());
    }

    private IEnumerator EnableDelayCoroutine()
    {
        yield return new WaitForSeconds(1);

        SetValveTriggers();
        
        Particles.Play();
    }

    private void SetValveTriggers()
    {
        // When Completed is set, the re-enable step keeps both triggers off.
        if (Completed)
        {
            LeftTrigger.interactable = false;
            RightTrigger.interactable = false;
            return;
        }

        LeftTrigger.interactable = true;
        RightTrigger.interactable = true;

        // At an end position only the direction that could move further stays usable.
        if (ValveState == 0) LeftTrigger.interactable = false;
        else if (ValveState == 2) RightTrigger.interactable = false;
    }
}
