/*
 * Plays a codepad's code as a sequence of per-digit audio clips and repeats it until the codepad
 * reports completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class MorseCodePlayer : MonoBehaviour
    {
        public string Code;
        List<int> Numbers = new();

        [SerializeField]
        AudioSource MorseSfx;

        [SerializeField]
        CodepadController CodepadController;

        [SerializeField]
        List<AudioClip> MorseCodeClips;

        public void StartMorseCode()
        {
            Code = CodepadController.Code;

            // Each character minus '0' becomes a clip index, so "407" plays clips 4, 0 and 7;
            // Numbers is only appended to, so a second call doubles the sequence.
            var numbers = Code.Select(x => x - '0').ToArray();
            foreach (int digit in numbers)
            {
                Numbers.Add(digit);
            }

            StartCoroutine(LoopMorsecodeCoroutine());
        }

        IEnumerator LoopMorsecodeCoroutine()
        {
            int i = 0;
            while (i < Numbers.Count)
            {
                MorseSfx.PlayOneShot(MorseCodeClips[Numbers[i]]);
                yield return new WaitForSeconds(1.3f);
                i++;
            }

            yield return new WaitForSeconds(1.3f);

            // Completion is checked only after a full pass and a 1.3 s pause, and each repeat runs
            // as a new nested coroutine.
            if(!CodepadController.Completed)
                yield return StartCoroutine(LoopMorsecodeCoroutine());
            else
                yield return 0;
        }
    }
}
