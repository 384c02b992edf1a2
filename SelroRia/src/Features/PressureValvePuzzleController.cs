/*
 * Runs a networked valve puzzle. After a five-second delay, the server picks a start value and a
 * distinct value for each valve. It then builds a reachable target by shifting the start once per
 * valve, up or down. Clients receive the start and the target text. Valve use changes CurrentValue
 * through AddValue, which mirrors it to clients, and a separate CheckPuzzleCompletion call
 * compares it with the target. On a match, completion runs once, locking every valve and firing
 * the server and client events.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace SelroRia.Features;

internal class PressureValvePuzzleController : NetworkBehaviour
{
    public List<PressureValve> PressureValves;

    int TargetValue;
    int CurrentValue;
    /// <summary>
    /// Eased copy of CurrentValue shown on DisplayText; it moves 5 units per second, so a jump from
    /// 40 to 50 takes about two seconds to count up.
    /// </summary>
    float CurrentValueDisplay;

    bool Completed;

    public AudioSource AudioSource;
    public AudioClip AudioClip;

    public TMP_Text DisplayText;
    public TMP_Text TargetText;

    public UnityEvent CompleteEvent;
    public UnityEvent CompleteEventClients;

    private void Awake()
    {
        StartCoroutine(DelayCoroutine());
    }

    private IEnumerator DelayCoroutine()
    {
        yield return new WaitForSeconds(5);

        InitialisePuzzle();
    }

    private void InitialisePuzzle()
    {
        InitialisePuzzleServerRpc();
    }

    private void Update()
    { 
        if (CurrentValueDisplay < CurrentValue)
        {
            CurrentValueDisplay += Time.deltaTime * 5;
            Updatetext();
        }
        else if (CurrentValueDisplay > CurrentValue)
        {
            CurrentValueDisplay -= Time.deltaTime * 5;
            Updatetext();
        }
    }

    private void Updatetext()
    {
        DisplayText.text = Mathf.RoundToInt(CurrentValueDisplay).ToString();
    }

    /// <summary>
    /// Changes the value but does not test for completion; callers must call CheckPuzzleCompletion
    /// afterwards to finish the puzzle.
    /// </summary>
    public void AddValue(bool add, int value)
    {
        if (add) CurrentValue += value;
        else CurrentValue -= value;

        SetCurrentValueClientRpc(CurrentValue);
    }

    [ClientRpc]
    public void SetCurrentValueClientRpc(int value)
    {
        CurrentValue = value;
    }

    public void CheckPuzzleCompletion()
    {
        if (CurrentValue == TargetValue && !Completed)
        {
            CompletePuzzle();
        }
    }

    private void CompletePuzzle()
    {
        // Set before the RPC and the event so that repeated checks with a matching value cannot
        // complete twice.
        Completed = true;
        CompletePuzzleClientRpc();

        CompleteEvent.Invoke();
    }

    [ClientRpc]
    private void CompletePuzzleClientRpc()
    {
        AudioSource.PlayOneShot(AudioClip);
        CompleteEventClients.Invoke();

        foreach (var valve in PressureValves)
        {
            valve.LeftTrigger.interactable = false;
            valve.RightTrigger.interactable = false;
            valve.Completed = true;
        }
    }

    [ServerRpc]
    private void InitialisePuzzleServerRpc()
    {
        // Integer Range excludes the maximum, so the start is 40 to 119 and each valve value below
        // is 2 to 21.
        int initialValue = Random.Range(40, 120);

        CurrentValue = initialValue;
        TargetValue = initialValue;

        int extraPasses = Random.Range(0, 1);

        List<int> valveValues = new List<int>();

        //determine valveValues
        foreach (var valve in PressureValves)
        {
            bool unique = false;
            int value = 0;

            // Redraws until the value is new to the list, so no two valves share a value.
            while (!unique)
            {
                value = Random.Range(2, 22);

                if (!valveValues.Contains(value))
                {
                    unique = true;
                }
            }

            valveValues.Add(value);

            valve.InitialiseValve(value); 
        }

        //determine pointers
        List<PressureValve> valvesCopy = new List<PressureValve>();
        valvesCopy.AddRange(PressureValves);

        // The pass count is taken before the loop and each pass removes the valve it used, so each
        // valve shifts the target once, either up or down; the target can therefore equal the
        // start value.
        for (int i = 0, passes = valvesCopy.Count + extraPasses; i < passes; i++)
        {
            bool add = Random.Range(0f, 1f) < 0.5f;
            int index = Random.Range(0, valvesCopy.Count);

            // Example: start 60 with valves 5, 12 and 7; adding 12, subtracting 5 and adding 7
            // gives a target of 74.
            if (add) TargetValue += valvesCopy[index].ValveValue;
            else TargetValue -= valvesCopy[index].ValveValue;

            valvesCopy.RemoveAt(index);
        }

        // Only the target's text reaches clients; TargetValue is assigned only in this server
        // body, so the completion check compares against it only where this ran.
        InitialisePuzzleClientRpc(CurrentValue, TargetValue);
    }

    [ClientRpc]
    private void InitialisePuzzleClientRpc(int currentValue, int targetValue)
    {
        CurrentValue = currentValue;
        //display text
        TargetText.text = targetValue.ToString();
    }

}
