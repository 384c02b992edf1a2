using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace SelroRia.Features;

/*
 * This puzzle works over multiple components.
 *
 * A "PressureMachine" is a single device. It can take pressure as a state, and can be stable or not.
 * 
 * A "PressureMachineController" keeps state over multiple "Pressure Machines"
 * 
 * It will have a goal time that all machines have to be kept stable for.
 */

internal class PressureMachine : NetworkBehaviour
{
    public Transform PressureMeterTransform;

    public Animator Animator;

    public AudioSource PressureAudio;
    public AudioClip PressureSound;

    public AudioClip StableSound;
    public AudioClip UnstableSound;

    public InteractTrigger Trigger;

    public float PressureDecreaseMultiplier = 0.1f;

    public bool IsStable = false;

    public bool Completed = false;
    private bool CompletedSet = false;

    private float Pressure = 0;

    private Vector3 PressureScale = new Vector3(1, 0, 1);

    private void Update()
    {
        if (Completed)
        {
            // Runs once after completion: fixes the meter at 0.7, plays the stable sound and locks
            // the button.
            if (!CompletedSet)
            {
                PressureScale.y = 0.7f;
                PressureMeterTransform.localScale = PressureScale;

                PressureAudio.PlayOneShot(StableSound);
                Trigger.interactable = false;
                CompletedSet = true;
            }
            
            return;
        }

        // Pressure drains at PressureDecreaseMultiplier per second, e.g. 0.1 takes 3 seconds to
        // fall from 0.9 to 0.6.
        if (Pressure > 0) Pressure -= Time.deltaTime * PressureDecreaseMultiplier;

        // The stable band is strictly between 0.6 and 0.9; the sounds play only when the state
        // changes, not on every frame.
        if (Pressure > 0.6f && Pressure < 0.9f)
        {
            if (IsStable == false)
            {
                IsStable = true;
                PressureAudio.PlayOneShot(StableSound);
            }
        }
        else
        {
            if (IsStable)
            {
                IsStable = false;
                PressureAudio.PlayOneShot(UnstableSound);
            }
        }

        PressureScale.y = Pressure;
        PressureMeterTransform.localScale = PressureScale;
    }

    public void PressButton()
    {
        PressButtonServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void PressButtonServerRpc()
    {
        // The server owns the value: each press adds 0.08, capped at 1, then the result is sent to
        // all clients so their meters match.
        if (Pressure < 1)
        {
            Pressure += 0.08f;

            if (Pressure > 1) Pressure = 1;
        }
        
        PressButtonClientRpc(Pressure);
    }
    
    [ClientRpc]
    private void PressButtonClientRpc(float pressure)
    {
        // Clients overwrite their locally drained value with the server's, keeping gauges in step
        // after every press.
        Pressure = pressure;
        Animator.SetTrigger("press");
        PressureAudio.PlayOneShot(PressureSound);
    }
}
