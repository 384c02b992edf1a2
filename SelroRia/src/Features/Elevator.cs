/*
 * Moves a networked elevator car between a list of floor positions and keeps every client's doors,
 * buttons, sounds and trigger availability in step. Local calls to the public Move methods become
 * server RPCs. The server checks the request and broadcasts a client RPC. Each client then locks
 * input, closes the old door and starts a coroutine. The coroutine walks a target height along a
 * curve, and FixedUpdate eases the car transform toward that target each physics step. When the
 * coroutine finishes it reopens the doors and re-enables the triggers, and the IsElevatorMoving
 * flag blocks overlapping moves in the meantime.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class Elevator : NetworkBehaviour
    {
        [Header("Elevator floor stuff")]

        public List<Transform> ElevatorFloors = [];

        /// <summary>
        /// One object per floor: all are hidden while moving and only the current floor's is shown
        /// again.
        /// </summary>
        public List<GameObject> FloorObjects = [];

        public List<Animator> FloorDoorAnimators = [];

        public List<Animator> FloorButtonAnimators = [];

        /// <summary>
        /// Starting floor index, which is also the live position; it changes as soon as a move
        /// begins, not when it ends.
        /// </summary>
        public int CurrentFloor = 0;

        /// <summary>
        /// Seconds spent sampling ElevatorCurve from start to end height.
        /// </summary>
        public float Duration = 3.5f;

        public float PreMoveDelay = 0.5f;

        /// <summary>
        /// Chooses whether the buzz plays when the move begins or once the car has arrived.
        /// </summary>
        public bool PlayBuzzAtStart = true;

        [Header("Elevator")]

        public Animator ElevatorAnimator;

        public AnimationCurve ElevatorCurve;

        public Transform ElevatorTransform;

        public AudioSource ElevatorBuzzSfx;

        public AudioSource ButtonPanelSfx;

        public List<AudioSource> FloorButtonsSfx;

        public AudioClip ButtonSfx;

        public AudioClip ElevatorBuzz;

        [Header("Elevator panel buttons")]

        public List<Animator> PanelButtonAnimators = [];
        public List<InteractTrigger> PanelButtonTriggers = [];

        [Header("Elevator buttons")]

        public InteractTrigger UpTrigger;

        public InteractTrigger DownTrigger;

        public List<InteractTrigger> ButtonTriggers;

        [Header("Extra")]

        public UnityEvent ElevatorMoveEvent;

        /// <summary>
        /// Target position that FixedUpdate chases; the coroutine moves it along the path rather
        /// than setting the car directly.
        /// </summary>
        private Vector3 ElevatorHeight;

        /// <summary>
        /// True from the start of a move until the doors reopen; drops new move requests and gates
        /// FixedUpdate.
        /// </summary>
        private bool IsElevatorMoving;

        public Transform CordContainer;

        public Transform CordTopPostion;

        private void Start()
        {
            SetEnabledTriggers(CurrentFloor);
            // Snaps the car to the starting floor so FixedUpdate has no gap to close.
            ElevatorHeight = ElevatorFloors[CurrentFloor].position;
            ElevatorTransform.transform.position = ElevatorHeight;
            if (FloorDoorAnimators.Count > 0)
                FloorDoorAnimators[CurrentFloor].SetBool("open", true);
            if (CordContainer != null)
                UpdateCordLength();
        }

        private void FixedUpdate()
        {
            if (!IsElevatorMoving)
                return;
            if (ElevatorTransform.transform.position != ElevatorHeight)
            {
                var pos = ElevatorTransform.transform.position;
                // Eases by a fraction of the remaining distance each step; at the default 0.02 s
                // fixed step that is 0.24 of the gap, so the car trails the target slightly and
                // settles smoothly.
                ElevatorTransform.transform.position = Vector3.Lerp(pos, ElevatorHeight, Time.fixedDeltaTime * 12);
                if (CordContainer != null)
                    UpdateCordLength();
            }
        }

        private void UpdateCordLength()
        {
            var scaleUnit = 1;
            // The cord stretches on Y to the vertical distance between the top anchor and the
            // container, e.g. 10 − 4 = 6 gives scale (1, 6, 1).
            var newScale = CordTopPostion.position.y - CordContainer.position.y;
            var newScaleVector = new Vector3(scaleUnit, newScale, scaleUnit);
            CordContainer.localScale = newScaleVector;
        }

        public void MoveFloorUp()
        {
            MoveFloorUpServerRpc();
        }

        /// <summary>
        /// RequireOwnership is off so any client may ask; the bounds check runs against the
        /// server's floor index.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void MoveFloorUpServerRpc()
        {
            if (CurrentFloor < ElevatorFloors.Count - 1)
                MoveToFloorClientRpc(CurrentFloor + 1, false, true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void MoveFloorDownServerRpc()
        {
            if (CurrentFloor > 0)
                MoveToFloorClientRpc(CurrentFloor - 1, false, false);
        }

        public void MoveFloorDown()
        {
            MoveFloorDownServerRpc();
        }

        /// <summary>
        /// Direction is derived by comparing against CurrentFloor, and out-of-range floors are
        /// ignored.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void MoveToButtonServerRpc(int floor, bool outsideButton)
        {
            if (floor < 0 || floor >= ElevatorFloors.Count)
                return;
            MoveToFloorClientRpc(floor, outsideButton, floor > CurrentFloor);
        }

        /// <summary>
        /// Runs on every client, including the host, so each applies the same move locally.
        /// </summary>
        [ClientRpc]
        private void MoveToFloorClientRpc(int floor, bool floorButton, bool MovingUp)
        {
            // A request that arrives mid-move or targets the current floor is dropped without any
            // sound or lock.
            if (IsElevatorMoving)
                return;
            if (CurrentFloor == floor)
                return;

            ButtonPanelSfx.PlayOneShot(ButtonSfx);

            if (floorButton)
                FloorButtonsSfx[floor].PlayOneShot(ButtonSfx);

            if (DownTrigger != null)
                DownTrigger.interactable = false;
            if (UpTrigger != null)
                UpTrigger.interactable = false;

            if (ButtonTriggers.Count > 0)
            {
                foreach (var trigger in ButtonTriggers)
                {
                    trigger.interactable = false;
                }
            }
            if (PanelButtonTriggers.Count > 0)
            {
                foreach (var trigger in PanelButtonTriggers)
                {
                    trigger.interactable = false;
                }
            }

            // Captured before CurrentFloor changes so the path starts at the old floor and its
            // door is the one closed.
            var tStart = ElevatorFloors[CurrentFloor].position;

            if (FloorDoorAnimators.Count > 0)
                FloorDoorAnimators[CurrentFloor].SetBool("open", false);

            CurrentFloor = floor;

            if (FloorButtonAnimators.Count > floor && floorButton)
                FloorButtonAnimators[floor].SetBool("pressed", true);

            if (PanelButtonAnimators.Count > floor && !floorButton)
                PanelButtonAnimators[floor].SetBool("pressed", true);

            IsElevatorMoving = true;

            var tEnd = ElevatorFloors[CurrentFloor].position;

            if (MovingUp)
                ElevatorAnimator.SetTrigger("ElevatorMoveUp");
            else
                ElevatorAnimator.SetTrigger("ElevatorMoveDown");

            StartCoroutine(MoveCoroutine(tStart, tEnd, Duration, PreMoveDelay, floor, floorButton));
        }

        public void MoveToButton(int floor)
        {
            MoveToButtonServerRpc(floor, true);
        }

        public void MoveToPanelButton(int floor)
        {
            MoveToButtonServerRpc(floor, false);
        }

        /// <summary>
        /// Total time before the doors reopen is PreMoveDelay + duration + 2.5 s, e.g. 0.5 + 3.5 +
        /// 2.5 = 6.5 s with the defaults.
        /// </summary>
        IEnumerator MoveCoroutine(Vector3 tStart, Vector3 tEnd, float duration, float preMoveDuration, int floor, bool floorButton)
        {
            if (PlayBuzzAtStart)
                ElevatorBuzzSfx.PlayOneShot(ElevatorBuzz);

            ElevatorMoveEvent.Invoke();

            // Every floor object is hidden here; SetEnabledTriggers later re-shows only the
            // arrival floor's.
            foreach (var floorObject in FloorObjects)
                floorObject.SetActive(false);

            yield return new WaitForSeconds(preMoveDuration);

            float t = 0;

            while (t < duration)
            {
                t += Time.deltaTime;
                // t can overshoot duration on the last frame, so the curve is sampled just past 1
                // there.
                float lerpFactor = ElevatorCurve.Evaluate(t / duration);

                ElevatorHeight = Vector3.Lerp(tStart, tEnd, lerpFactor);

                yield return 0;
            }

            // Extra wait so the eased car reaches the target before the doors open.
            yield return new WaitForSeconds(2.5f);

            if (!PlayBuzzAtStart)
                ElevatorBuzzSfx.PlayOneShot(ElevatorBuzz);

            if (FloorDoorAnimators.Count > 0)
                FloorDoorAnimators[floor].SetBool("open", true);

            if (FloorButtonAnimators.Count > floor && floorButton)
                FloorButtonAnimators[floor].SetBool("pressed", false);

            if (PanelButtonAnimators.Count > floor && !floorButton)
                PanelButtonAnimators[floor].SetBool("pressed", false);

            // Clearing this also stops FixedUpdate, so the car stays wherever the easing left it.
            IsElevatorMoving = false;

            SetEnabledTriggers(floor);
        }

        /// <summary>
        /// Re-enables all controls, then disables the button for the floor the car is on and
        /// whichever of Up/Down would leave the floor range.
        /// </summary>
        private void SetEnabledTriggers(int floor)
        {
            FloorObjects[CurrentFloor].SetActive(true);
            if (DownTrigger != null)
                DownTrigger.interactable = true;
            if (UpTrigger != null)
                UpTrigger.interactable = true;

            if (ButtonTriggers.Count > 0)
            {
                foreach (var trigger in ButtonTriggers)
                {
                    trigger.interactable = true;
                }

                // Guarded because the button lists may be shorter than the floor list.
                if (ButtonTriggers.Count > floor)
                {
                    ButtonTriggers[floor].interactable = false;
                }
            }

            // Bottom floor disables Down and top floor disables Up; with a single floor only Down
            // is disabled, because of the else.
            if (CurrentFloor == 0)
            {
                if (DownTrigger != null)
                    DownTrigger.interactable = false;
            }
            else if (CurrentFloor == ElevatorFloors.Count - 1)
            {
                if (UpTrigger != null)
                    UpTrigger.interactable = false;
            }

            if (PanelButtonTriggers.Count > 0)
            {
                foreach (var trigger in PanelButtonTriggers)
                {
                    trigger.interactable = true;
                }
                if (PanelButtonTriggers.Count > floor)
                {
                    PanelButtonTriggers[floor].interactable = false;
                }
            }
        }
    }
}
