/*
 * Raises a player's infection through the scene's AssimilatedGrowth, then shows a status warning
 * that gets stronger as the local player's infection meter rises. The growth component is found
 * the first time it is needed and kept in the public field. If none exists,
 * IncreasePlayerInfection does nothing.
 */
using System;
using SelroRia.EnemyAiChanges;
using UnityEngine;

namespace SelroRia.Features
{
    internal class AssimilatedInfectionManager : MonoBehaviour
    {
        public AssimilatedGrowth AssimilatedGrowth;

        public float InfectionIncreaseAmount = 0.1f;

        public void IncreasePlayerInfection(GameNetcodeStuff.PlayerControllerB playerScript)
        {
            TryFindAssimilatedGrowth();
            if (AssimilatedGrowth != null)
            {
                // A dead local player gets no infection and no warning, even though the player to
                // infect comes from the argument.
                if (GameNetworkManager.Instance.localPlayerController.isPlayerDead)
                    return;

                AssimilatedGrowth.InfectPlayer(playerScript, true, false);
                AssimilatedGrowth.InfectPlayerRpc((int)playerScript.playerClientId, true, false);
                // The meter raised here is indexed by the local player's client id, while the two
                // calls above use playerScript.
                AssimilatedGrowth.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infectionMeter += InfectionIncreaseAmount;

                // An integer Range(0, 100) yields 0–99, so 0–39 gives a 40% chance; nothing here
                // clears the flag again.
                if (UnityEngine.Random.Range(0, 100) < 40)
                    AssimilatedGrowth.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].bloomOnDeath = true;

                // The message comes from the updated meter. For example, 0.35 + 0.1 = 0.45 falls
                // in [0.4, 0.7) and shows the middle warning, and 0.7 or more shows the last one.
                if (AssimilatedGrowth.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infectionMeter < 0.4f)
                {
                    HUDManager.Instance.DisplayStatusEffect("HEALTH RISK!\n\nForeign matter detected below your skin");
                }
                else if (AssimilatedGrowth.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infectionMeter < 0.7f)
                {
                    HUDManager.Instance.DisplayStatusEffect("HEALTH RISK!\n\nForeign matter detected below your skin\n\nGrowth severely increasing in scale");
                }
                else
                {
                    HUDManager.Instance.DisplayStatusEffect("HEALTH RISK!\n\nForeign matter detected below your skin\n\nSelf termination recommended to avoid extreme pains");
                }
            }
        }

        /// <summary>
        /// The scene is searched only while the cached reference is null, so the search repeats on
        /// every call until a growth exists.
        /// </summary>
        private void TryFindAssimilatedGrowth()
        {
            if (AssimilatedGrowth != null)
                return;

            AssimilatedGrowth = FindObjectOfType<AssimilatedGrowth>();
        }
    }
}
