/*
 * Holds per-save progress state (tickets, crafting counts, caches, visited moons, triangulation,
 * crash flags, ship and day counters) in private fields, which the ModDataContainer base reads and
 * writes through Load and Save. After Load, InitData must run before any list-based method, or
 * those methods hit null lists. Several fields use a sentinel meaning "unset" (999 for the crash
 * day, 0 for ship state and seed), so their setters only take the first value. Getters for visited
 * moons, pending triangulation and crafting return the live lists, so a caller that changes them
 * changes the saved data.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LethalModDataLib.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static SelroRia.Enums.TriangulateEnums;

namespace SelroRia.Save
{
    public class JourneysSaveData : ModDataContainer
    {
        
        private List<bool> _InsertedTrialTickets;
        private List<int> _CraftingItems;
        private List<int> _CacheSpawnedLocations;
        private List<string> _MoonsVisited;

        /// <summary>
        /// Every moon that can be triangulated in this save; _TriangulatableMoonsList holds the
        /// ones still pending.
        /// </summary>
        private List<int> _TriangulatableMoonsDefault;
        private List<int> _TriangulatableMoonsList;


        private List<bool> _ScrapCrashes;

        private int _FabricatorDoor;
        private int _ShipState;
        private int _DaysPassed;
        private int _CrashDay;
        private int _CurrentDaysPassed;
        private int _ShipApproachState;

        private bool _ShipCrashed;

        private int _HoneyStingerTrust;

        private int _TriangulationSpotSeed;

        /// <summary>
        /// Only replaces missing values, so anything restored by Load survives; the fixed sizes set
        /// here (8 crafting slots, 12 scrap crashes, 5 tickets, 4 caches) bound the indexes the
        /// accessors accept.
        /// </summary>
        public void InitData()
        {
            if (_MoonsVisited == null)
            {
                _MoonsVisited = new List<string>();
            }
            if (_CraftingItems == null)
            {
                _CraftingItems = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };

            }
            if (_ScrapCrashes == null)
            {
                _ScrapCrashes = new List<bool>() { false, false, false, false, false, false, false, false, false, false, false, false };
            }  
            if (_TriangulatableMoonsDefault == null)
            {
                _TriangulatableMoonsDefault = new List<int>();

            }
            if (_TriangulatableMoonsList == null)
            {
                _TriangulatableMoonsList = new List<int>();

            }
            if (_InsertedTrialTickets == null)
            {
                _InsertedTrialTickets = new List<bool>() { false, false, false, false, false };
            }

            if (_CacheSpawnedLocations == null)
            {
                _CacheSpawnedLocations = new List<int>() { 0, 0, 0, 0 };
            }
            
            // A loaded 0 is treated as "no crash day yet" and turned into the 999 sentinel that
            // SetCrashDay checks for.
            if (_CrashDay == 0)
            {
                _CrashDay = 999;
            }

            if (_TriangulationSpotSeed == 0)
            {
                // Range with integer bounds excludes the maximum, so the seed is 1000–1999 and
                // never 0, which means it is rolled once and then kept.
                _TriangulationSpotSeed = UnityEngine.Random.Range(1000, 2000);
            }
           
        }
        public bool CheckAllTickets()
        {
            // True only when all five ticket slots are true.
            return !_InsertedTrialTickets.Contains(false);            
        }

        /// <summary>
        /// An index outside 0–4 makes the list indexer throw.
        /// </summary>
        public bool GetTicketInserted(int ticketIndex)
        {
            return _InsertedTrialTickets[ticketIndex];
        }

        public void SetTicketInserted(int ticketIndex) {
            _InsertedTrialTickets[ticketIndex] = true;
        }

        public int GetCrashDay()
        {
            return _CrashDay;
        }
        public void SetCrashDay(int value)
        {
            // Only the first call after the sentinel takes effect, so the crash day is fixed once
            // chosen.
            if (_CrashDay == 999)
            {
                _CrashDay = value;
            }
        }

        public int GetHoneyStingerTrust()
        {
            return _HoneyStingerTrust;
        }

        public void SetHoneyStingerTrust(int value)
        {
            _HoneyStingerTrust = value;
        }

        /// <summary>
        /// Duplicate names are ignored, so the list holds each moon once.
        /// </summary>
        public void TryAddMoonToList(string moonName)
        {
            if (_MoonsVisited.Contains(moonName)) return;
            _MoonsVisited.Add(moonName);
        }

        public List<string> GetVisitedMoonsList()
        {
            return _MoonsVisited;
        }

        public int GetShipApproachState()
        {
            return _ShipApproachState;
        }

        public void SetShipApproachState(int value)
        {
            _ShipApproachState = value;
        }

        /// <summary>
        /// Accumulates total days from a counter that can go back. Example: stored 2, days 5, so
        /// _DaysPassed grows by 3. If days then drops to 0, that counts as a single day, and 0
        /// becomes the new baseline.
        /// </summary>
        public void UpdateDayCounter(int days)
        {
            if(days == _CurrentDaysPassed)
            {
               return;
            }
            if(days < _CurrentDaysPassed)
            {
                _DaysPassed += 1;
                _CurrentDaysPassed = days;
            }
            else
            {
                _DaysPassed += days - _CurrentDaysPassed;
                _CurrentDaysPassed = days;
            }
        }

        public int GetTriangulationSpotSeed()
        {
            return _TriangulationSpotSeed;
        }

        public int GetDaysPassed()
        {
            return _DaysPassed;
        }
        public bool GetScrapCrashedState(int crashIndex)
        {
            return _ScrapCrashes[crashIndex];
        }

        public void SetScrapCrashed(int crashIndex)
        {
            _ScrapCrashes[crashIndex] = true;
        }

        public bool GetShipCrashed()
        {
            return _ShipCrashed;
        }

        public void SetShipCrashed(bool value)
        {
            _ShipCrashed = value;
        }

        public int GetCacheSpawned(int cacheIndex)
        {
            return _CacheSpawnedLocations[cacheIndex];
        }

        public void SetCacheSpawned(int cacheIndex)
        {
            _CacheSpawnedLocations[cacheIndex] = 1;
        }

        // ship state
        public void SetShipState(int value)
        {
            // Ship state can be set only once, while it is still 0.
            if(_ShipState == 0)
            {
                _ShipState = value;
            }

        }
        public int GetShipState()
        {
            return _ShipState;
        }

        // triangulated

        public int[] GetTriangulatedMoonsDefaultList()
        {
            // Returns a copy, so callers cannot alter the defaults through it.
            var list = new int[_TriangulatableMoonsDefault.Count];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = _TriangulatableMoonsDefault[i];
            }
            return list;
        }

        public void SetMoonTriangulated(TriangulateMoon moon)
        {
            int moonId = (int)moon;

            // Removing a moon from the pending list is what marks it triangulated; moons not
            // pending are left alone.
            if (_TriangulatableMoonsList.Contains(moonId))
            {
                _TriangulatableMoonsList.Remove(moonId);
            }
        }

        /// <summary>
        /// Returns 0 if the moon is still pending, 1 if it was triangulated (in defaults but no
        /// longer pending), and 2 if it is not triangulatable in this save.
        /// </summary>
        public int GetTriangulationState(TriangulateMoon moon)
        {
            bool inDefaultList = false;
            bool inPendingList = false;

            if (_TriangulatableMoonsDefault.Contains((int)moon))
            {
                inDefaultList = true;
            }

            if (_TriangulatableMoonsList.Contains((int)moon))
            {
                inPendingList = true;
            }

            if (inDefaultList == true && inPendingList == false)
            {
                return 1;
            }
            if(inDefaultList == false)
            {
                return 2;
            }

            return 0;
        }

        public void SetTriangulatedMoonsDefault(int[] moons)
        {
            // Appends without checking for duplicates, so calling this twice repeats moons in the
            // defaults.
            for (int i = 0; i < moons.Length; i++)
            {
                _TriangulatableMoonsDefault.Add(moons[i]);
            }
            
        }
        public void SetTriangulatedMoonsList()
        {
            // Appends rather than replaces, so it fills the pending list correctly only while that
            // list is empty.
            _TriangulatableMoonsList.AddRange(_TriangulatableMoonsDefault);    
        }

        public List<int> GetTriangulatedMoonsList()
        {
            
            return _TriangulatableMoonsList;
        }

        public bool CheckIfAllTriangulated()
        {
            // An empty defaults list counts as not done, so a save with no triangulatable moons
            // never reports completion.
            bool allTriangulated = _TriangulatableMoonsDefault != null && _TriangulatableMoonsDefault.Count > 0 && _TriangulatableMoonsList.Count == 0;
            if (allTriangulated) return true;
            else return false;
        }


        public void SetItemValue(int item, int value)
        {
            // An index too large is ignored instead of throwing; a negative index still throws
            // from the list indexer.
            if(item >= _CraftingItems.Count)
            {
                return;
            }
            _CraftingItems[item] = value;
            
        }

        public int GetItemValue(int item)
        {
            if(item >= _CraftingItems.Count)
            {
                return 0;
            }
            return _CraftingItems[item];
        }
        public int GetFabricationDoor()
        {
            return _FabricatorDoor;
        }

        public void SetFabricationdoorOpen()
        {
            _FabricatorDoor = 1;
        }

        public List<int> GetCraftingList()
        {
            return _CraftingItems;
        }

        public void Reset()
        {
            // Progress is undone only while unfinished: a pending list that is already empty (all
            // triangulated) and a fully inserted ticket set both survive a reset.
            if(_TriangulatableMoonsList.Count > 0)
            {
                _TriangulatableMoonsList = new List<int>();
                _TriangulatableMoonsList.AddRange(_TriangulatableMoonsDefault);
            }
            
            if(_InsertedTrialTickets.Contains(false))
             _InsertedTrialTickets = new List<bool>() { false, false, false, false, false };
            // Writes the save at once, so the reset state holds even if no later save happens.
            Save();
        }
    }
        
}
