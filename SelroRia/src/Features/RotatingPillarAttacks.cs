/*
 * Fires a spike animation on each pillar animator in list order, invoking SpikeEvent once per
 * pillar. It waits a random delay between SpikeDelayTimeMin and SpikeDelayTimeMax after each one,
 * including the last. E.g. five pillars with the defaults take about 0.5 to 1 s.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class RotatingPillarAttacks : MonoBehaviour
    {
        public List<Animator> animators;
        public float SpikeDelayTimeMin = 0.1f;
        public float SpikeDelayTimeMax = 0.2f;
        public UnityEvent SpikeEvent;

        private void PillarAttack()
        {
            StartCoroutine(PillarAttackCoroutine());
        }

        private IEnumerator PillarAttackCoroutine()
        {
            foreach (Animator animator in animators)
            {
                animator.SetTrigger("Spike");
                SpikeEvent.Invoke();
                float delay = UnityEngine.Random.Range(SpikeDelayTimeMin, SpikeDelayTimeMax);
                yield return new WaitForSeconds(delay);
            }
        }
    }
}
