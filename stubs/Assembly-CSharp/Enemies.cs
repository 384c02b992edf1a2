// Stand-in for the game's enemies and growths that the project reaches into: the cadaver growth with its plants
// and player infections, the mold spread with its weeds. Plants, weeds and infections are plain state.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class PlayerInfection
{
    public bool infected;
    public float infectionMeter;
    public float burstMeter;
    public bool bloomOnDeath;
}

public class CadaverGrowthAI : EnemyAI
{
    public PlayerInfection[] playerInfections = { new(), new(), new(), new() };
    public GrassInstancer[] plantBatchers = new GrassInstancer[0];
    public int[,] moldPositions = new int[0, 0];
    public bool growingRecentPlant;
    public Vector3 recentPlantPosition;

    public readonly List<int> Bursts = new();

    public void InfectPlayer(PlayerControllerB player, bool syncing, bool fromBurst) => InfectPlayerRpc((int)player.playerClientId, syncing, fromBurst);
    public void InfectPlayerRpc(int playerId, bool syncing, bool fromBurst) => playerInfections[playerId].infected = true;

    // Lowers the meter, not below zero; an emptied meter is a cured infection.
    public void HealInfection(int playerId, float amount)
    {
        var infection = playerInfections[playerId];
        infection.infectionMeter = System.Math.Max(0f, infection.infectionMeter - amount);
        if (infection.infectionMeter == 0f) infection.infected = false;
    }

    // The growth bursts out of the player: kept as the player's id.
    public void BurstFromPlayer(PlayerControllerB player, Vector3 position, Vector3 rotation) => Bursts.Add((int)player.playerClientId);

    // The same burst on the other peers; the host is the only peer here and has burst already.
    public void SyncBurstFromPlayerRpc(int playerId, Vector3 position, Vector3 rotation) { }

    public void DestroyPlantAtPosition(Vector3 position, bool syncing = false)
    {
        foreach (var batcher in plantBatchers) batcher.RemoveAt(position);
    }

    // Fills each plant type's column of moldPositions with the indices of its plants in the radius, ended by -1.
    public bool GetAllPlantPositionsInRadius(Vector3 position, float radius, bool includeRecent)
    {
        var found = plantBatchers.Select(b => b.IndicesInRadius(position, radius)).ToList();
        moldPositions = new int[found.Select(f => f.Count).DefaultIfEmpty(0).Max() + 1, plantBatchers.Length];
        for (int type = 0; type < found.Count; type++)
            for (int i = 0; i < moldPositions.GetLength(0); i++)
                moldPositions[i, type] = i < found[type].Count ? found[type][i] : -1;
        return found.Any(f => f.Count > 0);
    }
}

public class GrassInstancer : MonoBehaviour
{
    public List<List<Matrix4x4>> Batches = new();
    public List<Vector3> batchedPositions = new();

    // The batch and the index in it of the matrix standing at the given entry of batchedPositions.
    public (int, int) GetWeedPositionInMatrixList(int positionIndex)
    {
        for (int batch = 0; batch < Batches.Count; batch++)
        {
            int index = Batches[batch].FindIndex(m => m.GetPosition() == batchedPositions[positionIndex]);
            if (index != -1) return (batch, index);
        }
        return (-1, -1);
    }

    public (int, int, int) GetWeedPositionInMatrixListForCadaverPlants(int positionIndex, int plantType)
    {
        var (batch, index) = GetWeedPositionInMatrixList(positionIndex);
        return (batch, index, plantType);
    }

    internal List<int> IndicesInRadius(Vector3 position, float radius)
        => Enumerable.Range(0, batchedPositions.Count).Where(i => Vector3.Distance(batchedPositions[i], position) <= radius).ToList();

    // Removes the plant standing at the position: its entry in batchedPositions and its matrix.
    internal void RemoveAt(Vector3 position)
    {
        batchedPositions.RemoveAll(p => p == position);
        foreach (var batch in Batches) batch.RemoveAll(m => m.GetPosition() == position);
    }
}

public class MoldSpreadManager : MonoBehaviour
{
    public GrassInstancer grassInstancer;
    public int[] moldPositions = new int[0];
    public void DestroyMoldAtPosition(Vector3 position, bool syncing = false) => grassInstancer.RemoveAt(position);

    // The first entries of moldPositions become the indices of the weeds in the radius; returns their count.
    public int GetAllMoldPositionsInRadius(Vector3 position, float radius, bool includeRecent)
    {
        moldPositions = grassInstancer.IndicesInRadius(position, radius).ToArray();
        return moldPositions.Length;
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public bool LeverPullEffectsPlayed;
    public void PlayLeverPullEffectsServerRpc(bool leverPulled) => LeverPullEffectsPlayed = leverPulled;
}
