// Stand-in for the game's own classes: the round, the players, the HUD, items and interact triggers.
// They keep the state the project reads and sets; the host calls their methods as the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class SelectableLevel : ScriptableObject
{
    public string sceneName = "";
}

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public InteractEvent onInteract = new();
}

public class ManualCameraRenderer : MonoBehaviour
{
    public readonly List<Transform> radarTargets = new();
    public string AddTransformAsTargetToRadar(Transform newTargetTransform, string targetName, bool isNonPlayer = false)
    {
        radarTargets.Add(newTargetTransform);
        return targetName;
    }
    public void RemoveTargetFromRadar(Transform removeTransform) => radarTargets.Remove(removeTransform);
    public void SyncOrderOfRadarBoostersInList() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public bool allPlayersDead;
    public bool localClientHasControl = true;
    public int randomMapSeed;
    public AudioListener audioListener;
    public ManualCameraRenderer mapScreen;
    public List<GameObject> playerRagdolls = new();

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => inShipPhase = false;

    /// <summary>
    /// Only sets shipIsLeaving in this stub; the game's method also starts the ship's departure.
    /// </summary>
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false) => shipIsLeaving = true;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public bool dungeonCompletedGenerating;
    public bool powerOffPermanently;
    public bool PowerOn = true;
    public int LightFlickers;
    public readonly List<(Vector3 position, float range, float loudness)> Noises = new();

    void Awake() => Instance = this;

    public void SwitchPower(bool on) => PowerOn = on;
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) => LightFlickers++;
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => Noises.Add((noisePosition, noiseRange, noiseLoudness));
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public int connectedPlayers = 1;
    public bool isHostingGame;
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public float cadaverFilter;
    public float flashFilter;
    public string LastStatusEffect;
    public bool RadiationWarningShown;
    public string[] ControlTips = new string[4];

    void Awake() => Instance = this;

    public void DisplayStatusEffect(string statusEffect) => LastStatusEffect = statusEffect;
    public void RadiationWarningHUD() => RadiationWarningShown = true;
    /// <summary>
    /// These three do nothing in this stub, while the game updates the visor cracks, the health
    /// display and the camera shake.
    /// </summary>
    public void SetCracksOnVisor(float playerHealth) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false) => ControlTips[toolTipNumber] = changeTo;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float currentDayTime;
    public float totalTime = 900f;
    public float luckValue;
    public bool currentDayTimeStarted;

    void Awake() => Instance = this;
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }
    public float earsRingingTimer;

    void Awake() => Instance = this;
}

public class VehicleController : NetworkBehaviour { }

public static class WalkieTalkie
{
    public static readonly List<AudioClip> Transmitted = new();
    /// <summary>
    /// Only records the clip in this stub, while the game plays it through walkie-talkies near the
    /// source; here WalkieTalkie is a static class, while in the game it is an item.
    /// </summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f) => Transmitted.Add(clip);
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isBeingUsed;
    public bool grabbable = true;
    public bool isInFactory = true;
    public bool isInElevator;
    public int floorYRot;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void LateUpdate() { }
    public virtual void GrabItem() { }
    public virtual void EquipItem() { }
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { isHeld = false; playerHeldBy = null; }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public ulong playerClientId;
        public ulong playerSteamId;
        public bool isPlayerDead;
        public bool criticallyInjured;
        public CauseOfDeath causeOfDeath;
        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public bool isHoldingObject;
        public bool isGrabbingObjectAnimation;
        public bool activatingItem;
        public GrabbableObject currentlyHeldObjectServer;
        public AudioSource itemAudio;
        public Transform[] bodyParts = new Transform[0];
        public Animator playerBodyAnimator;
        public float drunknessSpeed;
        public float drunknessInertia;
        public bool increasingDrunknessThisFrame;
        public float timeSinceMakingLoudNoise;
        public float sprintMeter = 1f;
        public float carryWeight = 1f;
        public float fearLevel;
        public bool jetpackControls;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health == 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
        }

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true) { if (!onlyGoUp || targetFearLevel > fearLevel) fearLevel = targetFearLevel; }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var held = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            // Placing onto a NetworkObject parents the item to it at the given local position.
            if (held != null && placeObject && parentObjectTo != null)
            {
                held.transform.SetParent(parentObjectTo.transform);
                held.transform.localPosition = placePosition;
            }
            held?.DiscardItem();
        }
    }
}

namespace DunGen { public class Dungeon : MonoBehaviour { } }
namespace DunGen.Adapters { public class BaseAdapter : MonoBehaviour { } }
namespace DunGen.Graph { public class DungeonFlow : ScriptableObject { } }
