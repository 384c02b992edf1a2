/*
 * Runs a networked lever that steps between 0 and MaxLeverStates. Any client's MoveLeverUp or
 * MoveLeverDown becomes a server RPC. The server checks the move, updates LeverState and
 * broadcasts it. Each client then locks both triggers, plays the switch sound and eases the
 * animator's "leverstate" float toward LeverState / MaxLeverStates. When the animation ends,
 * MoveLeverCoroutine re-enables the triggers for the new state. On the server it also records
 * GoalHit, asks LeverController to check the puzzle and, if FinishWhenHit is set, completes the
 * lever on every client.
 */
using System.Collections;
using DunGen;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class FlowMachineLever : NetworkBehaviour
    {
        /// <summary>
        /// When set, reaching LeverGoal at the end of a move completes this lever by itself,
        /// without waiting for the controller.
        /// </summary>
        public bool FinishWhenHit = false;
        public bool Disabled = false;
        public bool Completed = false;

        public int LeverState = 0;
        public int MaxLeverStates = 10;

        public int LeverGoal = 5;
        public bool GoalHit = false;

        
        public Animator LeverAnimator;
        public TMP_Text NumberDisplay;
        public AudioSource LeverSwitchSfx;
        public AudioSource LeverPostSwitchSfx;
        public AudioClip LeverSwitchClipUp;
        public AudioClip LeverSwitchClipDown;
        public AudioClip LeverPostMoveClip;
        public AnimationCurve LeverSwitchCurve;
        public InteractTrigger LeverTriggerDown;
        public InteractTrigger LeverTriggerUp;
        public UnityEvent LeverTriggerEnter;
        /// <summary>
        /// The animator value last written by MoveLeverCoroutine. The next animation starts from
        /// here, so moves chain smoothly.
        /// </summary>
        float LeverAnimationProgress = 0.0f;
        public FlowMachineController LeverController;
        
        void Awake()
        {
            InitLever();
        }

        void InitLever()
        {
            if (Disabled)
            {
                LeverTriggerDown.interactable = false;
                LeverTriggerUp.interactable = false;
            }
            else
            {
                SetLeverTriggers(LeverState);
            }
            
            // Eases the animator back to 0 whatever LeverState holds. When it ends, the coroutine
            // reapplies the triggers for state 0 and, on the server, runs the puzzle check.
            StartCoroutine(MoveLeverCoroutine(0f, 0.6f, 0));
            if (NumberDisplay != null) NumberDisplay.text = LeverGoal.ToString();
        }

        /// <summary>
        /// Clients only get the new number on their display. LeverGoal is set just on the calling
        /// instance, and the server's copy is what GoalHit is compared against.
        /// </summary>
        public void UpdateLeverState(int NewGoal)
        {
            UpdateLeverStateClientRpc(NewGoal);
            LeverGoal = NewGoal;
        }

        public void UpdateLeverCurrentState(int newStartState)
        {
            LeverState = newStartState;
            // Maps the step to the animator's 0..1 range, e.g. state 5 of 10 gives 0.5.
            float newLeverAnimState = (1f / MaxLeverStates) * LeverState;
            UpdateLeverCurrentStateClientRpc(newStartState, newLeverAnimState);
        }

        [ClientRpc]
        public void UpdateLeverCurrentStateClientRpc(int newStartState, float leverAnimState)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            StartCoroutine(MoveLeverCoroutine(leverAnimState, 0.6f, newStartState));
            LeverState = newStartState;
            SetLeverTriggers(newStartState);
        }
        
        #region Goals
        [ClientRpc]
        public void UpdateLeverStateClientRpc(int NewGoal)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (NumberDisplay != null) NumberDisplay.text = NewGoal.ToString();
        }
        #endregion
        
        #region Levers
        public void EnableLever()
        {
            Disabled = false;
            SetLeverTriggers(LeverState);
        }
        
        void SetLeverTriggers(int leverState)
        {
            if (Disabled)
            {
                LeverTriggerDown.interactable = false;
                LeverTriggerUp.interactable = false;
            }
            else
            {
                // Down is blocked at the bottom and Up at the top, so the server range check is
                // rarely reached from the UI.
                if (leverState == 0) LeverTriggerDown.interactable = false;
                else LeverTriggerDown.interactable = true;

                if (leverState == MaxLeverStates) LeverTriggerUp.interactable = false;
                else LeverTriggerUp.interactable = true;

                // GoalHit is only kept on the server, where the coroutine reads it to decide on
                // finishing.
                if (IsServer) GoalHit = (leverState == LeverGoal);

                // A completed lever stays locked even when it is otherwise enabled.
                if (Completed)
                {
                    LeverTriggerDown.interactable = false;
                    LeverTriggerUp.interactable = false;
                }
            }
        }
        
        public void MoveLeverDown()
        {
            MoveLeverServerRpc(-1, true);
        }
        
        public void MoveLeverUp()
        {
            MoveLeverServerRpc(1, false);
        }
        
        [ServerRpc(RequireOwnership = false)]
        void MoveLeverServerRpc(int leverChange, bool moveDown)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // A disabled or finished lever stays put, whatever a client still sends.
            if (Disabled || Completed) return;
            if (leverChange != -1 && leverChange != 1) return;

            int newLeverState = LeverState + leverChange;
            // A step past either end is dropped, e.g. state 10 plus 1 with MaxLeverStates 10.
            if (newLeverState < 0 || newLeverState > MaxLeverStates) return;

            // The direction is taken from leverChange, so the flag the client sent is replaced.
            moveDown = leverChange < 0;
            LeverState = newLeverState;
            float newLeverAnimState = (1f / MaxLeverStates) * LeverState;
            MoveLeverClientRpc(newLeverAnimState, LeverState, moveDown);
        }
        
        [ClientRpc]
        void MoveLeverClientRpc(float leverAnimState, int newLeverState, bool moveDown)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            
            // Both triggers stay locked until the coroutine finishes and calls SetLeverTriggers.
            LeverTriggerDown.interactable = false;
            LeverTriggerUp.interactable = false;
            StartCoroutine(MoveLeverCoroutine(leverAnimState, 0.6f, newLeverState));
            
            if (moveDown) LeverSwitchSfx.PlayOneShot(LeverSwitchClipDown);
            else LeverSwitchSfx.PlayOneShot(LeverSwitchClipUp);
        }
        
        IEnumerator MoveLeverCoroutine(float leverAnimState, float duration, int newLeverState)
        {
            float time = 0.0f;
            float AnimationProgress = LeverAnimationProgress;

            while (time < duration)
            {
                time += Time.deltaTime;
                
                float leverCurve = LeverSwitchCurve.Evaluate(time / duration);
                // Blends from the starting value to the target by the curve's value, e.g. 0.4 to
                // 0.5 at a curve value of 0.5 gives 0.45.
                LeverAnimationProgress = Mathf.Lerp(AnimationProgress, leverAnimState, leverCurve);
                LeverAnimator.SetFloat("leverstate", LeverAnimationProgress);
                yield return 0;
            }
            
            LeverPostSwitchSfx?.PlayOneShot(LeverPostMoveClip);

            SetLeverTriggers(newLeverState);

            if (IsServer) LeverController?.CheckLeverPuzzle();

            // Runs after SetLeverTriggers has refreshed GoalHit for the new state.
            if (IsServer && GoalHit && FinishWhenHit) FinishLeverPuzzle();
            
            yield return 0;
        }

        public void FinishLeverPuzzle()
        {
            FinishLeverPuzzleClientRpc();
        }
        
        [ClientRpc]
        void FinishLeverPuzzleClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            LeverTriggerDown.interactable = false;
            LeverTriggerUp.interactable = false;
            // Marking Completed on each client keeps later SetLeverTriggers calls from unlocking
            // the lever.
            Completed = true;
            LeverTriggerEnter.Invoke();
        }
        #endregion
    }
}
