/*
 * BepInEx entry point that creates the logger, runs the startup methods of the listed component
 * types, binds the user config entries and applies the Harmony patches. The static getters turn
 * the config entries into the values other code uses, such as reward multipliers, reward item
 * values and ScanNodeState modes. CurrentSave is the one shared save object, set by the save
 * patches and read by the rest of the plugin.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLevelLoader;
using System;
using UnityEngine;
using SelroRia.EnemyAiChanges;
using SelroRia.Enums;
using SelroRia.Features;
using SelroRia.Items;
using SelroRia.Save;

namespace SelroRia
{
    [BepInPlugin("AlraNex.SelroRia", "SelroRia", "1.0.3")]
    public class SelroRiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only code in this assembly can replace the save object; others read it.
        /// </summary>
        public static JourneysSaveData CurrentSave { get; internal set; }

        /// <summary>
        /// A single Harmony instance, so every patch applied through it shares one ID.
        /// </summary>
        internal static readonly Harmony Harmony = new("AlraNex.SelroRia");

        // All the config values below //
        public static ConfigEntry<bool> EnableTrials;
        /// <summary>
        /// These entries are null until Awake binds them, so the getters below must not be called
        /// earlier.
        /// </summary>
        public static ConfigEntry<bool> TrialMoonsOnly;
        public static ConfigEntry<bool> SecondaryObjectivesEnabled;
        public static ConfigEntry<bool> SecondaryDisableTrials;
        public static ConfigEntry<bool> SecondaryProgressSounds;
        public static ConfigEntry<float> SecondarySoloRewardMultiplier;
        public static ConfigEntry<float> SecondaryVeryEasyMultiplier;
        public static ConfigEntry<float> SecondaryEasyMultiplier;
        public static ConfigEntry<float> SecondaryMediumMultiplier;
        public static ConfigEntry<float> SecondaryHardMultiplier;
        public static ConfigEntry<int> SecondaryBadRewardValue;
        public static ConfigEntry<int> SecondaryMediumRewardValue;
        public static ConfigEntry<int> SecondaryGoodRewardValue;
        public static ConfigEntry<bool> SpawnOutsideNutcrackers;
        public static ConfigEntry<bool> LessNauseatingCalist;
        // config values end //

        internal static ManualLogSource TheWhispers;
        private void Awake()
        {
            TheWhispers = BepInEx.Logging.Logger.CreateLogSource("The whispers");

            // Each type here is scanned for startup methods that Awake calls directly, so a type
            // left out of this list gets no startup run.
            Type[] typesWithInit =
            [
                typeof(OptionalObjectiveController), 
                typeof(SpecialJester),
                typeof(RadioDecoder),
                typeof(ButtonSpamObjective),
                typeof(AutopsyObjective),
                typeof(Medallion),
                typeof(ActionFigureBoard),
                typeof(ActionFigureItem),
                typeof(SequenceLever),
                typeof(SequenceLeversController),
                typeof(CitadelEventController),
                typeof(WaterPumpDevice),
                typeof(WaterPumpDevicesController),
                typeof(CrossButton),
                typeof(CrossButtonPuzzleController),
                typeof(PressureValve),
                typeof(PressureValvePuzzleController),
                typeof(CuttableWire),
                typeof(WirePuzzleController),
                typeof(Compactor),
                typeof(MoldSpikes),
                typeof(WeirdPuzzleSwitchBoard),
                typeof(WeirdPuzzleSwitchButton),
                typeof(PressureMachine),
                typeof(PressureMachineController),
                typeof(RoachKing),
                typeof(HitZapChanceCalculator),
                typeof(HyxAngerManagementIssues),
                typeof(AssimilatedGrowth),
                typeof(AssimilatedEmployee),
                typeof(BreakingIce),
                typeof(Elevator),
                typeof(Exterminator),
                typeof(WeatherObjectContainer),
                typeof(FlowMachineController),
                typeof(FlowMachineLever),
                typeof(FaultyKnob),
                typeof(FactoryCraftingStation),
                typeof(CodepadController),
                typeof(FogReducerItem),
                typeof(PesticideSprinklerItem),
                typeof(KnobsPuzzleController),
                typeof(VaultObjective),
                typeof(LassomanCrystalEvent),
                typeof(LassomanPaintingController),
                typeof(MoveableBook),
                typeof(BookPuzzleController),
                typeof(DinerPuzzleController),
                typeof(Chandelier),
                typeof(TriangulationSpot),
                typeof(TriangulationDeviceItem),
                typeof(CacheSpawner),
                typeof(TicketInsertTool),
                typeof(DayCounterEvent),
                typeof(CrashPoint),
                typeof(ProximityBomb),
                typeof(SecurityMonitors),
                typeof(Arachnohead), 
                typeof(ArachnoheadWires),
                typeof(ElevatorSnatcher),
            ];

            foreach (var type in typesWithInit)
            {
                // Only non-public methods are found, so a public method with the attribute is
                // skipped.
                var methods = type.GetMethods(
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic
                );
                foreach (var m in methods)
                {
                    if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0)
                    {
                        // Called with no target and no arguments, so each marked method has to be
                        // static and take no parameters. These calls run before the Config.Bind
                        // lines below, so code reached from them cannot read the config entries
                        // yet.
                        m.Invoke(null, null);
                    }
                }
            }
            // Bind reads the saved value from the plugin's config file, or writes the default
            // shown when the entry is missing; later reads of Value return the current setting.
            EnableTrials = Config.Bind("Trials", "Enable trials", true, "Enable the trials on moons or interiors");
            TrialMoonsOnly = Config.Bind("Trials", "Only on trial moons", true, "Enable the trials only on moons tagged with *Trials* ");
            SecondaryObjectivesEnabled = Config.Bind("Secondary objectives", "Enable secondaries", true, "Enable the secondary objectives in interiors");
            SecondaryDisableTrials = Config.Bind("Secondary objectives", "Disable with trials", true, "Disable the secondaries when the interior has a trial present");

            SecondaryProgressSounds = Config.Bind("Secondary objectives", "Progress sounds", true, "Whether the secondary objectives play global sounds upon objective completion");
            SecondarySoloRewardMultiplier = Config.Bind("Secondary objectives", "Solo reward multiplier", 1.17f, "Value multiplier for the secondary objective rewards while playing alone (stacks on top of other multipliers)");
            SecondaryVeryEasyMultiplier = Config.Bind("Secondary objectives", "Very easy reward multiplier", 0.6f, "Value multiplier for secondary objectives which are marked as very easy");
            SecondaryEasyMultiplier = Config.Bind("Secondary objectives", "Easy reward multiplier", 1.0f, "Value multiplier for secondary objectives which are marked as easy");
            SecondaryMediumMultiplier = Config.Bind("Secondary objectives", "Medium reward multiplier", 1.15f, "Value multiplier for secondary objectives which are marked as medium");
            SecondaryHardMultiplier = Config.Bind("Secondary objectives", "Hard reward multiplier", 1.4f, "Value multiplier for secondary objectives which are marked as hard");
            SecondaryBadRewardValue = Config.Bind("Secondary objectives", "Bad reward value", 160, "Value of the 'bad' reward item");
            SecondaryMediumRewardValue = Config.Bind("Secondary objectives", "medium reward value", 270, "Value of the 'medium' reward item");
            SecondaryGoodRewardValue = Config.Bind("Secondary objectives", "Good reward value", 420, "Value of the 'good' reward item");

            SpawnOutsideNutcrackers = Config.Bind("Toy store", "Spawn outside nutcrackers", true, "Spawn nutcrackers outside when toy store is present");
            LessNauseatingCalist = Config.Bind("Calist", "Motionsickness reducer", false, "Movie: Iron lung, 0:00s, first sentence.");
            // Applies only the patches declared on these two types; Harmony attributes on other
            // classes are not picked up here.
            Harmony.PatchAll(typeof(SelroRiaPlugin));
            Harmony.PatchAll(typeof(Patches.SavePatches));
        }

        public static float GetSecondarySoloRewardMultiplier()
        {
            return SecondarySoloRewardMultiplier.Value;
        }

        public static bool GetMotionSicknessValue()
        {
            return LessNauseatingCalist.Value;
        }

        /// <summary>
        /// Maps an ObjectiveRewardType value to its configured multiplier, for example Hard gives
        /// 1.4 with the default config. An unknown type returns 0, which zeroes out any reward it
        /// multiplies.
        /// </summary>
        public static float GetSecondaryMultiplier(int rewardType)
        {
            switch (rewardType)
            {
                case (int)ObjectiveRewardType.Easy: return SecondaryEasyMultiplier.Value;
                case (int)ObjectiveRewardType.Medium: return SecondaryMediumMultiplier.Value;
                case (int)ObjectiveRewardType.Hard: return SecondaryHardMultiplier.Value;
                case (int)ObjectiveRewardType.VeryEasy: return SecondaryVeryEasyMultiplier.Value;
                default: return 0;
            }
        }

        /// <summary>
        /// Maps a RewardValue value to the configured item value, for example GoodReward gives 420
        /// by default; unknown values return 0.
        /// </summary>
        public static int GetSecondaryRewardValue(int rewardType)
        {
            switch (rewardType)
            {
                case (int)RewardValue.BadReward: return SecondaryBadRewardValue.Value;
                case (int)RewardValue.MediumReward: return SecondaryMediumRewardValue.Value;
                case (int)RewardValue.GoodReward: return SecondaryGoodRewardValue.Value;
                default: return 0;
            }
        }

        public static bool GetObjectiveSoundValue()
        {
            return SecondaryProgressSounds.Value;
        }

        /// <summary>
        /// Each else belongs to the inner if, so this gives OnlyOnTrialMoons when trials are on and
        /// limited to trial moons, Global when they are on without the limit, and Disabled when
        /// trials are off, whatever TrialMoonsOnly says.
        /// </summary>
        public static int GetTrialValue()
        {
            if(EnableTrials.Value ) 
                if(TrialMoonsOnly.Value) return (int)ScanNodeState.OnlyOnTrialMoons;
                else return (int)ScanNodeState.Global;
            return (int)ScanNodeState.Disabled;
        }

        public static int GetSecondaryValue()
        {
            // Same shape as GetTrialValue: enabled with "Disable with trials" gives
            // OnlyOnNonTrial, enabled without it gives Global, and disabled gives Disabled.
            if (SecondaryObjectivesEnabled.Value)
                if(SecondaryDisableTrials.Value) return (int)ScanNodeState.OnlyOnNonTrial;
                else return (int)ScanNodeState.Global;
            return (int)ScanNodeState.Disabled;
        }

        public static bool GetNutcrackerValue()
        {
            // Read on every call, so a changed config value is seen the next time this runs.
            return SpawnOutsideNutcrackers.Value;
        }
       
    }
}
