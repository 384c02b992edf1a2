/*
 * Runs a networked lever-order puzzle. The server shuffles the numbers 1..N into a hidden order,
 * and each lever pull passed to AddToSequence fills the next empty input slot. That new entry is
 * checked against the hidden order at the same position. A mismatch clears the input and makes
 * every client lock the levers, then reset them after a delay. Correct pulls at certain positions
 * advance the citadel event stage, and a full match fires the completion events on the server and
 * on clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;
using Random = System.Random;

namespace SelroRia.Features
{
    internal class SequenceLeversController : NetworkBehaviour
    {
        [SerializeField]
        private List<SequenceLever> SequenceLevers;

        [SerializeField]
        private CitadelEventController CitadelEventController;

        /// <summary>
        /// Holds the values 1..N in shuffled order, while SequenceInput uses 0 to mark an empty
        /// slot, which is why stored values are lever indices plus one.
        /// </summary>
        private int[] Sequence;
        private int[] SequenceInput;

        /// <summary>
        /// Seconds the levers stay locked after a wrong pull before they reset.
        /// </summary>
        public float ResetLeversDelayTimer = 1.5f;

        public bool StartEnabled;
        /// <summary>
        /// Only EnableLevers sets this, so levers enabled through StartEnabled at initialisation
        /// leave it false, and ForceComplete then does nothing.
        /// </summary>
        public bool HasStarted;

        public UnityEvent SequenceCompleted;
        public UnityEvent SequenceCompletedClients;

        private void Start()
        {
            InitialiseSequenceServerRpc();
        }

        [ServerRpc]
        private void InitialiseSequenceServerRpc()
        {
            int totalLevers = SequenceLevers.Count;
            Sequence = new int[totalLevers];
            SequenceInput = new int[totalLevers];

            // Generate numbers
            List<int> numbers = new List<int>();
            // The values start at 1 because 0 means empty in SequenceInput.
            for (int i = 0; i < totalLevers; i++)
            {
                numbers.Add(i + 1);
            }

            // Shuffle
            for (int i = 0; i < totalLevers; i++)
            {
                // Draws without replacement: with N=3, picking index 1 from [1,2,3] stores 2 and
                // leaves [1,3], so the result is always a permutation.
                int randomIndex = UnityEngine.Random.Range(0, numbers.Count);
                Sequence[i] = numbers[randomIndex];
                numbers.RemoveAt(randomIndex);
            }

            if (StartEnabled)
            {
                EnableLeversClientRpc();
            }
        }

        /// <summary>
        /// The argument is a zero-based lever index and is stored plus one. If no slot is empty,
        /// the position stays 0 and slot 0 is checked again.
        /// </summary>
        public void AddToSequence(int sequenceId)
        {
            int currentSequencePosition = 0;
            for (int i = 0; i < SequenceInput.Length; i++)
            {
                if (SequenceInput[i] == 0)
                {
                    SequenceInput[i] = sequenceId + 1;
                    currentSequencePosition = i;
                    break;
                }
            }

            CheckSequenceMatch(currentSequencePosition);
        }

        private void CheckSequenceMatch(int sequencePosition)
        {
            // Only the newest entry is compared, because every earlier entry already matched when
            // it was added.
            if(Sequence[sequencePosition] != SequenceInput[sequencePosition])
            {
                for(int i = 0; i < SequenceInput.Length; i++)
                {
                    SequenceInput[i] = 0;
                }

                ResetLeversClientRpc();
            }
            else
            {
                if(CitadelEventController != null)
                {
                    // Positions are zero-based, so the second, fourth and sixth correct pulls set
                    // stages 2, 3 and 4.
                    switch(sequencePosition)
                    {
                        case 1:
                            CitadelEventController.SetEventStageServer(2);
                            break;
                        case 3:
                            CitadelEventController.SetEventStageServer(3);
                            break;
                        case 5:
                            CitadelEventController.SetEventStageServer(4);
                            break;

                    }
                }

                // This is true only once the last slot holds the right value, since any empty slot
                // still holds 0.
                if(Sequence.SequenceEqual(SequenceInput))
                {
                    SequenceCompleted.Invoke();
                    SequenceCompletedClientRpc();
                }
            }
        }

        [ClientRpc]
        private void SequenceCompletedClientRpc()
        {
            SequenceCompletedClients.Invoke();

            foreach(SequenceLever lever in SequenceLevers)
            {
                lever.CompleteLever();
            }
        }

        private IEnumerator ResetLeversDelayCoroutine()
        {
            yield return new WaitForSeconds(ResetLeversDelayTimer);

            ResetLevers();
        }

        [ClientRpc]
        private void ResetLeversClientRpc()
        {
            foreach (SequenceLever lever in SequenceLevers)
            {
                // Interaction is turned off so no pulls are taken while the delayed reset is
                // pending.
                lever.InteractTrigger.interactable = false;
            }

            StartCoroutine(ResetLeversDelayCoroutine());
        }

        private void ResetLevers()
        {
            foreach (SequenceLever lever in SequenceLevers)
            {
                lever.ResetLever();
            }
        }

        public void EnableLevers()
        {
            HasStarted = true;
            EnableLeversClientRpc();
        }

        [ClientRpc]
        private void EnableLeversClientRpc()
        {
            foreach (SequenceLever lever in SequenceLevers)
            {
                lever.SetLeverEnabled();
            }
        }

        public void ForceComplete()
        {
            ForceCompleteServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ForceCompleteServerRpc()
        {
            // Requests are ignored until EnableLevers has run on the server.
            if (HasStarted)
            {
                SequenceCompleted.Invoke();
                SequenceCompletedClientRpc();
            }
        }
    }
}
