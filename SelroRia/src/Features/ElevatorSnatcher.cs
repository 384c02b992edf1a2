/*
 * Drives a scripted encounter on the server. Starting it plays an intro on all clients and
 * schedules a chain of random animator attacks. Each attack is chosen on the server, sent to
 * clients as a trigger name, and schedules the next one. The chain continues until StopSnatcher
 * clears CanAttack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class ElevatorSnatcher : NetworkBehaviour
    {
        public Animator SnatcherAnimator;
        public AudioSource ElevatorSfx;
        public AudioClip ElevatorClip;

        private int PreviousAttack = 0;
        private int Attack = 0;

        private bool CanAttack = true;

        /// <summary>
        /// Only the server starts the loop; the first attack comes 16 seconds after the intro.
        /// </summary>
        public void StartSnatcherEncounter()
        {
            if (!IsServer)
                return;
            // Runs on the server, so its PickAttackServerRpc call starts each attack from there.
            StartCoroutine(DelayCoroutine(16));
            StartEncounterClientRpc();
        }

        public void StopSnatcher()
        {
            StopSnatcherServerRpc();
        }

        [ServerRpc]
        private void StopSnatcherServerRpc()
        {
            CanAttack = false;
        }

        [ClientRpc]
        private void StartEncounterClientRpc()
        {
            SnatcherAnimator.SetTrigger("start");
            ElevatorSfx.PlayOneShot(ElevatorClip);
        }

        IEnumerator DelayCoroutine(float time)
        {
            yield return new WaitForSeconds(time);
            PickAttackServerRpc();
        }

        [ServerRpc]
        private void PickAttackServerRpc()
        {
            if (!CanAttack)
                return;

            PreviousAttack = Attack;

            // The integer overload excludes the upper bound, giving attacks 0 to 6; because Attack
            // starts at 0, the first pick is never 0.
            var newAttack = UnityEngine.Random.Range(0, 7);
            // Rerolls until the attack differs from the last one, so no attack repeats twice in a
            // row.
            while (newAttack == PreviousAttack)
            {
                newAttack = UnityEngine.Random.Range(0, 7);
            }

            Attack = newAttack;

            string attack = ("attack" + Attack);

            AttackClientRpc(attack);

            // Attacks 0 and 1 are followed by a 5 second gap, and the rest by a 9 second gap.
            if (Attack == 0 || Attack == 1)
                StartCoroutine(DelayCoroutine(5));
            else
                StartCoroutine(DelayCoroutine(9));
        }

        [ClientRpc]
        private void AttackClientRpc(string attack)
        {
            SnatcherAnimator.SetTrigger(attack);
        }
    }
}
