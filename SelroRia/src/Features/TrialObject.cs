/*
 * Decides on the server, at spawn, whether this object stays, based on the plugin's trial setting
 * and the current moon's content tags. Disabled removes it. OnlyOnTrialMoons keeps it only when
 * the matching level has "IndoorTrials" (for inside objects) or "Trials" (for outside ones). Any
 * other value keeps it.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;

internal class TrialObject : NetworkBehaviour
{
    public bool IsInsideTrial = true;

    public override void OnNetworkSpawn()
    {
        if (IsServer)
        {
            var trialValue = SelroRiaPlugin.GetTrialValue();
            switch (trialValue)
            {
                case (int)SelroRia.Enums.ScanNodeState.Disabled:
                    DespawnObject();
                    break;
                case (int)SelroRia.Enums.ScanNodeState.OnlyOnTrialMoons:
                    var currentLevel = RoundManager.Instance.currentLevel;
                    LethalLevelLoader.ExtendedLevel? currentExtendedLevel = null;
                    // Levels are matched by scene name, and a later match overwrites an earlier
                    // one. If none matches, the object is kept.
                    foreach (var extendedLevel in LethalLevelLoader.PatchedContent.ExtendedLevels)
                    {
                        if (extendedLevel.SelectableLevel.sceneName == currentLevel.sceneName)
                        {
                            currentExtendedLevel = extendedLevel;
                        }
                    }

                    if (currentExtendedLevel != null)
                    {
                        bool allowed = false;

                        foreach (var tag in currentExtendedLevel.ContentTags)
                        {
                            // An inside object accepts only "IndoorTrials": every other tag
                            // reaches continue before the "Trials" test, so a moon tagged only
                            // "Trials" still removes it.
                            if (IsInsideTrial)
                            {
                                if (tag.contentTagName != "IndoorTrials") continue;
                                allowed = true;
                                break;
                            }

                            if (tag.contentTagName != "Trials") continue;
                            allowed = true;
                            break;
                        }

                        if (!allowed)
                        {
                            DespawnObject();
                        }
                    }

                    break;
            }
        }
    }

    void DespawnObject()
    {
        NetworkObject? networkObject = null;
        if (GetComponent<NetworkObject>() != null)
        {
            networkObject = GetComponent<NetworkObject>();
        }

        // With a NetworkObject the despawn is replicated. Without one, each client destroys its
        // own copy through the RPC.
        if (networkObject != null)
        {
            networkObject.Despawn();
        }
        else
        {
            DestroyObjectOnClientRpc();
        }
    }

    [ClientRpc]
    void DestroyObjectOnClientRpc()
    {
        Destroy(gameObject);
    }
}
