/*
 * Moves an elevator platform between the floor positions in ElevatorFloors: one step up, one step
 * down, or straight to ButtonFloor. Each move disables all three triggers and every floor object,
 * waits half a second, and eases the platform along ElevatorCurve over Duration seconds. After
 * another 1.5 second wait, only the current floor's object and the triggers that suit that floor
 * are re-enabled. IsElevatorMoving blocks any new request until the move finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace DilapidatedManor.Features
{
    internal class GrandArmoryElevator : MonoBehaviour
    {
        public Animator ElevatorAnimator;
        public AnimationCurve ElevatorCurve;

        public Transform Elevator;
        public BoxCollider UpTrigger;
        public BoxCollider DownTrigger;
        public BoxCollider BottomTrigger;

        public List<Transform> ElevatorFloors = new List<Transform>();
        public List<GameObject> FloorObjects = new List<GameObject>();

        /// <summary>
        /// Index into ElevatorFloors and FloorObjects, which must line up one to one.
        /// </summary>
        public int CurrentFloor = 0;
        /// <summary>
        /// Target of MoveToButton; BottomTrigger is disabled while the elevator is already on this
        /// floor.
        /// </summary>
        public int ButtonFloor = 0;
        public float Duration = 3.5f;

        private Vector3 ElevatorHeight;

        private bool IsElevatorMoving = false;

        void Start()
        {
            SetEnabledTriggers();
        }
        public void MoveFloorUp()
        {
            if (IsElevatorMoving) return;
            // Example: with three floors, moving up is allowed only from floors 0 and 1.
            if (CurrentFloor < ElevatorFloors.Count - 1)
            {
                DownTrigger.enabled = false;
                UpTrigger.enabled = false;
                BottomTrigger.enabled = false;

                // The start position is read before CurrentFloor changes and the end position
                // after it.
                Vector3 oldFloorPos = ElevatorFloors[CurrentFloor].position;

                CurrentFloor++;
                IsElevatorMoving = true;

                Vector3 newFloorPos = ElevatorFloors[CurrentFloor].position;

                ElevatorAnimator.SetTrigger("ElevatorMoveUp");
                StartCoroutine(MoveCoroutine(oldFloorPos, newFloorPos, Duration));
            }
        }
        public void MoveFloorDown()
        {
            if (IsElevatorMoving) return;
            if (CurrentFloor > 0)
            {
                DownTrigger.enabled = false;
                UpTrigger.enabled = false;
                BottomTrigger.enabled = false;

                Vector3 oldFloorPos = ElevatorFloors[CurrentFloor].position;

                CurrentFloor--;
                IsElevatorMoving = true;

                Vector3 newFloorPos = ElevatorFloors[CurrentFloor].position;

                ElevatorAnimator.SetTrigger("ElevatorMoveDown");
                StartCoroutine(MoveCoroutine(oldFloorPos, newFloorPos, Duration));
            }
        }
        public void MoveToButton()
        {
            if (IsElevatorMoving) return;
            if (CurrentFloor != ButtonFloor)
            {

                DownTrigger.enabled = false;
                UpTrigger.enabled = false;
                BottomTrigger.enabled = false;

                Vector3 oldFloorPos = ElevatorFloors[CurrentFloor].position;

                CurrentFloor = ButtonFloor;
                IsElevatorMoving = true;

                Vector3 newFloorPos = ElevatorFloors[CurrentFloor].position;

                // Plays the down animation even when ButtonFloor is above the current floor.
                ElevatorAnimator.SetTrigger("ElevatorMoveDown");
                StartCoroutine(MoveCoroutine(oldFloorPos, newFloorPos, Duration));
            }
        }
        
        private IEnumerator MoveCoroutine(Vector3 tStart, Vector3 tEnd, float duration)
        {
            foreach (var floorObject in FloorObjects)
            {
                floorObject.SetActive(false);
            }

            yield return new WaitForSeconds(0.5f);

            float counter = 0f;
            // counter / duration runs from 0 to just past 1 on the last frame. Vector3.Lerp clamps
            // the curve value, so the platform ends at tEnd when the curve ends at 1.
            while (counter < duration)
            {
                counter += Time.deltaTime;
                float lerpCurved = ElevatorCurve.Evaluate(counter / duration);


                ElevatorHeight = Vector3.Lerp(tStart, tEnd, lerpCurved);
                Elevator.transform.position = ElevatorHeight;

                yield return 0f;
            }

            yield return new WaitForSeconds(1.5f);

            // Cleared only after the settle wait, so requests during those 1.5 s are ignored.
            IsElevatorMoving = false;

            SetEnabledTriggers();

        }

        /// <summary>
        /// Example with three floors and ButtonFloor 0: on floor 0 only Up is enabled, on floor 1
        /// all three are, and on floor 2 Down and Bottom are.
        /// </summary>
        private void SetEnabledTriggers()
        {
            FloorObjects[CurrentFloor].SetActive(true);

            DownTrigger.enabled = true;
            UpTrigger.enabled = true;
            BottomTrigger.enabled = true;

            if (CurrentFloor == ButtonFloor)
            {
                BottomTrigger.enabled = false;
            }

            if (CurrentFloor == 0)
            {
                DownTrigger.enabled = false;
            }
            else if (CurrentFloor == ElevatorFloors.Count - 1)
            {
                UpTrigger.enabled = false;
            }
        }


    }
}
