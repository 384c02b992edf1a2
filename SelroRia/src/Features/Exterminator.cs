/*
 * Runs a server-driven boss fight. HostNextAttack may shift CurrentPosition among 0, 1 and 2 and
 * tells clients to animate the move. HostAttackPicker then picks an attack type and arms a 1.5
 * second delay, which Update counts down on the server before ExecuteAttack fires the matching
 * animator trigger on every client. Eye coroutines swap eye textures frame by frame, and each
 * finished blink may activate the next thumper spawner. After more than 12 attacks the fight
 * enters a final sequence that uses attack type 4 from the middle position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SelroRia.Features
{
    public class Exterminator : NetworkBehaviour
    {
        [SerializeField] private Animator AttackManager;
        [SerializeField] private Animator DoorManager;
        [SerializeField] private Animator MainManager;

        [SerializeField] private MeshRenderer ExterminatorEye1;
        [SerializeField] private MeshRenderer ExterminatorEye2;
        [SerializeField] private List<Texture2D> EyeOpenTextures;
        [SerializeField] private List<Texture2D> EyeBlink;
        [SerializeField] private List<Texture2D> EyeFinal;
        [SerializeField] private Texture2D EyeOpen;
        [SerializeField] private Texture2D EyePoint;
        [SerializeField] private AudioSource EyesAudio;
        [SerializeField] private AudioClip AwakeClip;

        [SerializeField] private List<AudioClip> BlinkSounds;
        [SerializeField] private List<AudioClip> AttackSounds;
        [SerializeField] private List<AudioSource> AttackAudiosources;

        [SerializeField] private List<GameObject> Spawners;

        /// <summary>
        /// Position index 0, 1 or 2; it selects which block of four animator triggers ExecuteAttack
        /// uses, and starts in the middle.
        /// </summary>
        private int CurrentPosition = 1;
        private int ThumpersSpawned = 0;
        private int ThumpersKilled = 0;

        /// <summary>
        /// 0 to 3 in normal play and 4 in the final sequence; it also indexes AttackSounds and
        /// AttackAudiosources, so both lists need at least five entries.
        /// </summary>
        private int AttackType = 0;
        private int AttackNum = 0;
        /// <summary>
        /// Counts executed attacks; HostNextAttack compares it with 12 to start the final sequence.
        /// </summary>
        private int AttackCounter = 0;
        private int PreviousAttack;
        private string AttackTrigger = "";

        private float AttackDelay = 0;
        private bool PrimingAttack = false;

        /// <summary>
        /// 0 for normal play, 1 for the final sequence while thumpers remain, 2 once four thumpers
        /// are killed, which also opens the cage on clients.
        /// </summary>
        private int FinalSequence = 0;
        /// <summary>
        /// Flipped on each eligible blink, so only every second one spawns a thumper.
        /// </summary>
        private bool SpawnSwitch = false;

        void Update()
        {
            // Only the server counts down and fires attacks; clients just receive the resulting
            // RPCs.
            if (!IsServer) return;
            if (!IsSpawned) return;

            if (PrimingAttack) {

                // Counts down by frame time; the attack fires on the first frame the delay is zero
                // or below, and clearing PrimingAttack makes it fire once.
                if (AttackDelay > 0 ) {
                    AttackDelay -= Time.deltaTime;
                } else {
                    AttackCounter++;
                    ExecuteAttack();
                    PrimingAttack = false;
                }
            }
        }
        /// <summary>
        /// A spawner is activated only when every spawned thumper has been killed, so at most one
        /// is alive at a time; Spawners is indexed by the kill count, using entries 0 to 3.
        /// </summary>
        void AttemptThumperSpawn()
        {
            if (!IsServer) return;
            if (ThumpersKilled < 4)
            {
                if (ThumpersKilled == ThumpersSpawned)
                {
                    if (SpawnSwitch)
                    {
                        SpawnSwitch = false;
                    }
                    else
                    {
                        SpawnSwitch = true;
                        Spawners[ThumpersKilled].SetActive(true);
                        ThumpersSpawned++;
                    }
                }
            } else
            {
                FinalSequence = 2;
            }
        }
        public void HostNextAttack()
        {
            if (!IsServer) return;
            var move = false;
            var moveleft = false;
            float moveRoll = Random.value; 

            // From the 13th call onward the final sequence starts, as 2 if four thumpers are dead
            // and otherwise as 1.
            if (AttackCounter > 12)
            {
                if (ThumpersKilled >= 4) FinalSequence = 2;
                else FinalSequence = 1;
            }

            if (FinalSequence > 0)
            {
                CurrentPosition = 1;
                HostAttackPicker();
            } else {
                // A roll above 0.5 tries to raise the position, otherwise to lower it; at the edge
                // no move happens and clients get the plain Attack trigger. Example: position 2
                // with a roll of 0.8 stays at 2 with move false.
                if (moveRoll > 0.5f)
                {
                    if (CurrentPosition < 2)
                    {
                        moveleft = true;
                        CurrentPosition++;
                        move = true;
                    }
                }
                else
                {
                    if (CurrentPosition > 0)
                    {
                        CurrentPosition--;
                        move = true;
                    }
                }
                TriggerMoveClientRpc(move, moveleft); // Syncronizing clients.
                HostAttackPicker();
            }
        }
        /// <summary>
        /// Rerolls until the new type differs from the previous one; Random.Range with int
        /// arguments excludes the upper bound, so rolls are 0 to 3.
        /// </summary>
        public void HostAttackPicker()
        {
            PreviousAttack = AttackType;
            int newAttack = AttackType;
            while (PreviousAttack == newAttack)
            {
                newAttack = Random.Range(0, 4);
            }
            AttackType = newAttack;
            // The final sequence overrides the roll with 4; since a roll never equals 4, the loop
            // above ends after one pass when the previous type was 4.
            if (FinalSequence > 0) { AttackType = 4; }
            TriggerAttackClientRpc(AttackType, FinalSequence);
            // Update counts this delay down and then calls ExecuteAttack.
            AttackDelay = 1.5f;
            PrimingAttack = true;
        }
        public void ExecuteAttack()
        {
            var AttackNumber = 0;
            switch (CurrentPosition)
            {
                case 0:
                    AttackNumber = 0;
                    break;
                case 1:
                    AttackNumber = 4;
                    break;
                case 2:
                    AttackNumber = 8;
                    break;
            }
            // The trigger index is position times four plus type, so position 2 with type 3 gives
            // 8 + 3 = 11, that is Attack11; type 4 is pinned to Attack12 whatever the position.
            AttackNumber += AttackType;
            AttackNum = AttackNumber;
            if (AttackType == 4)
            {
                AttackNum = 12;
            }
            AttackTrigger = "Attack" + AttackNum.ToString(); // Final Exterminator AttackNums: Attack0-12 (Overlook-Middle-Close) <-(Slam- Fire Cage - Blind).

            ExecuteClientRpc(AttackType, AttackTrigger, FinalSequence);
        }
        [ClientRpc]
        public void ExecuteClientRpc(int attackType, string attackTrigger, int finalSequence)
        {
            AttackManager.SetTrigger(attackTrigger);
            EyesAudio.PlayOneShot(AttackSounds[attackType]);
            AttackAudiosources[attackType].Play();


            if (finalSequence == 2)
            {
                MainManager.SetBool("FinalAttack", true);
                DoorManager.SetBool("OpenCage1", true);
            }
        }
        [ClientRpc]
        public void TriggerMoveClientRpc(bool move, bool left)
        {
            // Without a move the clients go straight to the Attack trigger; left is true when the
            // position index rose.
            if (!move)
            {
                MainManager.SetTrigger("Attack");
            }
            else if (left)
            {
                MainManager.SetTrigger("MoveToLeft");
            }
            else
            {
                MainManager.SetTrigger("MoveToRight");
            }
        }
        [ClientRpc]
        public void TriggerAttackClientRpc(int attacktype, int finalSequence)
        {
            if (finalSequence == 1)
            {
                MainManager.SetBool("FinalAttack", true);
                CurrentPosition = 1;
            }

            else if (finalSequence == 2)
            {
                MainManager.SetBool("FinalAttack", true);
                DoorManager.SetBool("OpenCage1", true);
                CurrentPosition = 1;
            }
            AttackType = attacktype;
        }

        public void IncreaseThumperCount()
        {
            ThumpersKilled++;
        }

        public void EyesBlinkSequence()
        {
            // BlinkSounds needs at least one entry, since the random index is taken from its
            // count.
            int soundIndex = Random.Range(0, BlinkSounds.Count);

            StartCoroutine(EyeSequenceCoroutine(EyeBlink, true, BlinkSounds[soundIndex]));
        }

        public void EyesFinalSequence()
        {
            int soundIndex = Random.Range(0, BlinkSounds.Count);
            StartCoroutine(EyeSequenceCoroutine(EyeFinal, false, BlinkSounds[soundIndex]));
        }

        public void EyesOpenSequence()
        {
            StartCoroutine(EyeSequenceCoroutine(EyeOpenTextures, true, AwakeClip));
        }
        public void EyesPoint() {
            ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyePoint);
            ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyePoint);
        }
        public void EyesOpen()
        {
            ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyeOpen);
            ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyeOpen);
        }
        /// <summary>
        /// Plays the clip, shows each texture in Eyes on material slot 1 of both eye renderers for
        /// 0.2 seconds, then leaves the eyes on the open or pointing texture depending on Open; a
        /// null list skips the frames and the spawn attempt.
        /// </summary>
        private IEnumerator<object> EyeSequenceCoroutine(List<Texture2D> Eyes, bool Open, AudioClip Clip)
        {
            if (Clip != null) EyesAudio.PlayOneShot(Clip, 1f);
            if (Eyes != null)
            {
                foreach (var frame in Eyes)
                {
                    ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", frame);
                    ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", frame);
                    yield return new WaitForSeconds(0.2f);
                }
                // Reference comparison: only the EyeBlink list, as passed by EyesBlinkSequence,
                // leads to a spawn attempt, and that attempt only acts on the server.
                if (Eyes == EyeBlink)
                {
                    AttemptThumperSpawn();
                } 
            }
            if (Open)
            {
                ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyeOpen);
                ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyeOpen);
            } else
            {
                ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyePoint);
                ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyePoint);
            }
            yield return 0;
        }
    }
}
