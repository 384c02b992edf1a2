/*
 * Drives a staged boss fight: HostNextAttack picks whether to stay or shift lanes, and
 * HostAttackPicker then picks an attack type, each announced through UnityEvents. After a 1.5
 * second wind-up counted down in Update, ExecuteAttack combines CurrentPosition and AttackType
 * into an animator trigger name and plays that attack's sounds. Eye animations step texture lists
 * on both eye renderers, and after each blink the next thumper spawner may be activated;
 * SkinnedThumperDeath reports kills back through IncreaseThumperCount. More than twelve executed
 * attacks, or four kills, advance FinalSequence, which centres the boss, forces attack type 4 and,
 * at stage 2, opens the cage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace DilapidatedManor.Features
{
    public class Exterminator : NetworkBehaviour
    {
        [SerializeField]
        private Animator AttackManager;
        [SerializeField]
        private Animator DoorManager;
        [SerializeField]
        private Animator MainManager;
        [SerializeField]
        private MeshRenderer ExterminatorEye1;
        [SerializeField]
        private MeshRenderer ExterminatorEye2;

        [SerializeField]
        private List<Texture2D> EyeOpenTextures;
        [SerializeField]
        private List<Texture2D> EyeBlink;
        [SerializeField]
        private List<Texture2D> EyeFinal;
        [SerializeField]
        private Texture2D EyeOpen;
        [SerializeField]
        private Texture2D EyePoint;

        [SerializeField]
        private AudioSource EyesAudio;
        [SerializeField]
        private AudioClip AwakeClip;
        [SerializeField]
        private List<AudioClip> BlinkSounds;
        [SerializeField]
        private List<AudioClip> AttackSounds;
        [SerializeField]
        private List<AudioSource> AttackAudiosources;

        [SerializeField]
        private List<GameObject> Spawners;

        /// <summary>
        /// Lane 0, 1 or 2, starting in the middle; ExecuteAttack turns it into a trigger offset of
        /// 0, 4 or 8.
        /// </summary>
        private int CurrentPosition = 1;
        /// <summary>
        /// Compared with ThumpersKilled so a new spawner is activated only once every spawned
        /// thumper has been counted as killed.
        /// </summary>
        private int ThumpersSpawned = 0;
        private int ThumpersKilled = 0;
        /// <summary>
        /// 0 to 3 for normal attacks, 4 for the final attack; it also indexes the attack sound
        /// lists.
        /// </summary>
        private int AttackType = 0;
        private int PreviousAttack;
        private int AttackNum = 0;

        /// <summary>
        /// Counts executed attacks; once above 12, HostNextAttack starts the final sequence.
        /// </summary>
        private int AttackCounter = 0;

        private string AttackTrigger = "";

        private float AttackDelay = 0f;

        private bool PrimingAttack = false;

        /// <summary>
        /// 0 normal, 1 after more than 12 attacks, 2 after four thumpers are killed; any non-zero
        /// value forces attack type 4 and the middle lane.
        /// </summary>
        private int FinalSequence = 0;

        /// <summary>
        /// Flips on each eligible blink, so one eligible blink is skipped before the next spawn.
        /// </summary>
        private bool SpawnSwitch = false;

        public UnityEvent MoveAttackLeftEvent;
        public UnityEvent MoveAttackRightEvent;
        public UnityEvent StayAttackEvent;

        public UnityEvent Type1Event;
        public UnityEvent Type2Event;
        public UnityEvent Type3Event;
        public UnityEvent Type4Event;
        public UnityEvent Type5Event;

        public UnityEvent AttackEvent;

        void Update()
        {
            // Attacks run only on a spawned network object, and only after HostAttackPicker has
            // primed one.
            if (!IsSpawned) return;

            if (!PrimingAttack) return;

            // The wind-up is counted down per frame; the attack fires on the first frame after the
            // delay reaches zero or below.
            if (AttackDelay > 0)
            {
                AttackDelay -= Time.deltaTime;
                return;
            }

            AttackCounter++;
            ExecuteAttack();
            // Cleared after firing, so each priming leads to one ExecuteAttack.
            PrimingAttack = false;

        }

        /// <summary>
        /// Trace: killed 0, spawned 0, switch off, so switch turns on and Spawners[0] activates.
        /// Once that thumper dies (1, 1), the next blink only turns the switch off. The blink after
        /// that activates Spawners[1].
        /// </summary>
        private void AttemptThumperSpawn()
        {
            if (ThumpersKilled < 4)
            {
                if (ThumpersKilled == ThumpersSpawned)
                {
                    if (SpawnSwitch)
                    {
                        SpawnSwitch = false;
                        return;
                    }
                    SpawnSwitch = true;
                    // Spawners needs at least four entries, one for each kill count from 0 to 3.
                    Spawners[ThumpersKilled].SetActive(true);
                    ThumpersSpawned++;
                }
                return;
            }

            // Four kills stop spawning and mark stage 2; the next executed attack then opens the
            // cage.
            FinalSequence = 2;
        }

        public void HostAttackPicker()
        {
            if (IsServer)
            {
                PreviousAttack = AttackType;
                int attackType;

                // Integer Random.Range excludes its upper bound, so this rolls 0 to 3 and rerolls
                // until the result differs from the previous attack. After a type 4 attack, any
                // roll is accepted.
                do
                {
                    attackType = UnityEngine.Random.Range(0, 4);

                } while (PreviousAttack == attackType);
                AttackType = attackType;

                // The final stages override the roll with type 4.
                if (FinalSequence > 0) AttackType = 4;

                TriggerAttackClientRpc(AttackType);
            }
            // Set outside the server check, so every caller primes its own countdown in Update.
            AttackDelay = 1.5f;
            PrimingAttack = true;
        }

        /// <summary>
        /// Example: lane 2 with type 3 gives 8 + 3 = 11, so the trigger is "Attack11".
        /// </summary>
        public void ExecuteAttack()
        {
            int AttackNumValue = 0;
            switch (CurrentPosition)
            {
                case 0:
                    AttackNumValue = 0;
                    break;
                case 1:
                    AttackNumValue = 4;
                    break;
                case 2:
                    AttackNumValue = 8;
                    break;
            }

            AttackNumValue += AttackType;
            AttackNum = AttackNumValue;

            // Type 4 is pinned to 12 because lane 1 plus type 4 would otherwise give 8, the same
            // trigger as lane 2 with type 0.
            if (AttackType == 4)
            {
                AttackNum = 12;
            }

            AttackTrigger = "Attack" + AttackNum.ToString();
            ExecuteClientRpc(AttackType, AttackTrigger, FinalSequence);
        }

        /// <summary>
        /// Each attack type used, including 4, needs its own entry in AttackSounds and
        /// AttackAudiosources.
        /// </summary>
        public void ExecuteClientRpc(int attackType, string attackTrigger, int finalSequence)
        {
            AttackManager.SetTrigger(attackTrigger);
            EyesAudio.PlayOneShot(AttackSounds[attackType]);
            AttackAudiosources[attackType].Play();

            // Only stage 2 opens the cage; stage 1 alone leaves it shut.
            if (finalSequence == 2) DoorManager.SetTrigger("OpenCage1");
        }

        public void HostNextAttack()
        {
            bool StayAttack = false;
            bool LeftAttack = false;
            float RandomNumBetween0and1 = UnityEngine.Random.value;

            // Checked before choosing a move, so from the thirteenth executed attack on, the final
            // stage begins.
            if (AttackCounter > 12 && FinalSequence == 0) FinalSequence = 1;

            // In the final stages the boss is held in the middle lane and no move event fires.
            if (FinalSequence > 0)
            {
                CurrentPosition = 1;
                MainManager.SetBool("FinalAttack", true);
                HostAttackPicker();
                return;
            }
            if (IsServer)
            {
                // Examples: in lane 1, a roll of 0.7 fires the left event and 0.3 fires the right
                // event. In lane 2, a roll of 0.7 fires the stay event, and in lane 0, a roll of
                // 0.3 does too.
                if (RandomNumBetween0and1 > 0.5f)
                {
                    if (CurrentPosition < 2)
                    {
                        LeftAttack = true;
                        StayAttack = true;
                    }
                }
                else
                {
                    if (CurrentPosition > 0)
                    {
                        StayAttack = true;
                    }
                }

                // StayAttack set to true leads to a move event, and false leads to the stay event.
                if (!StayAttack)
                {
                    TriggerMoveClientRpc(0);
                }
                else if (LeftAttack)
                {
                    TriggerMoveClientRpc(1);
                }
                else
                {
                    TriggerMoveClientRpc(2);
                }
            }
            HostAttackPicker();
        }
        /// <summary>
        /// 0 invokes the stay event, 1 the left event and 2 the right event; other values do
        /// nothing. CurrentPosition is not changed here; SetPosition1 and SetPosition2 step it.
        /// </summary>
        public void TriggerMoveClientRpc(int moveType)
        {
            switch (moveType)
            {
                case 0:
                    StayAttackEvent.Invoke();
                    break;
                case 1:
                    MoveAttackLeftEvent.Invoke();
                    break;
                case 2:
                    MoveAttackRightEvent.Invoke();
                    break;
                default:break;
            }
        }
        /// <summary>
        /// Type n invokes the event numbered n + 1; values outside 0 to 4 do nothing.
        /// </summary>
        public void TriggerAttackClientRpc(int attacktype)
        {
            switch (attacktype)
            {
                case 0:
                    Type1Event.Invoke();
                    break;
                case 1:
                    Type2Event.Invoke();
                    break;
                case 2:
                    Type3Event.Invoke();
                    break;
                case 3:
                    Type4Event.Invoke();
                    break;
                case 4:
                    Type5Event.Invoke();
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Called by SkinnedThumperDeath each time a thumper dies.
        /// </summary>
        public void IncreaseThumperCount()
        {
            ThumpersKilled++;
        }

        public void EyesBlinkSequence()
        {
            // BlinkSounds must not be empty; integer Range excludes Count, so any of its entries
            // can be chosen.
            var index = UnityEngine.Random.Range(0, BlinkSounds.Count);
            StartCoroutine(EyeSequenceCoroutine(EyeBlink, true, BlinkSounds[index]));
        }

        public void EyesFinalSequence()
        {
            // Reuses a random blink sound but settles on the pointing texture instead of the open
            // one.
            var index = UnityEngine.Random.Range(0, BlinkSounds.Count);
            StartCoroutine(EyeSequenceCoroutine(EyeFinal, false, BlinkSounds[index]));
        }

        public void EyesOpenSequence()
        {
            StartCoroutine(EyeSequenceCoroutine(EyeOpenTextures, true, AwakeClip));
        }

        public void EyesPoint()
        {
            // Material slot 1 of each eye renderer carries the eye texture, set through its
            // _BaseColorMap property.
            ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyePoint);
            ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyePoint);
        }

        public void EyesOpen()
        {
            ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyeOpen);
            ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyeOpen);
        }
        /// <summary>
        /// Plays the clip, steps through the textures, then leaves both eyes open or pointing. A
        /// null list skips the frames and goes straight to the final texture.
        /// </summary>
        private IEnumerator EyeSequenceCoroutine(List<Texture2D> Eyes, bool Open, AudioClip Clip)
        {
            if (Clip != null) EyesAudio.PlayOneShot(Clip, 1f);

            if (Eyes != null)
            {
                foreach (Texture2D Texture in Eyes)
                {
                    ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", Texture);
                    ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", Texture);
                    // Each texture is held for 0.2 s, so a list of five takes one second.
                    yield return new WaitForSeconds(0.2f);
                }

                // A reference comparison, so only the EyeBlink list leads to a spawn attempt, and
                // only after its frames finish.
                if (Eyes == EyeBlink)
                {
                    AttemptThumperSpawn();
                }
            }

            if (Open)
            {
                ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyeOpen);
                ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyeOpen);
            }
            else
            {
                ExterminatorEye1.materials[1].SetTexture("_BaseColorMap", EyePoint);
                ExterminatorEye2.materials[1].SetTexture("_BaseColorMap", EyePoint);
            }

            yield return 0;
        }


        /// <summary>
        /// Callers must keep CurrentPosition within 0 to 2; any other value maps to offset 0 in
        /// ExecuteAttack.
        /// </summary>
        public void SetPosition1()
        {
            CurrentPosition++;
        }
        public void SetPosition2()
        {
            CurrentPosition--;
        }
        /// <summary>
        /// These set AttackType directly; the next ExecuteAttack uses whatever value is current.
        /// </summary>
        public void SetType0()
        {
            AttackType = 0;
        }
        public void SetType1()
        {
            AttackType = 1;
        }
        public void SetType2()
        {
            AttackType = 2;

        }
        public void SetType3()
        {
            AttackType = 3;

        }
        public void SetType4()
        {
            AttackType = 4;
        }
    }
}
