/*
 * Runs a timed book-pulling puzzle whose state lives on the server. Any client's CheckValues call
 * reaches the server. The first call opens a window of BookTimerMax seconds, and every call
 * finishes the puzzle once each active book is moved or BooksPulled equals BooksPullGoal. If the
 * window runs out first, Update clears the pull count and every book's BookMoved flag, and a
 * client RPC slides the books back. Completion fires HostEvent on the server and ClientEvent on
 * every client, and the finished books stay pushed in and can no longer be used.
 */
using BepInEx;
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class BookPuzzleController : NetworkBehaviour
    {
        public List<MoveableBook> MoveableBooks;
        public Animator Animator;
        public AudioSource LoopingSfx;

        public bool TimerStarted = false;
        public bool HasFinished = false;

        private float BookTimer = 0f;
        public float BookTimerMax = 15f;
        public int BooksPulled = 0;
        public int BooksPullGoal = 8;

        public UnityEvent HostEvent;
        public UnityEvent ClientEvent;

        /// <summary>
        /// Links every book in MoveableBooks back to this controller so each book reports to the
        /// same instance.
        /// </summary>
        private void Awake()
        {
            foreach (MoveableBook book in MoveableBooks)
            {
                book.Controller = this;
            }
        }

        private void Update()
        {
            // Only the server counts down, and nothing ticks once the puzzle is finished or before
            // the first CheckValues call.
            if (!IsServer) return;
            if (HasFinished || !TimerStarted) return;
            if (BookTimer < BookTimerMax)
            {
                BookTimer += Time.deltaTime;
            }
            else
            {
                // On timeout HasFinished is always false because of the early return above, so
                // clients play each book's move-back sound and re-enable its trigger.
                TimerStarted = false;
                SetPuzzleActiveClientRpc(false, HasFinished);
                BooksPulled = 0;
                foreach (MoveableBook book in MoveableBooks)
                {
                    book.BookMoved = false;
                }
                return;
            }
        }

        public void CheckValues() { CheckValuesServerRpc(); }
        [ServerRpc(RequireOwnership = false)]
        private void CheckValuesServerRpc()
        {
            if (HasFinished) return;
            // The first call of a round opens the window; later calls within BookTimerMax seconds
            // (15 by default) only re-check the books.
            if (!TimerStarted)
            {
                TimerStarted = true;
                BookTimer = 0f;
                SetPuzzleActiveClientRpc(true, HasFinished);
            }

            // Inactive or disabled books are ignored: with 8 books of which 2 are disabled, moving
            // the other 6 is enough.
            bool end = true;
            foreach (MoveableBook book in MoveableBooks)
            {
                if (book.isActiveAndEnabled && !book.BookMoved)
                {
                    end = false;
                }
            }
            // Reaching the pull goal finishes the puzzle even if some active books are still
            // unmoved.
            if (BooksPulled == BooksPullGoal) end = true;
            if (end)
            {
                HasFinished = true;
                Animator.SetTrigger("open");
                HostEvent.Invoke();
                // Clients get finished as true, so every book is left in its moved pose with its
                // trigger locked.
                SetPuzzleActiveClientRpc(false, HasFinished);
                CompletePuzzleClientRpc();
            }
        }

        [ClientRpc]
        private void SetPuzzleActiveClientRpc(bool active, bool finished)
        {
            if (active)
            {
                LoopingSfx.Play();
            }
            else
            {
                LoopingSfx.Stop();
                foreach (MoveableBook book in MoveableBooks)
                {
                    if (!finished)
                    {
                        book.BookAnimator.SetBool("moved", false);
                        book.BookSfx.PlayOneShot(book.MoveBackClip);
                        book.Trigger.interactable = true;
                    }
                    else
                    {
                        book.BookAnimator.SetBool("moved", true);
                        book.Trigger.interactable = false;
                    }
                }
            }
        }

        [ClientRpc]
        private void CompletePuzzleClientRpc()
        {
            ClientEvent.Invoke();
        }
    }
}
