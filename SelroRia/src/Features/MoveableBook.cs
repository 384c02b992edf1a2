/*
 * Any client can pull this book. The server marks it moved, tells every client to play the
 * animation and sound and lock the trigger, then counts the pull on the puzzle controller.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class MoveableBook : NetworkBehaviour
    {
        public BookPuzzleController Controller;
        public Animator BookAnimator;
        public AudioSource BookSfx;
        public AudioClip MoveClip;
        public AudioClip MoveBackClip;
        public InteractTrigger Trigger;

        public bool BookMoved = false;

        public void MoveBook()
        {
            MoveBookServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void MoveBookServerRpc()
        {
            // BookMoved is set only on the server's instance.
            BookMoved = true;
            MoveBookClientRpc(true);
            // The pull count goes up before the check, so it includes this book.
            Controller.BooksPulled += 1;
            Controller.CheckValues();
        }

        [ClientRpc]
        public void MoveBookClientRpc(bool move)
        {
            BookAnimator.SetBool("moved", move);
            if (move)
            {
                BookSfx.PlayOneShot(MoveClip);
                Trigger.interactable = false;
            }
            else
            {
                BookSfx.PlayOneShot(MoveBackClip);
                Trigger.interactable = true;
            }
        }
    }
}
