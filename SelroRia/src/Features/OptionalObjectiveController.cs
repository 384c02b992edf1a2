/*
 * Runs one optional side objective per level and pays out a reward for it over the network.
 * Shortly after spawning, every peer gathers the objective prefabs matching ObjectiveEntries. The
 * server then either tears the whole feature down when the plugin setting rules it out, or picks
 * one choosable entry at random, despawns or toggles the other objectives' prefabs, and sends
 * clients the chosen index. Completion reports arrive as server RPCs that count progress on the
 * chosen entry. Once its required count is met, they unlock the interact trigger on all clients
 * and request a reward, drawn from three weights that Update recomputes each frame from the time
 * of day.
 */
using DunGen.Graph;
using GameNetcodeStuff;
using LethalLevelLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace SelroRia.Features
{
    public class OptionalObjectiveController : NetworkBehaviour
    {
        /// <summary>
        /// Index into ObjectiveEntries of the chosen objective. The server sets it in PickObjective
        /// and clients receive it through SetEnabledObjectiveClientRpc, and every per-objective
        /// lookup below reads this entry.
        /// </summary>
        private int CurrentEnabledObjective = 0;

        public Animator EventAnimator;
        public List<OptionalObjectiveEntry> ObjectiveEntries;
        public BoxCollider TriggerCollider;

        public UnityEvent CompletionEvent;
        public InteractTrigger InteractTrigger;

        public List<OptionalObjectivePrefab> Prefabs;

        public AudioSource GlobalAudio;
        public AudioClip ObjectiveCompleteClip;
        public AudioClip ObjectiveProgressClip;

        private bool IsObjectiveCompleted = false;
        /// <summary>
        /// Cleared in Awake and set again after the one-time pick, so PickObjective and
        /// InitialiseObjective run once per controller.
        /// </summary>
        private bool ObjectivesSearched = true;

        private float ObjectiveSearchCounter;
        private bool hasPlayedFinishAudio = false;

        /// <summary>
        /// Each tier has a start value, a goal and a current weight. Update lerps from start to
        /// goal across the day and stores the result in the Current field, which
        /// PickAndSpawnRewardServerRpc uses as that tier's draw weight.
        /// </summary>
        private int BadValue = 0;
        private int BadValueGoal = 140; // Goal Value
        private int BadValueCurrent = 0;

        private int MidValue = 280;
        private int MidValueGoal = 40; // Goal Value
        private int MidValueCurrent = 0;

        private int GodValue = 15;
        private int GodValueGoal = 4; // Goal Value
        private int GodValueCurrent = 0;

        /// <summary>
        /// Server-side guard so at most one reward is spawned, even though both interaction and
        /// objective completion request one.
        /// </summary>
        private bool RewardSpawned = false;
        public Transform RewardSpawnTransform;
        public Item RewardItemBad;
        public Item RewardItemMedium;
        public Item RewardItemGood;

        private void Awake()
        {
            ObjectivesSearched = false;
            ObjectiveSearchCounter = 2.5f;

            float luck = TimeOfDay.Instance.luckValue;

            // With luck 0.1 the product is 1, giving goals 132, 60 and 12, so positive luck lowers
            // the bad weight and raises the other two late in the day. The int cast truncates
            // toward zero.
            BadValueGoal -= (int)(8f * (luck * 10f));
            MidValueGoal += (int)(20f * (luck * 10f));
            GodValueGoal += (int)(8f * (luck * 10f));
        }

        private void Update()
        {
            // Fraction of the day elapsed; Mathf.Lerp clamps it to 0..1 for the weights below.
            float dayPercent = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;

            // The bad tier has no weight before 35% of the day, half its lerped weight until 80%,
            // then full weight. At 0.5 with the unchanged goal it is lerp(0,140,0.5)*0.5 = 35.
            if(dayPercent < 0.35f)
                BadValueCurrent = 0;
            else if(dayPercent < 0.8f)
                BadValueCurrent = (int)(Mathf.Lerp(BadValue, BadValueGoal, dayPercent) * 0.5f);
            else
                BadValueCurrent = (int)Mathf.Lerp(BadValue, BadValueGoal, dayPercent);

            // Medium falls from 280 toward its goal; at 0.5 with goal 40 it is 160.
            MidValueCurrent = (int)Mathf.Lerp(MidValue, MidValueGoal, dayPercent);

            // A fixed weight of 150 in the first 8% of the day favours the good tier early.
            // Afterwards it drops from 15, giving 9 at 0.5 with goal 4.
            if (dayPercent < 0.08f)
                GodValueCurrent = 150;
            else
                GodValueCurrent = (int)Mathf.Lerp(GodValue, GodValueGoal, dayPercent);

            // Weights keep updating every frame even after the pick; only the one-time objective
            // setup below is skipped.
            if (ObjectivesSearched)
                return;

            // Waits 2.5 seconds after Awake before picking, counting down with frame time.
            if (ObjectiveSearchCounter > 0)
            {
                ObjectiveSearchCounter -= Time.deltaTime;
            }
            else
            {
                // PickObjective must run first: it gathers Prefabs and, on the server, sets
                // CurrentEnabledObjective, which InitialiseObjective reads.
                PickObjective();
                InitialiseObjective();

                ObjectivesSearched = true;
            }
        }

        private void FindAllObjectivePrefabs()
        {
            // Includes inactive objects so hidden prefabs are still found. Only those whose
            // ObjectiveName matches some entry are kept, each added once, and Prefabs is appended
            // to rather than cleared.
            OptionalObjectivePrefab[] prefabs = FindObjectsByType<OptionalObjectivePrefab>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            foreach (OptionalObjectivePrefab prefab in prefabs)
            {
                foreach (OptionalObjectiveEntry entry in ObjectiveEntries)
                {
                    if (prefab.ObjectiveName == entry.Name)
                    {
                        Prefabs.Add(prefab);
                        break;
                    }
                }
            }

            if (IsServer)
            {
                bool noOtherObjective = false;

                // The plugin setting decides whether the feature runs at all. Disabled always
                // tears it down, and OnlyOnNonTrial tears it down only on levels carrying the
                // IndoorTrials content tag.
                int secondaryState = SelroRiaPlugin.GetSecondaryValue();

                if (secondaryState == (int)Enums.ScanNodeState.Disabled)
                    noOtherObjective = true;
                else if (secondaryState == (int)Enums.ScanNodeState.OnlyOnNonTrial)
                {
                    SelectableLevel level = RoundManager.Instance.currentLevel;
                    ExtendedLevel currentExtendedLevel = null;

                    // Finds the LethalLevelLoader level whose scene name matches the current
                    // level; if none matches, no tag is checked and the objective stays.
                    foreach (ExtendedLevel extendedLevel in PatchedContent.ExtendedLevels)
                        if (extendedLevel.SelectableLevel.sceneName == level.sceneName)
                            currentExtendedLevel = extendedLevel;

                    if (currentExtendedLevel != null)
                        foreach (ContentTag tag in currentExtendedLevel.ContentTags)
                            if (tag.contentTagName == "IndoorTrials")
                            {
                                noOtherObjective = true;
                                break;
                            }
                }

                if (noOtherObjective)
                {
                    // Clients first show EnableObject prefabs and destroy local prefabs without a
                    // NetworkObject. The server then handles the networked ones by despawning
                    // them.
                    DestroyNonNetworkObjectsClientRpc();

                    foreach (OptionalObjectivePrefab prefab in Prefabs)
                    {
                        if (prefab == null)
                            continue;

                        if (prefab.EnableObject)
                        {
                            prefab.gameObject.SetActive(true);
                            continue;
                        }

                        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();

                        if (networkObject != null && networkObject.IsSpawned)
                        {
                            networkObject.Despawn();
                        }
                    }

                    // The controller despawns itself last, which makes the IsSpawned check in
                    // PickObjective skip the pick.
                    NetworkObject TargetNetworkObject = GetComponent<NetworkObject>();

                    if (TargetNetworkObject != null && IsSpawned)
                        TargetNetworkObject.Despawn();
                }
            }
        }

        /// <summary>
        /// Runs on each client against that client's own Prefabs list, filled by its own
        /// FindAllObjectivePrefabs call.
        /// </summary>
        [ClientRpc]
        private void DestroyNonNetworkObjectsClientRpc()
        {
            foreach (OptionalObjectivePrefab prefab in Prefabs)
            {
                if (prefab == null)
                    continue;

                if (prefab.EnableObject)
                {
                    prefab.gameObject.SetActive(true);
                    continue;
                }

                if (prefab.GetComponent<NetworkObject>() == null)
                    Destroy(prefab.gameObject);
            }
        }

        private void PickObjective()
        {
            FindAllObjectivePrefabs();

            // Once the controller has despawned itself, no objective is picked.
            if (IsServer && IsSpawned)
            {
                // Rerolls until an entry with CanChoose is hit, so ObjectiveEntries must hold at
                // least one choosable entry for this loop to end.
                int computedObjective = UnityEngine.Random.Range(0, ObjectiveEntries.Count);

                while (!ObjectiveEntries[computedObjective].CanChoose)
                    computedObjective = UnityEngine.Random.Range(0, ObjectiveEntries.Count);

                CurrentEnabledObjective = computedObjective;

                // Clients learn the index here; they never run the random pick themselves.
                SetEnabledObjectiveClientRpc(computedObjective);

                // EnableObject prefabs work in reverse of the others. For the chosen objective
                // they are despawned and for every other objective they are activated. The
                // remaining prefabs of other objectives are despawned while those of the chosen
                // one stay.
                foreach (OptionalObjectivePrefab prefab in Prefabs)
                {
                    if (prefab == null)
                        continue;

                    if (prefab.ObjectiveName == ObjectiveEntries[CurrentEnabledObjective].Name && prefab.EnableObject)
                    {
                        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();

                        if (networkObject != null && networkObject.IsSpawned)
                            networkObject.Despawn();
                    }

                    if (prefab.ObjectiveName != ObjectiveEntries[CurrentEnabledObjective].Name)
                    {
                        if (prefab.EnableObject)
                        {
                            prefab.gameObject.SetActive(true);
                            continue;
                        }

                        NetworkObject networkObject = prefab.GetComponent<NetworkObject>();

                        if (networkObject != null && networkObject.IsSpawned)
                            networkObject.Despawn();
                    }
                }

                // Mirrors the EnableObject toggling on clients by name, deactivating the chosen
                // objective's EnableObject prefabs and activating the rest. Other prefabs are left
                // to the server's despawns.
                SetEnabledObjectActiveClientRpc(ObjectiveEntries[CurrentEnabledObjective].Name);
            }
        }

        [ClientRpc]
        private void SetEnabledObjectActiveClientRpc(string activeObjectiveName)
        {
            foreach (OptionalObjectivePrefab prefab in Prefabs)
            {
                if (prefab == null)
                    continue;

                if (prefab.ObjectiveName == activeObjectiveName && prefab.EnableObject)
                    prefab.gameObject.SetActive(false);

                if (prefab.ObjectiveName != activeObjectiveName)
                {
                    if (prefab.EnableObject)
                    {
                        prefab.gameObject.SetActive(true);
                        continue;
                    }
                }
            }
        }

        [ClientRpc]
        private void SetEnabledObjectiveClientRpc(int objectiveIndex)
        {
            CurrentEnabledObjective = objectiveIndex;
        }

        private void InitialiseObjective()
        {
            OptionalObjectiveEntry entry = ObjectiveEntries[CurrentEnabledObjective];

            // Runs even when InteractTrigger is unassigned, since that check returns only
            // afterwards.
            EventAnimator.SetTrigger(ObjectiveEntries[CurrentEnabledObjective].ObjectiveStartAnimationTrigger);

            if (InteractTrigger == null)
                return;

            // For an EnabledTriggerName of Open the hover text becomes "Open : [E]".
            InteractTrigger.hoverTip = entry.EnabledTriggerName + " : [E]";
            InteractTrigger.disabledHoverTip = entry.DisabledTriggerName;

            // The trigger stays locked until ObjectivesCompletedEventClientRpc sets
            // IsObjectiveCompleted and unlocks it.
            if (!IsObjectiveCompleted)
                InteractTrigger.interactable = false;
        }

        /// <summary>
        /// First broadcasts the completion effects to all clients, then requests the reward, which
        /// the server grants only if none was spawned yet.
        /// </summary>
        public void InteractWithTrigger()
        {
            UpdateTriggerInteractServerRpc();

            PickAndSpawnReward();
        }

        public void PickAndSpawnReward()
        {
            PickAndSpawnRewardServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void PickAndSpawnRewardServerRpc()
        {
            if (RewardSpawned)
                return;

            // Weighted draw: with weights 35, 160 and 9 the sum is 204 and randomValue falls in
            // 0..203. Values below 35 pick index 0, values below 195 pick index 1, and the rest
            // pick index 2. The index order must follow the RewardValue cases matched in
            // SpawnRewardAndCalculateValue.
            int[] weights = new int[] { BadValueCurrent, MidValueCurrent, GodValueCurrent };

            int bandEnd = 0;
            int sum = 0;
            int chosenReward = -1;

            foreach (int weight in weights)
                sum += weight;

            int randomValue = UnityEngine.Random.Range(0, sum);

            for (int i = 0; i < weights.Length; i++)
            {
                bandEnd += weights[i];

                if (randomValue < bandEnd)
                {
                    chosenReward = i;
                    break;
                }
            }

            SpawnRewardAndCalculateValue(chosenReward);
            RewardSpawned = true;
        }

        private void SpawnRewardAndCalculateValue(int chosenReward)
        {
            Item item = null;
            // The plugin gives a base value per tier, scaled by the chosen entry's difficulty
            // multiplier and, with at most one connected player, by the solo multiplier,
            // truncating after each step. For example, 100 with 1.5 and solo 0.5 gives 150, then
            // 75.
            int value = SelroRiaPlugin.GetSecondaryRewardValue(chosenReward);
            float difficultyMultiplier = SelroRiaPlugin.GetSecondaryMultiplier((int)ObjectiveEntries[CurrentEnabledObjective].Difficulty);

            float soloMultiplier = SelroRiaPlugin.GetSecondarySoloRewardMultiplier();

            switch (chosenReward)
            {
                case (int)Enums.RewardValue.BadReward:
                    item = RewardItemBad;
                    break;
                case (int)Enums.RewardValue.MediumReward:
                    item = RewardItemMedium;
                    break;
                case (int)Enums.RewardValue.GoodReward:
                    item = RewardItemGood;
                    break;
            }

            value = (int)(value * difficultyMultiplier);

            if (GameNetworkManager.Instance.connectedPlayers <= 1)
                value = (int)(value * soloMultiplier);

            SpawnItem(item, RewardSpawnTransform, value);
        }

        public GrabbableObject SpawnItem(Item item, Transform parent, int value)
        {
            if (IsServer || IsHost)
            {
                // Only the server spawns, and clients get null. The item is created at the spawn
                // transform's pose as its child, network-spawned, given its scan node value
                // through JLL's RPC, then reparented.
                GameObject spawnedObject = GameObject.Instantiate(item.spawnPrefab, parent.position, parent.rotation, parent);
                GrabbableObject grabbable = spawnedObject.GetComponent<GrabbableObject>();
                grabbable.NetworkObject.Spawn(false);
                JLL.API.JLLNetworkManager.Instance.UpdateScanNodeServerRpc(grabbable.NetworkObject, value);
                grabbable.transform.SetParent(parent);

                return grabbable;
            }
            else return null;
        }

        [ServerRpc(RequireOwnership = false)]
        private void UpdateTriggerInteractServerRpc()
        {
            // Relays the interaction to every client, so trigger disabling, audio and the
            // completion event happen on all peers.
            UpdateTriggerInteractClientRpc();
        }

        [ClientRpc]
        private void UpdateTriggerInteractClientRpc()
        {
            if (TriggerCollider != null)
                TriggerCollider.enabled = false;

            // hasPlayedFinishAudio is shared with CompletionAudioDelayCoroutine, so the completion
            // clip plays at most once per client, whichever path reaches it first.
            if (!hasPlayedFinishAudio)
            {
                hasPlayedFinishAudio = true;
                GlobalAudio.PlayOneShot(ObjectiveCompleteClip);
            }

            CompletionEvent.Invoke();
            EventAnimator.SetTrigger(ObjectiveEntries[CurrentEnabledObjective].AnimationTrigger);
        }

        public void ReceiveObjectiveCompletion(string name)
        {
            IncreaseObjectiveCounterServerRpc(name);
        }

        /// <summary>
        /// Only forwards when called on the server, so an event raised on every peer counts once.
        /// ReceiveObjectiveCompletion counts once per caller.
        /// </summary>
        public void ReceiveObjectiveCompletionHostOnly(string name)
        {
            if (IsServer)
                IncreaseObjectiveCounterServerRpc(name);
        }

        public void ReceiveObjectiveUnCompletion(string name)
        {
            DecreaseObjectiveCounterServerRpc(name);
        }

        [ServerRpc(RequireOwnership = false)]
        private void DecreaseObjectiveCounterServerRpc(string name)
        {
            // Always adjusts the currently enabled entry whatever name is passed, with no lower
            // bound and no recheck of completion.
            OptionalObjectiveEntry entry = ObjectiveEntries[CurrentEnabledObjective];
            entry.CompletionsAmount -= 1;
        }

        [ServerRpc(RequireOwnership = false)]
        private void IncreaseObjectiveCounterServerRpc(string name)
        {
            // Counts against the currently enabled entry whatever name is passed.
            OptionalObjectiveEntry entry = ObjectiveEntries[CurrentEnabledObjective];
            entry.CompletionsAmount += 1;
            bool hasCompleted = false;

            // Objective has been completed
            if (entry.CompletionsAmount >= entry.CompletionsRequired)
            {
                // Because the test is >=, each further report repeats the client completion event;
                // the reward itself stays guarded by RewardSpawned.
                ObjectivesCompletedEventClientRpc();
                PickAndSpawnReward();
                hasCompleted = true;
            }

            // Progress or completion audio plays only when the plugin's sound setting is on.
            if (SelroRiaPlugin.GetObjectiveSoundValue())
                PlayGlobalCompletionClientRpc(hasCompleted);
        }

        [ClientRpc]
        private void PlayGlobalCompletionClientRpc(bool completed)
        {
            StartCoroutine(CompletionAudioDelayCoroutine(completed));
        }

        private IEnumerator CompletionAudioDelayCoroutine(bool completed)
        {
            // Waits one second first. A completed objective then plays the finish clip once;
            // otherwise the progress clip plays only if the entry enables it.
            yield return new WaitForSeconds(1f);

            if (completed)
            {
                if (!hasPlayedFinishAudio)
                {
                    hasPlayedFinishAudio = true;
                    GlobalAudio.PlayOneShot(ObjectiveCompleteClip);
                }
            }
            else
            {
                if (ObjectiveEntries[CurrentEnabledObjective].PlayProgressionSound)
                    GlobalAudio.PlayOneShot(ObjectiveProgressClip);
            }
        }

        [ClientRpc]
        private void ObjectivesCompletedEventClientRpc()
        {
            // Marks completion, so a later InitialiseObjective call would not relock the trigger,
            // then unlocks it and plays the entry's completion animation.
            IsObjectiveCompleted = true;

            if (InteractTrigger != null)
                InteractTrigger.interactable = true;

            EventAnimator.SetTrigger(ObjectiveEntries[CurrentEnabledObjective].ObjectiveCompletionAnimationTrigger);
        }
    }
}
