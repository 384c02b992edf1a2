/*
 * Runs a networked statue puzzle. Five seconds after its own Awake, the MaskStatueManager in the
 * scene picks the target facings. Seven seconds after Awake, the server picks a random pose, mask
 * and starting facing for this statue and reads that mask's target facing from the manager. It
 * then sends all four values to every client. TurnStatue lets any client ask the server for one
 * quarter turn; the server advances the facing and re-checks it, then tells clients to play a
 * sound and ease the platform round. Reaching the target facing completes an optional objective,
 * and turning away from it un-completes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Events;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode.Components;

namespace SelroRia.Features
{
    internal class MaskStatue : NetworkBehaviour
    {
        /// <summary>
        /// Looked up only inside the server RPC; clients never assign it and get the target facing
        /// through the client RPC instead.
        /// </summary>
        private MaskStatueManager StatueManager;

        [SerializeField]
        private OptionalObjectivePrefab OptionalObjectivePrefab;

        [SerializeField]
        private AudioSource StatueSfx;
        [SerializeField]
        private List<AudioClip> StatueTurnSounds;
        [SerializeField]
        private AnimationCurve StatueTurnCurve;
        /// <summary>
        /// Pose selects an animator trigger "pose0" to "pose6"; MaskType indexes MaskObjects and
        /// picks the tragedy (0) or comedy (1) target; Direction is a quarter-turn index from 0 to
        /// 3.
        /// </summary>
        private int Pose = 0;
        private int MaskType = 0;
        private int Direction = 0;
        /// <summary>
        /// Target angle in degrees; it grows by 90 on each turn and drops back to 0 only when a
        /// turn starts from Direction 0.
        /// </summary>
        private float YRotation = 0;
        /// <summary>
        /// The angle actually applied to the platform, including the in-between values while a turn
        /// animates.
        /// </summary>
        private float CurrentYRotation = 0;
        private int CorrectDirection = 0;
        private bool IsRotationCorrect = false;
        /// <summary>
        /// Stays false until the first CheckRotationCorrect call, so that call only arms later
        /// checks.
        /// </summary>
        private bool CanCheck = false;

        public Animator PoseAnimator;
        public List<GameObject> MaskObjects;
        public Transform PlatformTransform;
        public InteractTrigger InteractTrigger;

        private void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        #region Setup
        private IEnumerator DelayCoroutine()
        {
            // The wait is longer than the manager's 5 second delay, so the manager's directions
            // are already chosen when the server reads them.
            yield return new WaitForSeconds(7f);
            PickRandomStatueValues();
        }
        public void PickRandomStatueValues()
        {
            PickRandomStatueValuesServerRpc();
        }

        [ServerRpc]
        private void PickRandomStatueValuesServerRpc()
        {
            if(NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            // Integer Random.Range excludes its upper bound: Pose 0-6, MaskType 0-1, Direction
            // 0-3.
            Pose = UnityEngine.Random.Range(0, 7);
            MaskType = UnityEngine.Random.Range(0, 2);
            Direction = UnityEngine.Random.Range(0, 4);

            StatueManager = FindObjectOfType<MaskStatueManager>();
            if(MaskType == 0)
            {
                CorrectDirection = StatueManager.TragedyDirection;
            }
            else
            {
                CorrectDirection = StatueManager.ComedyDirection;
            }

            SetRandomPoseClientRpc(Pose, MaskType, Direction, CorrectDirection);
        }

        [ClientRpc]
        private void SetRandomPoseClientRpc(int pose, int maskType, int direction, int correctDirection)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            // For example, pose 3 gives the trigger "pose3".
            string poseTrigger = "pose" + pose.ToString();
            string directionTrigger = "direction" + direction.ToString();

            PoseAnimator.SetTrigger(poseTrigger);
            MaskObjects[maskType].SetActive(true);

            // Every instance, including the host's, keeps the same state, so the later turn and
            // correctness logic work on the values the server chose.
            Pose = pose;
            MaskType = maskType;
            Direction = direction;
            CorrectDirection = correctDirection;

            SetInitialRotation();
            // This first call only sets CanCheck, so a statue that happens to start at its target
            // facing does not complete the objective.
            CheckRotationCorrect();
        }
        #endregion

        #region Rotation
        private void SetInitialRotation()
        {
            // Direction maps to multiples of 90 degrees: 2 gives 180. Out-of-range values keep the
            // previous YRotation.
            switch (Direction)
            {
                case 0:
                    YRotation = 0;
                    break;
                case 1:
                    YRotation = 90;
                    break;
                case 2:
                    YRotation = 180;
                    break;
                case 3:
                    YRotation = 270;
                    break;
                default:
                    break;
            }
            CurrentYRotation = YRotation;
            PlatformTransform.eulerAngles = new Vector3(0, CurrentYRotation, 0);
        }

        public void TurnStatue()
        {
            SetNewTurnValueServerRpc();
        }
        [ServerRpc(RequireOwnership = false)]
        private void SetNewTurnValueServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;              
            }

            // Trace: from Direction 3 at 270 degrees, the turn goes to Direction 0 and 360
            // degrees, so the platform keeps turning the same way. The next turn resets 360 to the
            // equivalent 0 and animates from 0 to 90, with no visible jump.
            if (Direction == 0)
            {
                YRotation = 0;
            }

            if (Direction < 3)
            {
                Direction++;
            }
            else
            {
                Direction = 0;
            }

            float previousYRotation = YRotation;
            YRotation += 90f;

            // The server evaluates the objective before clients are told about the turn.
            CheckRotationCorrect();

            SetStatueRotationClientRpc(Direction, previousYRotation, YRotation);
        }

        [ClientRpc]
        private void SetStatueRotationClientRpc(int direction, float previousRotation, float newRotation)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            // Blocks further turn requests for the 1.5 second animation; RotateCoroutine turns
            // interaction back on at the end.
            InteractTrigger.interactable = false;
            Direction = direction;

            // A random clip for each turn; the integer Range excludes Count, so every index is
            // valid.
            int soundIndex = UnityEngine.Random.Range(0, StatueTurnSounds.Count);
            StatueSfx.PlayOneShot(StatueTurnSounds[soundIndex]);

            StartCoroutine(RotateCoroutine(previousRotation, newRotation, 1.5f));
        }

        private IEnumerator RotateCoroutine(float startRotation, float endRotation, float duration)
        {
            bool enableInteract = true;
            float t = 0f;

            while (t < duration)
            {
                t += Time.deltaTime;
                // The curve reshapes normalised time, so the platform can ease in and out rather
                // than turning at a constant speed.
                float curvedT = StatueTurnCurve.Evaluate(t / duration);
                CurrentYRotation = Mathf.Lerp(startRotation, endRotation, curvedT);
                PlatformTransform.eulerAngles = new Vector3(0, CurrentYRotation, 0);
                yield return 0;
            }

            InteractTrigger.interactable = enableInteract;
            yield return 0;
        }
        #endregion

        /// <summary>
        /// Reports only changes of state: ObjectiveCompleted on becoming correct and
        /// ObjectiveUnCompleted on leaving it. A repeated call in the same state does nothing.
        /// </summary>
        private void CheckRotationCorrect()
        {
            if (CanCheck)
            {
                if (Direction == CorrectDirection)
                {
                    if (!IsRotationCorrect)
                    {
                        IsRotationCorrect = true;
                        OptionalObjectivePrefab.ObjectiveCompleted();
                    }
                }
                else
                {
                    if (IsRotationCorrect)
                    {
                        IsRotationCorrect = false;
                        OptionalObjectivePrefab.ObjectiveUnCompleted();
                    }
                }
            }
           
            CanCheck = true;
        }
    }
}
