/*
 * Runs one triangulation spot for one moon, keeping its state in the current save and in step
 * across the network. On spawn, every instance reports to the server. The server then makes sure
 * the save holds a moon assignment and applies the saved state once all players have reported or
 * 12 seconds have passed, whichever comes first. Placing the device goes through a server RPC that
 * marks the moon, picks up to two hint moons and may unlock the ship. Clients then animate, and
 * after a delay they either show the hint tip or play the ship-discovery sequence and fire the
 * event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using JLL.Components;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using SelroRia.Enums;

namespace SelroRia.Features
{
    internal class TriangulationSpot : NetworkBehaviour
    {
        /// <summary>
        /// Stays null until it is needed, when it is filled with GetComponent in
        /// SetTriangulationState.
        /// </summary>
        public NetworkObject NetObject; //WARNING: can be null, be careful!
        public TriangulateEnums.TriangulateMoon MoonToTriangulate;
        public Animator Animator;
        public AudioSource TriangulateSfx;
        public AudioSource TriangulateGlobalSfx;
        public AudioClip TriangulateSfxClip;
        public AudioClip DiscoverShipClip;
        public AudioClip DiscoverShipClipGlobal;
        public JMessageLogger Logger;
        public UnityEvent UnityEvent;
        public InteractTrigger Trigger;
        /// <summary>
        /// Set on every client once the unfold plays, whether from a placement or from restoring
        /// saved state.
        /// </summary>
        public bool IsOccupied;
        /// <summary>
        /// Guard shared by both wait coroutines, so only the first one to finish applies the saved
        /// state.
        /// </summary>
        public bool StateSet;
        /// <summary>
        /// Server-side count of NotifyServerRpc calls, one per instance that spawned, the host
        /// included.
        /// </summary>
        private int PlayersLoaded = 0;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Called before the IsServer check, so the host counts itself as well.
            NotifyServerRpc();
            if (!IsServer)
                return;
            TrySetTriangulatableMoons();
        }

        [ServerRpc(RequireOwnership = false)]
        void NotifyServerRpc()
        {
            PlayersLoaded++;
        }

        /// <summary>
        /// Polls every frame until each connected player has reported, then waits a further half
        /// second before applying the state.
        /// </summary>
        IEnumerator WaitForPlayersCoroutine()
        {
            while (PlayersLoaded < GameNetworkManager.Instance.connectedPlayers)
            {
                yield return null;
            }

            yield return new WaitForSeconds(0.5f);

            SetTriangulationState();
        }

        /// <summary>
        /// Fallback that applies the state after 12 seconds even if the player count never reaches
        /// its target.
        /// </summary>
        IEnumerator ExtraWaitCoroutine()
        {
            yield return new WaitForSeconds(12f);

            SetTriangulationState();
        }

        /// <summary>
        /// Only builds the assignment when the save has none, so it stays the same for the whole
        /// save.
        /// </summary>
        private void TrySetTriangulatableMoons()
        {
            if (SelroRiaPlugin.CurrentSave.GetTriangulatedMoonsDefaultList().Length == 0)
            {
                // Slots 0, 3, 5 and 6 are fixed to moon indices 0, 1, 3 and 5. The three slots
                // left at -1 (1, 2 and 4) are filled at random below.
                int[] triangulatedMoonsDefault = { -1, -1, -1, -1, -1, -1, -1 };
                List<int> possiblePlaces = new List<int>();
                int maxMoons = Enum.GetNames(typeof(TriangulateEnums.TriangulateMoon)).Length;

                triangulatedMoonsDefault[0] = 0;
                triangulatedMoonsDefault[3] = 1;
                triangulatedMoonsDefault[5] = 3;
                triangulatedMoonsDefault[6] = 5;

                // possiblePlaces gets every enum index that is not already fixed. The -1 entries
                // never match, because i starts at 0.
                for (int i = 0; i < maxMoons; i++)
                {
                    if (!triangulatedMoonsDefault.Contains(i))
                    {
                        possiblePlaces.Add(i);
                    }
                }

                for (int i = 0; i < triangulatedMoonsDefault.Length; i++)
                {
                    if (triangulatedMoonsDefault[i] == -1)
                    {
                        // Range's upper bound is exclusive, so each pick is a valid index.
                        // Removing the pick keeps all seven slots distinct.
                        int randomValue = UnityEngine.Random.Range(0, possiblePlaces.Count);
                        triangulatedMoonsDefault[i] = possiblePlaces[randomValue];
                        possiblePlaces.Remove(possiblePlaces[randomValue]);
                    }
                }

                SelroRiaPlugin.CurrentSave.SetTriangulatedMoonsDefault(triangulatedMoonsDefault);
                SelroRiaPlugin.CurrentSave.SetTriangulatedMoonsList();
            }

            StartCoroutine(WaitForPlayersCoroutine());
            StartCoroutine(ExtraWaitCoroutine());
        }

        private void SetTriangulationState()
        {
            if (StateSet)
                return;

            StateSet = true;

            // A state of 0 leaves the spot as it is. 1 replays the placed animation with no hint,
            // and 2 removes the spot.
            int state = SelroRiaPlugin.CurrentSave.GetTriangulationState(MoonToTriangulate);
            if (state == 1)
            {
                UnfoldClientRpc(false, new int[0], false, false);
            }
            else if (state == 2)
            {
                // If there is no NetworkObject, the server falls back to a plain local Destroy.
                // Either way, clients are then told to destroy their copy.
                if (NetObject == null)
                    NetObject = GetComponent<NetworkObject>();

                if (NetObject != null)
                {
                    NetObject.Despawn();
                }
                else
                {
                    Destroy(gameObject);
                }
                DestroyObjectClientRpc();
            }

        }

        [ClientRpc]
        void DestroyObjectClientRpc()
        {
            // Uses Unity's overloaded null check, so an object that is already destroyed is
            // skipped.
            if (gameObject != null) Destroy(gameObject);
        }

        public void PlaceTriangulationDevice()
        {
            PlaceTriangulationDeviceServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        public void PlaceTriangulationDeviceServerRpc()
        {
            if (SelroRiaPlugin.CurrentSave.GetTriangulationState(MoonToTriangulate) == 0)
            {
                // The moon is marked before the triangulated list is read, so the list already
                // reflects this placement.
                SelroRiaPlugin.CurrentSave.SetMoonTriangulated(MoonToTriangulate);

                // Hints are the first two entries of the list, and an entry stays -1 when the list
                // is shorter. The array always has length 2, which SendMoonHintTip relies on.
                int[] hintMoons = new int[2] { -1, -1 };
                List<int> currentTriangulated = SelroRiaPlugin.CurrentSave.GetTriangulatedMoonsList();

                if (currentTriangulated.Count > 0)
                    hintMoons[0] = currentTriangulated[0];

                if (currentTriangulated.Count > 1)
                    hintMoons[1] = currentTriangulated[1];

                bool allTriangulated = SelroRiaPlugin.CurrentSave.CheckIfAllTriangulated();
                // The special moon is added only when every moon is triangulated and the ship
                // state equals 0.
                bool unlockShip = allTriangulated && SelroRiaPlugin.CurrentSave.GetShipState() == 0;
                bool shipCrashed = SelroRiaPlugin.CurrentSave.GetShipState() == ResearchShipState.Broken;

                if (unlockShip)
                {
                    SelroRiaPlugin.CurrentSave.TryAddMoonToList("SpecialPlaceScene");
                }

                UnfoldClientRpc(true, hintMoons, unlockShip, shipCrashed);

            }
        }

        [ClientRpc]
        public void UnfoldClientRpc(bool show, int[] moons, bool unlock, bool shipCrashed)
        {
            Animator.SetTrigger("place");
            TriangulateSfx.PlayOneShot(TriangulateSfxClip);
            Trigger.interactable = false;
            IsOccupied = true;
            if (show)
            {
                StartCoroutine(DelayCoroutine(moons, unlock, shipCrashed));
            }
        }

        IEnumerator DelayCoroutine(int[] moons, bool unlock, bool shipCrashed)
        {
            // The unlock path takes 9 + 4.5 + 2.8 = 16.3 seconds from the RPC until UnityEvent
            // fires. The hint path shows its tip after 9 seconds.
            yield return new WaitForSeconds(9f);

            if (!unlock)
                SendMoonHintTip(moons, shipCrashed);

            else
            {
                TriangulateSfx.PlayOneShot(DiscoverShipClip);

                yield return new WaitForSeconds(4.5f);

                TriangulateGlobalSfx.PlayOneShot(DiscoverShipClipGlobal);

                yield return new WaitForSeconds(2.8f);

                UnityEvent.Invoke();


            }
        }

        private void SendMoonHintTip(int[] moons, bool shipCrashed)
        {
            if (shipCrashed)
            {
                Logger.logName = "Triangulation device:";
                Logger.SendTip("Nothing to triangulate");
            }
            else
            {
                // Each index becomes a moon name, -1 becomes a space, and any other value adds
                // nothing. The comma goes in only after the first entry, and only when a second
                // one exists. For example, {0, 1} gives "67-2 Vindict, 141-2 Centrus", and {3, -1}
                // gives "42-2 Glimmer ".
                string hintString = "";
                for (int i = 0; i < moons.Length; i++)
                {
                    switch (moons[i])
                    {
                        case -1:
                            hintString += " ";
                            break;
                        case 0:
                            hintString += "67-2 Vindict";
                            break;
                        case 1:
                            hintString += "141-2 Centrus";
                            break;
                        case 2:
                            hintString += "397 Chasm";
                            break;
                        case 3:
                            hintString += "42-2 Glimmer";
                            break;
                        case 4:
                            hintString += "164 Dreck";
                            break;
                        case 5:
                            hintString += "234 Motra";
                            break;
                        case 6:
                            hintString += "452 Selector";
                            break;
                        case 7:
                            hintString += "733 Spine";
                            break;
                        case 8:
                            hintString += "426 Dune";
                            break;
                        case 9:
                            hintString += "994 Xenphir";
                            break;
                        case 10:
                            hintString += "455 Heap";
                            break;
                    }

                    if (i == 0 && moons[1] != -1)
                    {
                        hintString += ", ";
                    }
                }

                Logger.SendTip(hintString);
            }
        }
    }
}
