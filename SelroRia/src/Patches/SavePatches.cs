/*
 * Hooks the game's round start, save and reset routines with Harmony prefixes, so the plugin's
 * JourneysSaveData is created and loaded on the host, written when the game saves while in orbit,
 * and reset when the game wipes its saved values. Each hook works through the static
 * SelroRiaPlugin.CurrentSave, which LoadFile sets only on a host or server.
 */
using GameNetcodeStuff;
using HarmonyLib;
using SelroRia.Save;

namespace SelroRia.Patches
{
    internal class SavePatches
    {
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPrefix]
        internal static void LoadFile(StartOfRound __instance)
        {
            // Clients return here and never build their own save object, so save state comes from
            // the host side.
            if (!__instance.IsHost && !__instance.IsServer)
            {
                return;
            }
            SelroRiaPlugin.CurrentSave = new JourneysSaveData();
            // Load must run before InitData, because InitData only fills fields that are still
            // null or zero after loading.
            SelroRiaPlugin.CurrentSave.Load();
            SelroRiaPlugin.CurrentSave.InitData();
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues))]
        [HarmonyPrefix]
        internal static void SaveFile(GameNetworkManager __instance)
        {
            // Only saves as host, while the ship is in orbit and save data exists.
            if(__instance.isHostingGame && (SelroRiaPlugin.CurrentSave != null && StartOfRound.Instance.inShipPhase) )
            {
                SelroRiaPlugin.CurrentSave.Save();
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
        [HarmonyPrefix]
        internal static void ResetFile(GameNetworkManager __instance)
        {
            // The null check covers a reset that happens before any round has started on this
            // host.
            if (__instance.isHostingGame && SelroRiaPlugin.CurrentSave != null)
            {
                SelroRiaPlugin.CurrentSave.Reset();
            }
        }

 
    }
}
