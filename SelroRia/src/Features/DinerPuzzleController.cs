/*
 * Runs a light puzzle: the server randomizes the chandeliers and gore meshes, and the players must
 * set the lights to a pattern picked by how many gore meshes show. Awake sizes the state arrays
 * and, five seconds later, asks the server to start the puzzle. The server links each chandelier
 * to this controller, rolls its light and gore state, picks the answer rule and sends gore
 * visibility to clients. CheckAnswerServer tests ChandeliersEnabled against that rule. On the
 * first match it invokes PuzzleCompleteHost and has clients lock the triggers and play the finish
 * effects.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using DunGen;
using UnityEngine;
using LethalLevelLoader;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine.UI;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class DinerPuzzleController : NetworkBehaviour
    {

        public Animator Animator;
        public List<Chandelier> Chandeliers;
        public List<MeshRenderer> GoreRenderers;
        /// <summary>
        /// Both arrays share the chandelier index. The server loop writes GoreRenderersEnabled by
        /// chandelier index, and the client loop reads it by gore count, so both lists must be the
        /// same length.
        /// </summary>
        public bool[] ChandeliersEnabled;
        public bool[] GoreRenderersEnabled;
        private int AnswerType = 0;
        private bool PuzzleCompleted = false;

        public UnityEvent PuzzleCompleteHost;

        void Awake()
        {
            // The coroutine waits five seconds, so the arrays below are allocated before
            // InitialisePuzzle uses them.
            StartCoroutine(DelayCoroutine());
            ChandeliersEnabled = new bool[Chandeliers.Count];
            GoreRenderersEnabled = new bool[GoreRenderers.Count];
        }

        private IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5f);
            InitialisePuzzle();
        }


        void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        [ServerRpc]

        private void InitialisePuzzleServerRpc()
        {
            foreach(Chandelier chan in Chandeliers)
            {
                chan.Controller = this;
            }

            int TotalOfGores = 0;
            for (int i = 0; i < Chandeliers.Count; i++)
            {
                // Each chandelier, and each gore mesh below, has about an even chance of being on.
                bool lightOn = UnityEngine.Random.Range(0f, 1f) < 0.5f;
                ChandeliersEnabled[i] = lightOn;
                Chandeliers[i].SetChandelierStateServer(lightOn);
                Chandeliers[i].Id = i;

                bool goreShown = UnityEngine.Random.Range(0f, 1f) < 0.5f;
                GoreRenderersEnabled[i] = goreShown;
                if (goreShown) TotalOfGores++;
            }

            // Two or fewer gores means all lights off, and seven or more means all on. For 3 to 6
            // gores, an even count such as 4 means each light must match its gore, and an odd
            // count such as 5 means each light must be the opposite.
            if (TotalOfGores <= 2)
            {
                AnswerType = 1;
            }
            else if (TotalOfGores >= 7)
            {
                AnswerType = 2;
            }
            else if (TotalOfGores % 2 == 0)
            {
                AnswerType = 3;
            }
            else
            {
                AnswerType = 4;
            }

            // Only gore visibility is sent here; each chandelier's light state was already set
            // through SetChandelierStateServer.
            InitialisePuzzleClientRpc(GoreRenderersEnabled);
        }

        [ClientRpc]

        private void InitialisePuzzleClientRpc(bool[] goreBools)
        {
            for (int i = 0; i < GoreRenderers.Count; i++)
            {
                GoreRenderers[i].enabled = goreBools[i];
            }
        }

        #region RandomPuzzle

        public void CheckAnswerServer() //done on server only as this is the most quickest & effective way to do this :)
        {
            // result starts true, and each rule below clears it at the first chandelier that
            // breaks it.
            if (PuzzleCompleted) return;
            bool result = true;
            switch (AnswerType)
            {
                case 1:
                    foreach (bool answer in ChandeliersEnabled)
                    {
                        if (answer)
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
                case 2:
                    foreach (bool answer in ChandeliersEnabled)
                    {
                        if (!answer)
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
                case 3:
                    for (int i = 0; i < ChandeliersEnabled.Length; i++)
                    {
                        if (ChandeliersEnabled[i] != GoreRenderersEnabled[i])
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
                case 4:
                    for (int i = 0; i < ChandeliersEnabled.Length; i++)
                    {
                        if (ChandeliersEnabled[i] == GoreRenderersEnabled[i])
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
            }

            if (result)
            {
                // Set before the events so that a later check returns at once and completion
                // happens only once.
                PuzzleCompleted = true;
                PuzzleCompleteHost.Invoke();
                // The server picks the chandelier so every client flickers the same one.
                int flickerIndex = UnityEngine.Random.Range(0, Chandeliers.Count);
                PuzzleCompleteClientRpc(flickerIndex);
            }
        }

        [ClientRpc]

        private void PuzzleCompleteClientRpc(int flickerIndex)
        {
            foreach (Chandelier chan in Chandeliers)
            {
                // Disables every chandelier trigger so the finished puzzle can no longer be
                // changed.
                chan.Trigger.interactable = false;
            }
            Animator.SetTrigger("finish");
            Chandeliers[flickerIndex].Animator.SetTrigger("flicker");
            Chandeliers[flickerIndex].AudioSource.PlayOneShot(Chandeliers[flickerIndex].Flicker);
        }


        #endregion
    }
}
