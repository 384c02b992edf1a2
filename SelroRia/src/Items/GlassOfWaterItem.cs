/*
 * Makes a held glass drinkable, applying an effect picked by the instance's flags: plain water
 * heals or slowly harms, milk flashes the screen, milkshake and clown variants spawn vomit, shards
 * cause internal bleeding, and blood starts a long lethal sequence. ItemActivate starts or cancels
 * a coroutine that sets Healing after a raise delay. Update then accumulates DrinkingTime and
 * applies the chosen effect once per HealInterval. The drinker is kept in
 * PreviousPlayerController, and HUD and insanity changes run only on the client whose local player
 * is that drinker. Blood sequences are tracked per player and cancelled in Update once the server
 * reports the ship in orbit.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Items
{
    internal class GlassOfWaterItem : GrabbableObject
    {
        /// <summary>
        /// The player the current drink applies to; it is kept after the item leaves the hand so
        /// cancel and discard can still reset that player's animator and activatingItem.
        /// </summary>
        PlayerControllerB PreviousPlayerController;
        /// <summary>
        /// Seconds accumulated toward the next effect tick; reset to zero on each tick, on release
        /// and on discard, so every new drink waits a full interval.
        /// </summary>
        float DrinkingTime = 0f;
        /// <summary>
        /// Volume of the drinking loop, ramped up by one per second while drinking and down by four
        /// per second otherwise, so a full fade-out takes a quarter second.
        /// </summary>
        float DrinkingVolume = 0f;
        /// <summary>
        /// Seconds between effect ticks; with the default 2 and one health per tick, plain water
        /// heals 30 health per minute of drinking.
        /// </summary>
        public float HealInterval = 2f;
        /// <summary>
        /// True only from the raise delay in UseHealingWaterCoroutine until release, discard or
        /// loss of the holder; it gates every per-frame drink effect in Update.
        /// </summary>
        bool Healing = false;
        /// <summary>
        /// Update tests the variant flags in the order IsGlass, IsBlood, IsMilk, IsMilkshake,
        /// IsClown, then plain water, so when several are set the first one decides the tick.
        /// </summary>
        public bool IsMilk = false;
        public bool IsGlass = false;
        public bool IsBlood = false;
        public bool IsMilkshake = false;
        public bool IsClown = false;
        /// <summary>
        /// For plain water, true heals and lowers insanity; false raises insanity and picks the
        /// branch that compares the drinker's id with BoogerId.
        /// </summary>
        public bool MakesSane = true;
        /// <summary>
        /// CheckSteamId compares the holder's id string against each entry and kills the holder on
        /// a match, about 1.8 seconds after the button press.
        /// </summary>
        public List<string> SteamIds;
        /// <summary>
        /// Compared as a string with the drinker's playerSteamId when MakesSane is false: a match
        /// gains up to 8 health per tick, anyone else takes 1 damage per tick while above 90.
        /// </summary>
        public string BoogerId;
        /// <summary>
        /// Target strength for the local cadaver filter; raised by 0.1 per lethal blood tick.
        /// </summary>
        float bloodFilter = 0f;
        /// <summary>
        /// Displayed filter value, moved toward bloodFilter in Update and written to the HUD.
        /// </summary>
        float playerBloodFilter = 0f;
        /// <summary>
        /// Mirrors StartOfRound.inShipPhase as read on the server through OrbitCheck; while true,
        /// blood drinks do nothing and Update cancels all blood sequences.
        /// </summary>
        public bool IsInOrbit = false;
        Coroutine UseWaterCoroutine;
        /// <summary>
        /// Keyed by player so each blood sequence can be stopped on its own; starting a new one for
        /// the same player overwrites the entry.
        /// </summary>
        Dictionary<PlayerControllerB, Coroutine> BloodSequenceCoroutines = new Dictionary<PlayerControllerB, Coroutine>();
        public AudioSource AudioSource;
        public AudioSource DrinkingAudioSource;
        public AudioClip LowerWater;
        public AudioClip RaiseWater;
        public AudioClip VomitSound;
        public List<AudioClip> BleedingClips;
        public List<AudioClip> BoilingClips;
        /// <summary>
        /// Players with a running InternalBleedingCoroutine, so drinking shards starts at most one
        /// per player until that coroutine ends and removes them.
        /// </summary>
        public List<PlayerControllerB> PlayersBleeding;
        /// <summary>
        /// Players in a blood sequence; entries are removed when the sequence ends, the player dies
        /// or orbit cancels it.
        /// </summary>
        public List<PlayerControllerB> PlayersBloodSequence;
        public GameObject VomitPrefab;
        public GameObject ClownVomit;
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);

            if (buttonDown)
            {
                // StartCoroutine runs up to its first yield right away, and nothing before that
                // yield reads PreviousPlayerController, so assigning it on the next line is early
                // enough.
                this.isBeingUsed = true;
                UseWaterCoroutine = StartCoroutine(UseHealingWaterCoroutine());
                PreviousPlayerController = this.playerHeldBy;
            }
            else
            {
                this.isBeingUsed = false;

                // Stopping before 0.8 seconds means Healing never turns on; stopping before 1.8
                // seconds also skips CheckSteamId.
                if (UseWaterCoroutine != null)
                {
                    StopCoroutine(UseWaterCoroutine);
                    PreviousPlayerController.activatingItem = false;
                    Healing = false;
                    AudioSource.Stop();
                    AudioSource.PlayOneShot(LowerWater);
                    DrinkingTime = 0f;
                }
            }

            // Only the owner drives the animator and activatingItem, mirroring the button: true on
            // press, false on release.
            if (base.IsOwner)
            {
                PreviousPlayerController.activatingItem = buttonDown;
                PreviousPlayerController.playerBodyAnimator.SetBool("useTZPItem", buttonDown);
            }
        }

        public override void Update()
        {
            // Moves the displayed filter up toward bloodFilter at one unit per second; for
            // example, a jump of the target from 0 to 0.1 is reached in about 0.1 seconds.
            if (playerBloodFilter != bloodFilter)
            {
                if (playerBloodFilter < bloodFilter)
                {
                    playerBloodFilter += Time.deltaTime;
                }

                HUDManager.Instance.cadaverFilter = playerBloodFilter;
            }

            // Runs once per orbit entry: it stops every tracked blood coroutine, clears the filter
            // on the affected local client, then empties both collections.
            if (this.IsInOrbit && PlayersBloodSequence.Count > 0)
            {
                // Stop all player blood sequence coroutines
                for (int i = 0; i < PlayersBloodSequence.Count; i++)
                {
                    Coroutine bloodSequence;
                    if (BloodSequenceCoroutines.TryGetValue(PlayersBloodSequence[i], out bloodSequence) && bloodSequence != null)
                        StopCoroutine(bloodSequence);

                    // For the local player, reset blood filter
                    if (GameNetworkManager.Instance.localPlayerController == PlayersBloodSequence[i])
                    {
                        bloodFilter = 0f;
                        playerBloodFilter = 0f;
                        HUDManager.Instance.cadaverFilter = 0f;
                    }
                }
                PlayersBloodSequence.Clear();
                BloodSequenceCoroutines.Clear();
            }

            if (Healing)
            {
                // Start the internal bleeding coroutine if this glass has shards, and the drinkier player isn't currently bleeding
                if (this.IsGlass)
                {
                    // Shards start bleeding the first frame Healing is on, before the interval
                    // tick, and only if this player is not already bleeding.
                    if (!PlayersBleeding.Contains(PreviousPlayerController))
                    {
                        PlayersBleeding.Add(PreviousPlayerController);
                        StartCoroutine(InternalBleedingCoroutine(PreviousPlayerController));
                    }
                }

                // Stop healing if the player stops holding the item, or is can't be assigned
                if (PreviousPlayerController == null || !this.isHeld)
                {
                    Healing = false;
                }

                // Reduce the insanity level over time
                if(!IsMilk && MakesSane && GameNetworkManager.Instance.localPlayerController.insanityLevel > 0)
                {
                    if(GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                        GameNetworkManager.Instance.localPlayerController.insanityLevel -= Time.deltaTime * 0.5f;
                }
                // Increase infinitely
                else if(!IsMilk && !MakesSane && GameNetworkManager.Instance.localPlayerController.insanityLevel < GameNetworkManager.Instance.localPlayerController.maxInsanityLevel)
                {
                    if (GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                        GameNetworkManager.Instance.localPlayerController.insanityLevel += Time.deltaTime * 0.5f;
                }

                // Start the healing process over x seconds (2 by default)
                if (DrinkingTime < HealInterval)
                {
                    DrinkingTime += Time.deltaTime;
                }
                else
                {
                    DrinkingTime = 0f;

                    // This return and those below exit Update entirely, so on that frame the
                    // volume ramp and base.Update are skipped too.
                    if (this.IsGlass)
                        return; // Do nothing if this is a broken shard

                    // Start coroutine for blood displayed in a glass
                    if (IsBlood)
                    {
                        if (this.IsInOrbit)
                            return;

                        // The server's answer arrives later, so this tick still runs on the old
                        // IsInOrbit value.
                        OrbitCheck();

                        if (GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                            HUDManager.Instance.DisplayStatusEffect("Thick liquid in air filter!");

                        // A player already in a sequence is not given a second one by further
                        // sips.
                        if (!PlayersBloodSequence.Contains(PreviousPlayerController))
                        {
                            BloodSequenceCoroutines[PreviousPlayerController] = StartCoroutine(RefillBloodCupSequence(PreviousPlayerController));
                            PlayersBloodSequence.Add(PreviousPlayerController);
                        }
                    }
                    else if (IsMilk)
                    {
                        // Milk sets the flash filter to full on the drinker's client at every
                        // tick.
                        if (GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                            HUDManager.Instance.flashFilter = 1;
                    }
                    else if (IsMilkshake)
                    {
                        // Internally made him sick
                        StartCoroutine(MilkshakeVomitCoroutine(PreviousPlayerController));
                    }
                    else if (IsClown)
                    {
                        // Each tick starts another roughly 10.2-second clown sequence, so
                        // sequences overlap while drinking continues.
                        StartCoroutine(ClownCoroutine(PreviousPlayerController));
                    }
                    else
                    {
                        // A Lost Health Injector feels weird and makes the user "sane" again, a "Stable Galvanic glass of water", doesn't do that to the user
                        if (MakesSane)
                        {
                            // Heals one point per tick, capped at 100; the visor and health UI
                            // update only on the drinker's client.
                            if (PreviousPlayerController.health < 100)
                            {
                                PreviousPlayerController.health += 1;

                                // Update health client side for the health player
                                if (GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                                {
                                    HUDManager.Instance.SetCracksOnVisor(PreviousPlayerController.health);
                                    HUDManager.Instance.UpdateHealthUI(PreviousPlayerController.health, false);
                                }
                            }
                        }
                        // Check if this is a bloody mary glass
                        else
                        {
                            // SteamId for testing
                            string steamId = BoogerId;

                            // Instant refill for the user "Lobby Host"
                            if (PreviousPlayerController.playerSteamId.ToString() == steamId)
                            {
                                // Adds one point up to 8 times, stopping at 100; for example,
                                // health 95 reaches 100 after 5 steps.
                                for (int i = 0; i < 8; i++)
                                {
                                    if (PreviousPlayerController.health < 100)
                                    {
                                        PreviousPlayerController.health += 1;

                                        // Update health client side for the health player
                                        if (GameNetworkManager.Instance.localPlayerController == PreviousPlayerController)
                                        {
                                            HUDManager.Instance.SetCracksOnVisor(PreviousPlayerController.health);
                                            HUDManager.Instance.UpdateHealthUI(PreviousPlayerController.health, false);
                                        }
                                    }
                                }
                            }
                            // Kill them slowly instead
                            else
                            {
                                // Damage stops once health is 90; from 100 that takes 10 ticks, or
                                // 20 seconds at the default interval.
                                if (PreviousPlayerController.health > 90)
                                    PreviousPlayerController.DamagePlayer(1, true, true, CauseOfDeath.Crushing);
                            }
                        }
                    }
                }

                if (DrinkingVolume < 1)
                {
                    DrinkingVolume += Time.deltaTime;
                }

                // Drinking sound effect
                if (!DrinkingAudioSource.isPlaying)
                    DrinkingAudioSource.Play();
            }
            else
            {
                // Fades the loop out at four units per second and stops the source once the volume
                // is no longer positive.
                if (DrinkingVolume > 0)
                    DrinkingVolume -= Time.deltaTime * 4;
                else if (DrinkingAudioSource.isPlaying)
                    DrinkingAudioSource.Stop();
            }

            // Update drinking volume colose to user
            DrinkingAudioSource.volume = DrinkingVolume;

            // The base update runs after the drink logic on frames that do not return early.
            base.Update();
        }

        IEnumerator UseHealingWaterCoroutine()
        {
            // The raise sound plays at once; effects start 0.8 seconds later and the id check
            // comes one second after that.
            AudioSource.PlayOneShot(RaiseWater);
            yield return new WaitForSeconds(0.8f);
            Healing = true;
            yield return new WaitForSeconds(1f);

            // Check for SteamID holding the item
            CheckSteamId();
        }

        void OrbitCheck()
        {
            // Any client may ask; only the server reads the phase and broadcasts it to everyone.
            OrbitCheckServerRpc();
        }

        /// <summary>
        /// Ownership is not required, so blood sequences running on non-owner clients can also
        /// request a refresh.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void OrbitCheckServerRpc()
        {
            NetworkManager networkManager = base.NetworkManager;
            // The body runs only on a listening server or host; elsewhere the call has no effect.
            if (networkManager != null && networkManager.IsListening && (networkManager.IsServer || networkManager.IsHost))
            {
                IsInOrbit = StartOfRound.Instance.inShipPhase;
                OrbitCheckClientRpc(IsInOrbit);
            }
        }

        [ClientRpc]
        void OrbitCheckClientRpc(bool inOrbit)
        {
            NetworkManager networkManager = base.NetworkManager;
            if (networkManager != null && networkManager.IsListening && (networkManager.IsClient || networkManager.IsHost))
            {
                // Every client, host included, takes the server's value.
                IsInOrbit = inOrbit;
            }
        }

        IEnumerator MilkshakeVomitCoroutine(PlayerControllerB Player)
        {
            // Vomit appears at the player's first body part four seconds later, unless the player
            // died meanwhile.
            yield return new WaitForSeconds(4f);
            if (!Player.isPlayerDead)
            {
                Player.itemAudio.PlayOneShot(VomitSound);
                Instantiate(VomitPrefab, Player.bodyParts[0]);
            }
        }

        IEnumerator ClownCoroutine(PlayerControllerB Player)
        {
            // Stages fire at 2, 4, 5.2, 7.2 and 10.2 seconds; a dead player skips a stage, but the
            // timeline continues to the end.
            if(GameNetworkManager.Instance.localPlayerController == Player)
            {
                HUDManager.Instance.DisplayStatusEffect("PLASTIC IN LUNGS DETECTED");
            }

            yield return new WaitForSeconds(2f);
            if (!Player.isPlayerDead)
            {
                Instantiate(VomitPrefab, Player.bodyParts[0]);
                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("PLASTIC IN LUNGS DETECTED");
                }

                // Playing random bleeding clip
                int clipIndex = UnityEngine.Random.Range(0, BleedingClips.Count);
                Player.itemAudio.PlayOneShot(BleedingClips[clipIndex]);
            }

            yield return new WaitForSeconds(2f);
            if (!Player.isPlayerDead)
            {
                Instantiate(VomitPrefab, Player.bodyParts[0]);
                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("PLASTIC IN LUNGS DETECTED");
                }

                // Playing random bleeding clip
                int clipIndex = UnityEngine.Random.Range(0, BleedingClips.Count);
                Player.itemAudio.PlayOneShot(BleedingClips[clipIndex]);
            }

            yield return new WaitForSeconds(1.2f);
            if (!Player.isPlayerDead)
            {
                Instantiate(VomitPrefab, Player.bodyParts[0]);
                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("PLASTIC IN LUNGS DETECTED");
                }

                // Playing random bleeding clip
                int clipIndex = UnityEngine.Random.Range(0, BleedingClips.Count);
                Player.itemAudio.PlayOneShot(BleedingClips[clipIndex]);
            }

            yield return new WaitForSeconds(2f);
            if (!Player.isPlayerDead)
            {
                Instantiate(VomitPrefab, Player.bodyParts[0]);
                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("LARGE CLUMP OF PLASTIC IN LUNGS DETECTED");
                }

                // Playing random bleeding clip
                int clipIndex = UnityEngine.Random.Range(0, BleedingClips.Count);
                Player.itemAudio.PlayOneShot(BleedingClips[clipIndex]);
            }

            yield return new WaitForSeconds(3f);
            if (!Player.isPlayerDead)
            {
                // The last stage swaps in ClownVomit and VomitSound instead of the regular prefab
                // and a bleeding clip.
                Instantiate(ClownVomit, Player.bodyParts[0]);
                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("NO PLASTIC REMAINING IN LUNGS");
                }
                Player.itemAudio.PlayOneShot(VomitSound);
            }
        }

        IEnumerator InternalBleedingCoroutine(PlayerControllerB Player)
        {
            // Up to 14 hits of 12 damage 0.8 seconds apart, 168 in total, which is more than full
            // health.
            int hitsLeft = 14;
            while (hitsLeft > 0)
            {
                yield return new WaitForSeconds(0.8f);

                // Playing random bleeding clip
                int clipIndex = UnityEngine.Random.Range(0, BleedingClips.Count);
                // The clip plays before the health check, so the final iteration that breaks still
                // makes a sound.
                Player.itemAudio.PlayOneShot(BleedingClips[clipIndex]);

                if (Player.health > 0)
                    Player.DamagePlayer(12, true, true, CauseOfDeath.Crushing);
                else
                    break;

                if (GameNetworkManager.Instance.localPlayerController == Player)
                {
                    HUDManager.Instance.DisplayStatusEffect("INTERNAL BLEEDING DETECTED!!!");
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);

                    // On the victim's client, zero here becomes minus one after the decrement,
                    // which ends the loop.
                    if (Player.isPlayerDead)
                    {
                        hitsLeft = 0;
                    }
                }

                hitsLeft--;
            }

            yield return null;
            // Removing the player lets a later sip of shards start a fresh bleeding coroutine.
            PlayersBleeding.Remove(Player);
        }

        IEnumerator RefillBloodCupSequence(PlayerControllerB Player)
        {
            // Three warnings come 20 seconds apart, and boiling starts at 80 seconds; each
            // OrbitCheck refreshes IsInOrbit so Update can cancel the sequence if the ship is back
            // in orbit.
            yield return new WaitForSeconds(20f);

            if (GameNetworkManager.Instance.localPlayerController == Player)
                HUDManager.Instance.DisplayStatusEffect("Unusual liquid in organs detected!");
            OrbitCheck();

            yield return new WaitForSeconds(20f);

            if (GameNetworkManager.Instance.localPlayerController == Player)
                HUDManager.Instance.DisplayStatusEffect("Unusual liquid in organs detected!");
            OrbitCheck();

            yield return new WaitForSeconds(20f);

            if (GameNetworkManager.Instance.localPlayerController == Player)
                HUDManager.Instance.DisplayStatusEffect("Blood");
            OrbitCheck();

            yield return new WaitForSeconds(20f);

            OrbitCheck();
            // Eight ticks 0.9 seconds apart deal 3 damage each, 24 in total.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSeconds(0.9f);

                // Playing random boiling sound
                int clipIndex = UnityEngine.Random.Range(0, BoilingClips.Count);
                Player.itemAudio.PlayOneShot(BoilingClips[clipIndex]);

                if (GameNetworkManager.Instance.localPlayerController == Player)
                    HUDManager.Instance.DisplayStatusEffect("BLOOD REACHING DANGEROUS TEMPERATURE LEVELS!!!");

                if (Player.health > 0)
                    Player.DamagePlayer(3, true, true, CauseOfDeath.Inertia);

                // Only the local client clears its filter; every client removes the player and
                // stops here.
                if (Player.isPlayerDead)
                {
                    if (GameNetworkManager.Instance.localPlayerController == Player)
                    {
                        HUDManager.Instance.cadaverFilter = 0f;
                        bloodFilter = 0f;
                        playerBloodFilter = 0f;
                    }
                    PlayersBloodSequence.Remove(Player);
                    yield break;
                }
            }
            if (GameNetworkManager.Instance.localPlayerController == Player)
                HUDManager.Instance.DisplayStatusEffect("The glass must be refilled");
            yield return new WaitForSeconds(2f);

            OrbitCheck();
            // Ten ticks 0.4 seconds apart deal 5 damage each, 50 in total, and push the local
            // filter target up by 0.1 each, to 1.0 after all ten.
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSeconds(0.4f);

                // Playing random boiling sound
                int clipIndex = UnityEngine.Random.Range(0, BoilingClips.Count);
                Player.itemAudio.PlayOneShot(BoilingClips[clipIndex]);

                if (GameNetworkManager.Instance.localPlayerController == Player)
                    HUDManager.Instance.DisplayStatusEffect("BLOOD REACHING LETHAL TEMPERATURE LEVELS!!!");

                if (Player.health > 0)
                {
                    if (GameNetworkManager.Instance.localPlayerController == Player)
                    {
                        bloodFilter += 0.1f;
                        SoundManager.Instance.earsRingingTimer = 2f;
                    }

                    Player.DamagePlayer(5, true, true, CauseOfDeath.Inertia);
                    if (Player.isPlayerDead)
                    {
                        if (GameNetworkManager.Instance.localPlayerController == Player)
                        {
                            HUDManager.Instance.cadaverFilter = 0f;
                            bloodFilter = 0f;
                            playerBloodFilter = 0f;
                        }
                        PlayersBloodSequence.Remove(Player);
                        yield break;
                    }
                }
                else
                {
                    if (GameNetworkManager.Instance.localPlayerController == Player)
                    {
                        playerBloodFilter = 0f;
                        bloodFilter = 0f;
                    }
                    PlayersBloodSequence.Remove(Player);
                    yield break;
                }
            }

            if (GameNetworkManager.Instance.localPlayerController == Player)
                HUDManager.Instance.DisplayStatusEffect("Fill the cup");
            OrbitCheck();

            yield return new WaitForSeconds(1f);

            // Instant filter reset
            if (GameNetworkManager.Instance.localPlayerController == Player)
            {
                playerBloodFilter = 0f;
                bloodFilter = 0f;
            }

            // A survivor is killed about 94.2 seconds after the sequence began, and a new cup of
            // this item is spawned; the spawn position is the player's own transform moved up one
            // unit.
            if (Player.health > 0)
            {
                if (GameNetworkManager.Instance.localPlayerController == Player)
                    HUDManager.Instance.cadaverFilter = 0f;

                // Kill the player and spawn a blood cup
                Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 9);
                Transform spawnTransform = Player.transform;
                spawnTransform.position += Vector3.up;
                // Every client runs this, but SpawnItem creates an object only on the server or
                // host, so one cup appears.
                SpawnItem(this.itemProperties, spawnTransform);
                PlayersBloodSequence.Remove(Player);
            }
        }

        // Spawn the object server side
        public GrabbableObject SpawnItem(Item item, Transform spawnTransform)
        {
            // On clients this returns null; the caller here ignores the result.
            if (this.IsServer || this.IsHost)
            {
                // Gets the spawn position and spawn the object
                GrabbableObject grabbableObject = UnityEngine.Object.Instantiate<GameObject>(item.spawnPrefab, spawnTransform.position, spawnTransform.rotation).GetComponent<GrabbableObject>();
                // The false argument keeps the spawned object from being destroyed with the scene.
                grabbableObject.NetworkObject.Spawn(false);
                return grabbableObject;
            }
            return null;
        }

        void CheckSteamId()
        {
            string steamId = PreviousPlayerController.playerSteamId.ToString();
            bool found = false;
            // A plain linear search over the configured ids; an empty list never matches.
            foreach (string id in SteamIds)
            {
                if (id == steamId)
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                // The ragdoll index is picked at random from the round's ragdoll list.
                int ragdollIndex = UnityEngine.Random.Range(0, StartOfRound.Instance.playerRagdolls.Count);
                PreviousPlayerController.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing, ragdollIndex);
            }
        }

        public override void EquipItem()
        {
            base.EquipItem();


            // An equip with no holder keeps the last drinker.
            if (playerHeldBy != null)
            {
                PreviousPlayerController = playerHeldBy;
            }
        }

        /// <summary>
        /// Clearing Healing stops all tick effects, and the drinking loop then fades out through
        /// Update's else branch.
        /// </summary>
        public override void DiscardItem()
        {
            PreviousPlayerController.playerBodyAnimator.SetBool("useTZPItem", false);
            AudioSource.Stop();
            DrinkingTime = 0f;
            Healing = false;

            if (PreviousPlayerController != null)
            {
                PreviousPlayerController.activatingItem = false;
            }

            base.DiscardItem();
        }
    }
}
