// Stand-in for the game's enemies and growths that the project reaches into: the cadaver growth with its plants
// and player infections, the mold spread with its weeds. Plants, weeds and infections are plain state.
using System.Collections.Generic;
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

    public void InfectPlayer(PlayerControllerB player, bool syncing, bool fromBurst) { }
    public void InfectPlayerRpc(int playerId, bool syncing, bool fromBurst) { }
    public void HealInfection(int playerId, float amount) { }
    public void BurstFromPlayer(PlayerControllerB player, Vector3 position, Vector3 rotation) { }
    public void SyncBurstFromPlayerRpc(int playerId, Vector3 position, Vector3 rotation) { }
    public void DestroyPlantAtPosition(Vector3 position, bool syncing = false) { }
    public bool GetAllPlantPositionsInRadius(Vector3 position, float radius, bool includeRecent) => false;
}

public class GrassInstancer : MonoBehaviour
{
    public List<List<Matrix4x4>> Batches = new();
    public List<Vector3> batchedPositions = new();
    public (int, int) GetWeedPositionInMatrixList(int positionIndex) => (-1, -1);
    public (int, int, int) GetWeedPositionInMatrixListForCadaverPlants(int positionIndex, int plantType) => (-1, -1, -1);
}

public class MoldSpreadManager : MonoBehaviour
{
    public GrassInstancer grassInstancer;
    public int[] moldPositions = new int[0];
    public void DestroyMoldAtPosition(Vector3 position, bool syncing = false) { }
    public int GetAllMoldPositionsInRadius(Vector3 position, float radius, bool includeRecent) => 0;
}

public class StartMatchLever : NetworkBehaviour
{
    public bool LeverPullEffectsPlayed;
    public void PlayLeverPullEffectsServerRpc(bool leverPulled) => LeverPullEffectsPlayed = leverPulled;
}
