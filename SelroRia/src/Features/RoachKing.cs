/*
 * Runs a boss encounter whose health drains while spray switchboards are active. The server drives
 * it: StartEvent starts the fight and turns all sprays off, and Update drains health by the active
 * spray count and times attacks. PickNextAttack chooses between a hose attack, which turns a
 * random spray back off after a delay, and one of three other attacks. Clients only play
 * animations and sounds through the RPCs. SpraysActive holds the spray count, which SetSprayState
 * keeps in step with the puzzles' Completed flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class RoachKing : NetworkBehaviour
    {
        public Animator ArenaAnimator;
        public Animator RoachKingAnimator;
        public InteractTrigger StartTrigger;
        public AudioSource RoachAudiosource;
        public AudioClip RoachSpawnClip;
        public AudioClip RoachAttack1clip;
        public AudioClip RoachAttack2clip;
        public AudioClip RoachAttack3clip;
        public AudioClip RoachAttack4clip;
        public AudioClip RoachDeathAudioclip;
        public List<WeirdPuzzleSwitchBoard> Puzzles;

        private float Health = 100f;
        private int SpraysActive = 0;
        private bool Killed = false;
        private bool Started = false;
        private bool AllowDoubleAttack;
        private float AttackTimer = 18f;
        private float DoubleAttackTimer;
        private int AttacksBeforeHose = 0;
        private int PreviousAttackId = 0;

        private void Update()
        {
            // Clients return at once, so health, timers and attack picks exist only on the server.
            if (!IsServer || Killed) { return; }
            // Drain is 0.25 per second per active spray, so 100 health lasts 100 s with four
            // sprays or 400 s with one.
            Health -= Time.deltaTime * (0.25f * SpraysActive);
            if (Health <= 0f) { Killed = true; CompleteEvent(); }
            if (!Started) { return; }
            // After a hose attack, a short follow-up window replaces the normal timer; when it
            // expires the next attack is picked at once.
            if (AllowDoubleAttack)
            {
                if (DoubleAttackTimer > 0f)
                {
                    DoubleAttackTimer -= Time.deltaTime;
                }
                else
                {
                    AllowDoubleAttack = false;
                    PickNextAttack();
                }
            }
            else
            {
                if (AttackTimer > 0f)
                {
                    AttackTimer -= Time.deltaTime;
                }
                else
                {
                    PickNextAttack();
                }
            }
        }

        private void PickNextAttack()
        {
            // The sum is a threshold, not a probability: a hose attack fires once it reaches 1.
            // E.g. two sprays and three prior attacks give 0.6 + 0.167, so no hose attack; five
            // prior attacks reach 1.0. With four sprays, 0.333 plus at least 0.8 always passes.
            float attackChance = (0.2f * AttacksBeforeHose);
            attackChance += (1f / 3f / 4f) * SpraysActive;
            bool LastAttack = SpraysActive == 4;
            if (LastAttack) { attackChance += UnityEngine.Random.Range(0.8f, 1f); }
            if (attackChance >= 1f)
            {
                AttackTimer = 13f;
                PreviousAttackId = 1;
                // The int overload excludes its max, so the hose index runs from 0 to 3, feeding
                // the triggers attackHose0 to attackHose3.
                int hose = UnityEngine.Random.Range(0, 4);
                StartCoroutine(HoseDestroyCoroutine(hose));
                AttackClientRpc(1, hose);
                AllowDoubleAttack = true;
                DoubleAttackTimer = 4f;
                AttacksBeforeHose = 0;
            }
            else
            {
                bool picked = false;
                int selected = 0;
                // Candidates are 2 to 4, and at most one of them equals the previous id, so a
                // different one always exists.
                while (!picked)
                {
                    int candidate = UnityEngine.Random.Range(2, 5);
                    if (candidate != PreviousAttackId)
                    {
                        selected = candidate;
                        picked = true;
                    }
                }
                // The health term is multiplied by zero, so the timer is always 13 s.
                AttackTimer = 13 + ((0f) * Health);
                PreviousAttackId = selected;
                AttacksBeforeHose = AttacksBeforeHose + 1;
                AttackClientRpc(selected, 0);
            }
        }

        [ClientRpc]
        private void AttackClientRpc(int attackId, int hose)
        {
            if (attackId == 1)
            {
                string triggerName = "attackHose" + hose.ToString();
                RoachKingAnimator.SetTrigger(triggerName);
                RoachAudiosource.PlayOneShot(RoachAttack1clip);
            }
            if (attackId == 2)
            {
                RoachKingAnimator.SetTrigger("attackSlam");
                RoachAudiosource.PlayOneShot(RoachAttack2clip);
            }
            if (attackId == 3)
            {
                RoachKingAnimator.SetTrigger("attackZone");
                RoachAudiosource.PlayOneShot(RoachAttack3clip);
            }
            if (attackId == 4)
            {
                RoachKingAnimator.SetTrigger("attackSpin");
                RoachAudiosource.PlayOneShot(RoachAttack4clip);
            }
        }

        private IEnumerator HoseDestroyCoroutine(int hose)
        {
            yield return new WaitForSeconds(2.5f);
            // The spray is only turned off if the boss is still alive when the hose lands.
            if (!Killed) { SetSprayState(hose, false, null); }
        }

        public void CompleteEvent()
        {
            foreach (WeirdPuzzleSwitchBoard puzzle in Puzzles)
            {
                puzzle.SetPuzzleState(true, false);
            }
            CompleteEventClientRpc();
        }

        [ClientRpc]
        private void CompleteEventClientRpc()
        {
            RoachAudiosource.PlayOneShot(RoachDeathAudioclip);
            ArenaAnimator.SetTrigger("finish");
            RoachKingAnimator.SetTrigger("finish");
        }

        public void SetSprayState(int spray, bool enable, bool? all)
        {
            // A true all flag rewrites every puzzle and sets the count directly; false or null
            // takes the single-spray path.
            if (all.HasValue && all.GetValueOrDefault())
            {
                for (int i = 0; i < Puzzles.Count; i++)
                {
                    Puzzles[i].Completed = enable;
                }
                foreach (WeirdPuzzleSwitchBoard puzzle in Puzzles)
                {
                    puzzle.SetPuzzleState(enable, true);
                }
                if (enable) { SpraysActive = Puzzles.Count; }
                else { SpraysActive = 0; }
            }
            else
            {
                // The count changes only when that spray's state actually changes.
                if (Puzzles[spray].Completed != enable)
                {
                    if (enable) { SprayEnabled(1); }
                    else { SprayEnabled(-1); }
                }
                // The puzzle state is applied even when it did not change.
                Puzzles[spray].SetPuzzleState(enable, true);
            }
        }

        public void StartEvent()
        {
            StartEventServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void StartEventServerRpc()
        {
            StartEventClientRpc();
            Started = true;
            // Every spray starts off, so health drain begins at zero.
            SetSprayState(0, false, true);
        }

        [ClientRpc]
        private void StartEventClientRpc()
        {
            RoachAudiosource.PlayOneShot(RoachSpawnClip);
            ArenaAnimator.SetTrigger("start");
            RoachKingAnimator.SetTrigger("start");
            // Runs on each client, so the start trigger cannot be used again anywhere.
            StartTrigger.interactable = false;
        }

        public void SprayEnabled(int amount)
        {
            SpraysActive += amount;
        }
    }
}
