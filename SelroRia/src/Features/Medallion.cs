/*
 * A held item curses the first player to pick it up. Once that player grabs or equips it, their
 * client runs timers in Update that play escalating sounds and animations, show HUD messages and,
 * at the end, ask the server to fire an event. Each frame, and only on the cursed player's machine
 * after the day has started, two timers count toward the effect interval and the message interval,
 * while a total cursed time counts toward the curse limit. PickCurseEffect reads the shared
 * CurseStage to choose what happens. The last stage ends the curse, calls SpawnEnemyServerRpc and
 * starts the CurseStart screen filter.
 */
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class Medallion : GrabbableObject
    {
        /// <summary>
        /// Total curse length in minutes; Update compares it with TimeCursed in seconds, so 8 gives
        /// a limit of 480 s.
        /// </summary>
        [SerializeField]
        private float CurseTimeMinutes = 8f;
        /// <summary>
        /// Seconds between effects are this value times 60, so 2 fires an effect about every 120 s.
        /// </summary>
        [SerializeField]
        private float CurseIntervalMinutes = 2f;
        /// <summary>
        /// The message gap is about 132 s, so messages drift out of step with the 120 s effects.
        /// </summary>
        [SerializeField]
        private float CurseMessageIntervalMinutes = 2.2f;

        /// <summary>
        /// Set on the first grab or equip and cleared by stage 3, which stops every timer in Update
        /// for good.
        /// </summary>
        private bool CurseActivated = false;
        /// <summary>
        /// Assigned only while null, so the first holder stays the cursed player even if the item
        /// changes hands; nothing here clears it.
        /// </summary>
        private PlayerControllerB playerCursed;
        private float TimeCursed = 0f;

        private float CurseIntervalTimer = 0f;
        private float CurseMessageTimer = 0f;

        /// <summary>
        /// Ranges from 0 to 3 and is raised only in Update after an effect has played, so a new
        /// stage first shows on the next effect.
        /// </summary>
        private int CurseStage = 0;

        [SerializeField]
        AudioSource CurseAudioSource;
        [SerializeField]
        Animator CurseAnimator;
        [SerializeField]
        List<string> CurseAnimationsA;
        [SerializeField]
        List<string> CurseAnimationsB;
        [SerializeField]
        List<AudioClip> CurseAudioClips;
        [SerializeField]
        List<AudioClip> CurseAudioClipsB;
        /// <summary>
        /// Each message is removed after it is shown, so none repeats, and no more messages appear
        /// once the list is empty.
        /// </summary>
        [SerializeField]
        List<string> CursedMessages = new List<string>() { "Who are you", "I'm listening", "You will rest with me", "The screams never end", "There were so many of them", "His eyes were demonic", "I know you're there", "Listen", "Talk to me", "You saw me", "Am I.. okay?", "I don't feel", "Everything changed", "Have you seen him?", "Monster", "I cannot rest", "Where is my son", "I hear my son", "He took my son from me", "I am coming", "You know something", "You cannot hide", "I'll never stop coming for you", "Restless", "Blood boils behind my hollow eyes", "You will be cold with me", "Feel my touch of cold", "Your eyes", "My view is hollow", "I am nowhere", "Nowhere is everywhere", "The world went dark" };
        [SerializeField]
        List<string> CursedMessagesSpawned = new List<string>() { "I am here...", "Run...", "I am coming...", "I found you...", "My coffin opens...", "I'll take you with me...", "Darkness comes...", "Vengeance..." };

        /// <summary>
        /// Invoked on the server from SpawnEnemyServerRpc when stage 3 runs.
        /// </summary>
        public UnityEvent FinalCurseStageEvent;
        /// <summary>
        /// Invoked only on the cursed player's client, once for every stage 2 effect, so it can
        /// fire several times.
        /// </summary>
        public UnityEvent Stage3Event;

        public override void Update()
        {
            base.Update();
            if (playerCursed != null)
            {
                // Only the cursed player's own client advances the curse, so effects and messages
                // are local to that player.
                if (GameNetworkManager.Instance.localPlayerController == playerCursed)
                {
                    // TimeCursed grows only while this whole condition holds, so the curse clock
                    // pauses before the day starts.
                    if (CurseActivated && TimeCursed < CurseTimeMinutes * 60 && TimeOfDay.Instance.currentDayTimeStarted)
                    {
                        if (CurseIntervalTimer < (CurseIntervalMinutes * 60))
                        {
                            CurseIntervalTimer += Time.deltaTime;
                        }
                        else
                        {
                            CurseIntervalTimer = 0;
                            PickCurseEffect();
                            // A roll in 0..1: one effect in five advances the stage, up to 3.
                            float stageRoll = Random.Range(0f, 1f);
                            if (stageRoll < 0.2f && CurseStage < 3)
                                CurseStage++;
                        }
                        if (CurseMessageTimer < CurseMessageIntervalMinutes * 60)
                        {
                            CurseMessageTimer += Time.deltaTime;
                        }
                        else
                        {
                            CurseMessageTimer = 0;
                            if (CursedMessages.Count > 0)
                            {
                                int index = Random.Range(0, CursedMessages.Count);
                                HUDManager.Instance.DisplayStatusEffect(CursedMessages[index]);
                                CursedMessages.Remove(CursedMessages[index]);
                            }
                        }
                        TimeCursed += Time.deltaTime;
                    }
                }
            }
        }

        void PickCurseEffect()
        {
            // All four indices are rolled on every call, although each stage uses only some of
            // them.
            int clipIndex = Random.Range(0, CurseAudioClips.Count);
            int clipIndexB = Random.Range(0, CurseAudioClipsB.Count);
            int animationIndexA = Random.Range(0, CurseAnimationsA.Count);
            int animationIndexB = Random.Range(0, CurseAnimationsB.Count);

            switch (CurseStage)
            {
                // Dull Sound Effects
                case 0:
                    CurseAudioSource.PlayOneShot(CurseAudioClips[clipIndex]);
                    break;
                // More dary sounds + animation
                case 1:
                    CurseAudioSource.PlayOneShot(CurseAudioClips[clipIndex]);
                    CurseAnimator.SetTrigger(CurseAnimationsA[animationIndexA]);
                    break;
                // Remove the medallion tricks you
                case 2:
                    CurseAudioSource.PlayOneShot(CurseAudioClipsB[clipIndexB]);
                    CurseAnimator.SetTrigger(CurseAnimationsB[animationIndexB]);
                    Stage3Event.Invoke();
                    break;
                // Spawns enemy and gives effect
                case 3:
                    // Clearing the flag first stops Update from ticking, so the stage 3 effects
                    // run only once.
                    CurseActivated = false;
                    SpawnEnemyServerRpc();
                    int messageIndex = Random.Range(0, CursedMessagesSpawned.Count);
                    CurseAudioSource.PlayOneShot(CurseAudioClipsB[clipIndexB]);
                    HUDManager.Instance.DisplayStatusEffect(CursedMessagesSpawned[messageIndex]);
                    // The local player is the cursed player here, because only that client reaches
                    // this method.
                    GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(1, true);
                    GameNetworkManager.Instance.localPlayerController.insanityLevel = 50;
                    StartCoroutine(CurseStart());
                    break;
            }
        }

        IEnumerator CurseStart()
        {
            // Over 2 s, x goes from 0 to 1, and PingPong(x, 0.5) rises to 0.5 at 1 s and falls
            // back to 0 at 2 s; for example, x = 0.75 gives 0.25.
            float time = 0;
            float duration = 2f;
            while (time < duration)
            {
                time += Time.deltaTime;
                float x = time / duration;
                HUDManager.Instance.cadaverFilter = Mathf.PingPong(x, 0.5f);
                yield return 0;
            }
        }

        /// <summary>
        /// RequireOwnership false lets the cursed client call this even if it does not own the
        /// item; the event then runs on the server.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void SpawnEnemyServerRpc()
        {
            FinalCurseStageEvent.Invoke();
        }

        public override void GrabItem()
        {
            base.GrabItem();
            // GrabItem and EquipItem share this guard, so whichever runs first binds the curse and
            // later calls leave it unchanged.
            if (playerCursed == null)
            {
                playerCursed = playerHeldBy;
                CurseActivated = true;
            }
        }

        public override void EquipItem()
        {
            base.EquipItem();
            if (playerCursed == null)
            {
                playerCursed = playerHeldBy;
                CurseActivated = true;
            }
        }
    }
}
