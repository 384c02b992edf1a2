/*
 * Completes a puzzle once every machine in pressureMachines has been stable together for
 * PressureTimeGoal seconds in total. The server polls the machines every half second and sends
 * clients only changes in the combined state. Every instance advances its own timer while that
 * state is true. When the server's timer reaches the goal it fires CompletedEvent and notifies
 * clients. Clients then lock every machine, play the finish sound, release steam in sequence and
 * fire CompletedEventClients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace SelroRia.Features;

internal class PressureMachineController : NetworkBehaviour
{
    private float PressureKeptTimer;
    public float PressureTimeGoal;

    private float CheckDelay = 0.5f; //I want it to only check every X delayed times, this implements that

    public List<PressureMachine> pressureMachines;

    private float Progress = 0;

    private bool AllMachinesStable = false;
    private bool AllMachineStablePrevious = false;

    public List<ParticleSystem> Particles;

    public AudioSource PressureAudiosource;
    public AudioSource PressureAudiosource2;
    public AudioClip PressureClip;

    public AudioClip IncreaseSound;
    public AudioClip StopSound;

    public UnityEvent CompletedEvent;
    public UnityEvent CompletedEventClients;

    private bool Completed = false;

    private void Update()
    {
        if (Completed) return;

        if (AllMachinesStable)
        {
            // The timer is never reset when stability breaks, so time from separate stable spells
            // adds up.
            if (PressureKeptTimer < PressureTimeGoal)
            {
                PressureKeptTimer += Time.deltaTime;
            }
            else
            {
                // Only the server decides completion. Clients keep the timer at or near the goal
                // until the RPC arrives.
                if (IsServer)
                {
                    Completed = true;
                    CompletedEvent.Invoke();
                    EventCompletedClientRpc();
                }
            }
        }

        // Progress runs from 0 to 1 as the timer nears the goal. Volume and pitch rise from 0.5 by
        // twice the progress, so halfway gives 0.5 + 0.5/0.5 = 1.5.
        Progress = (1 / PressureTimeGoal) * PressureKeptTimer;

        PressureAudiosource.volume = 0.5f + (Progress / 0.5f);
        PressureAudiosource.pitch = 0.5f + (Progress / 0.5f);

        if (!IsServer) return;
        
        if (CheckDelay > 0)
        {
            CheckDelay -= Time.deltaTime;
        }
        else
        {
            CheckDelay = 0.5f;
            bool allStable = true;
            foreach (var machine in pressureMachines)
            {
                if (!machine.IsStable)
                {
                    allStable = false;
                }
            }

            AllMachinesStable = allStable;

            // Only transitions are sent, giving one RPC per change rather than one per check.
            if (AllMachinesStable != AllMachineStablePrevious)
            {
                AllMachineStablePrevious = AllMachinesStable;
                
                SetMachineStableStateClientRpc(AllMachinesStable);
            }
        }
    }

    [ClientRpc]
    private void SetMachineStableStateClientRpc(bool AllStable)
    {
        AllMachinesStable = AllStable;

        if (AllStable) PressureAudiosource2.PlayOneShot(IncreaseSound);
        else PressureAudiosource2.PlayOneShot(StopSound);
    }

    [ClientRpc]
    private void EventCompletedClientRpc()
    {
        Completed = true;
        // Pins the timer at the goal so clients whose timers lagged show full progress.
        PressureKeptTimer = PressureTimeGoal;
        PressureAudiosource.PlayOneShot(PressureClip);
        StartCoroutine(SteamCoroutine());

        foreach (var machine in pressureMachines)
        {
            machine.Completed = true;
        }
        
        CompletedEventClients.Invoke();
    }

    private IEnumerator SteamCoroutine()
    {
        foreach (var particle in Particles)
        {
            yield return new WaitForSeconds(0.1f);

            particle.Play();
        }
    }
}
