/*
 * Runs a two-stage lever puzzle. Five seconds after Awake the server gives each lever a random
 * goal and a different random starting state. CheckLeverPuzzle acts only on the server: once every
 * lever reports GoalHit it finishes all levers and the second objective, which invokes the
 * server-side event and broadcasts a ClientRpc for the client event. FinishFirstObjective only
 * sets the stage and fires its event.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class FlowMachineController : NetworkBehaviour
    {
        public UnityEvent Finish1Event; 
        public UnityEvent Finish2Event;
        public UnityEvent Finish2EventClient;

        public List<FlowMachineLever> Levers;

        int PuzzleState = 0;

        void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5);
            InitialisePuzzle();
        }

        void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        /// <summary>
        /// Without RequireOwnership = false, only the owning client can send this request.
        /// </summary>
        [ServerRpc]
        void InitialisePuzzleServerRpc()
        {
            foreach(var lever in Levers)
            {
                // The int upper bound is exclusive, so goals lie in 1 to MaxLeverStates-1; with 4
                // states, 1–3.
                var goal = UnityEngine.Random.Range(1, lever.MaxLeverStates);
                lever.UpdateLeverState(goal);
                var startState = UnityEngine.Random.Range(1, lever.MaxLeverStates);
                // Redraws until the start differs from the goal, so no lever begins solved.
                while (goal == startState)
                {
                    startState = UnityEngine.Random.Range(1, lever.MaxLeverStates);
                }
                lever.UpdateLeverCurrentState(startState);
            }
        }

        public void CheckLeverPuzzle()
        {
            if(!IsServer) return;
            // Starts true, and any lever short of its goal clears it.
            bool didWin = true;
            foreach(var lever in Levers)
            {
                if (!lever.GoalHit) didWin = false;
            }
            if (didWin) 
            {
                foreach(var lever in Levers)
                {
                    lever.FinishLeverPuzzle();
                }
                FinishSecondObjective();
            }
        }

        public void FinishFirstObjective()
        {
            PuzzleState = 1;
            Finish1Event.Invoke();
        }

        public void FinishSecondObjective()
        {
            PuzzleState = 2;
            Finish2Event.Invoke();
            FinishSecondObjectiveClientRpc();
        }

        [ClientRpc]
        public void FinishSecondObjectiveClientRpc()
        {
            Finish2EventClient.Invoke();
        }
    }
}
