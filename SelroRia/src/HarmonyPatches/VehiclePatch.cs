/*
 * Declares a Harmony patch class for VehicleController with no patch methods.
 */
using HarmonyLib;
using SelroRia.Features;
using static UnityEngine.Random;

namespace SelroRia.HarmonyPatches;

[HarmonyPatch(typeof(VehicleController))]
public class VehiclePatch
{
}
