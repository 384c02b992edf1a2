/*
 * Runs a boss encounter driven by the server. A player interaction starts it. The server's Update
 * then schedules tentacle, biter and flower attacks on timers and sends each attack to every
 * client as an animator trigger. Hits reported by any client go to the server, which lowers
 * Health, picks a BattleStage from what remains and tells clients to play a hurt or death
 * animation. Timers, health and stage change only on the server, and non-host clients only react
 * to the broadcast triggers. Death stops the attack loop and invokes DeathEvent on the server.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

class CadaverMonstrocity : NetworkBehaviour
{
    /// <summary>
    /// Starts at 10 and drops by one per accepted hit. It drives the battle stage, the faster
    /// biters at 3 or below, and death at 0 or below.
    /// </summary>
    [SerializeField]
    int Health = 10;
    int HealthMax = 10;
    public Animator MonstrocityAnimator;
    public InteractTrigger StartTrigger;
    public BoxCollider TriggerCollider;
    public AudioSource MonstrocityAmbienceSfx;

    bool EncounterStarted = false;

    public float TentacleHitInterval = 12f;
    /// <summary>
    /// Is 0 before the first accepted hit, then 1, 2 or 3 as set in HurtMonstrocityServerRpc. It
    /// selects the biter combo size and the flower interval.
    /// </summary>
    int BattleStage = 0;

    float BiterTimer = 0f;
    /// <summary>
    /// Bites still to launch in the current wave. Because it starts at 1 with biteCooldown at 0,
    /// one bite fires on the first server frame after the encounter starts.
    /// </summary>
    int BiterCombo = 1;
    float biteCooldown = 0f;

    float TentacleTimer = 0f;
    /// <summary>
    /// Window after an accepted hit during which further hits are ignored. It counts down only in
    /// Update, so only while the encounter runs and the boss is alive.
    /// </summary>
    float TentacleHitCooldown = 0;
    float FlowerTimer = 0f;

    bool Dead = false;

    public UnityEvent DeathEvent;


    /// <summary>
    /// Asks the server to start the encounter and damages the calling player by 5 locally. The
    /// damage applies even when the encounter has already started and the server ignores the
    /// request.
    /// </summary>
    public void StartEncounter(PlayerControllerB player)
    {
        StartEncounterServerRpc();
        player.DamagePlayer(5, true, true, CauseOfDeath.Mauling, 0);
    }

    void Update()
    {
        // Every timer below advances only on the server, so each attack is decided once and
        // broadcast rather than rolled separately on each client.
        if (IsServer && EncounterStarted && !Dead)
        {
            //tentacles
            if (TentacleTimer < TentacleHitInterval)
            {
                TentacleTimer += Time.deltaTime;
            }
            else
            {
                // After TentacleHitInterval seconds (12 by default) one tentacle attack is sent
                // and the timer restarts from zero.
                TentacleTimer = 0;
                InitiateAttack(0);
            }

            if (TentacleHitCooldown > 0)
            {
                TentacleHitCooldown -= Time.deltaTime;
            }

            //biters
            float biterTimeMax = 14f;

            // At Health 3 or below, biter waves come every 7 seconds instead of 14, and the biter
            // speed parameter is set on the server's own animator.
            if (Health <= 3)
            {
                biterTimeMax = 7f;
                MonstrocityAnimator.SetFloat("biterspeed", 2);
            }
            
            if (BiterTimer < biterTimeMax)
            {
                BiterTimer += Time.deltaTime;
            } else
            {
                // A new wave refills BiterCombo by stage: 1, 2 or 4 bites. In stage 0 the value is
                // left as it was.
                BiterTimer = 0;
                if (BattleStage == 1)
                {
                    BiterCombo = 1;
                }
                else if (BattleStage == 2)
                {
                    BiterCombo = 2;
                } else if (BattleStage == 3)
                {
                    BiterCombo = 4;
                }
                
            }

            //flowers
            float flowerTimeMax = 99999f;
            // The 99999-second default keeps flowers effectively off in stages 0 and 1. Stage 2
            // uses 24 seconds and stage 3 uses 12.
            if (BattleStage == 2)
            {
                flowerTimeMax = 24f;
            } else if (BattleStage == 3)
            {
                flowerTimeMax = 12f;
            }

            if (FlowerTimer < flowerTimeMax)
            {
                FlowerTimer += Time.deltaTime;
            } else
            {
                FlowerTimer = 0;
                InitiateAttack(2);
            }


            //biter combo
            if (BiterCombo > 0)
            {
                if (biteCooldown > 0)
                {
                    biteCooldown -= Time.deltaTime;
                }
                else
                {
                    // Bites within a wave are spaced by biteCooldown. For example, in stage 3 the
                    // wave is 4 bites, and with Health at 3 or below they land at roughly 0, 1.4,
                    // 2.8 and 4.2 seconds after the refill.
                    BiterCombo--;
                    if (Health > 3)
                        biteCooldown = 2.8f;
                    else
                        biteCooldown = 1.4f;
                    InitiateAttack(1);
                }

            }

        }
    }

    /// <summary>
    /// Rolls the variant on the server so every client plays the same one. Random.Range with int
    /// bounds excludes the upper bound, so tentacles and bites pick 0 to 2 and flowers pick 0 to 3.
    /// </summary>
    void InitiateAttack(int attackType)
    {
        switch (attackType)
        {
            case 0: //tentacle

                int tentacleAttackNum = UnityEngine.Random.Range(0, 3);

                InitiateAttackClientRpc(attackType, tentacleAttackNum);
                break;

            case 1: //biter
                int biteAttackNum = UnityEngine.Random.Range(0, 3);
                InitiateAttackClientRpc(attackType, biteAttackNum);
                break;

            case 2: //flower

                int flowerAttackNum = UnityEngine.Random.Range(0, 4);

                InitiateAttackClientRpc(attackType, flowerAttackNum);

                break;
        }
    }

    [ClientRpc]
    void InitiateAttackClientRpc(int attackType, int attackNum)
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ClientRpcParams __rpcParams = default;
        // Called on the server, this only serializes both ints and sends them. The body below runs
        // when the handler re-enters with the stage set to Client.
        if (__rpc_exec_stage != __RpcExecStage.Client && (IsServer || IsHost))
        {
            FastBufferWriter __buffer = __beginSendClientRpc(3838887207u, __rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(__buffer, attackType);
            BytePacker.WriteValueBitPacked(__buffer, attackNum);
            __endSendClientRpc(ref __buffer, 3838887207u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || (!IsClient && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        // Builds the trigger name from type and variant; for example, type 1 with variant 2 fires
        // "bite2".
        switch (attackType)
        {
            case 0:
                MonstrocityAnimator.SetTrigger("tentacle" + attackNum);


                break;

            case 1:
                MonstrocityAnimator.SetTrigger("bite" + attackNum);
                break;

            case 2:
                MonstrocityAnimator.SetTrigger("flower" + attackNum);
                break;
        }

    }



    public void HurtMonstrocity()
    {
        HurtMonstrocityServerRpc();
    }

    [ServerRpc (RequireOwnership = false)]
    void HurtMonstrocityServerRpc()
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ServerRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Server && (IsClient || IsHost))
        {
            FastBufferWriter __buffer = __beginSendServerRpc(2308477659u, __rpcParams, RpcDelivery.Reliable);
            __endSendServerRpc(ref __buffer, 2308477659u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || (!IsServer && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        // Tracing from 10: the first accepted hit leaves 9 and sets stage 1, and the next leaves 8
        // and sets stage 2. Hits down to 4 keep stage 2. The hit to 3 sets stage 3, which stays
        // because Health only falls.
        if (TentacleHitCooldown <= 0)
        {
            Health--;
            TentacleHitCooldown = 3f;
            if (BattleStage == 0)
                BattleStage = 1;
            else
                if (Health < 4)
                BattleStage = 3;
            else if (Health > 7)
                BattleStage = 2;

            // Sent only for accepted hits, so hits inside the 3-second window play no animation.
            HurtMonstrocityClientRpc(false);


        }

        // Checked even if the hit was ignored, so death is broadcast as soon as health is zero or
        // less, and only once.
        if (Health <= 0 && !Dead)
        {
            HurtMonstrocityClientRpc(true);
            // Stops Update's attack loop and, with the check above, keeps DeathEvent to a single
            // call.
            Dead = true;
            DeathEvent.Invoke();
        }

    }

    [ClientRpc]
    void HurtMonstrocityClientRpc(bool death)
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ClientRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Client && (IsServer || IsHost))
        {
            FastBufferWriter __buffer = __beginSendClientRpc(3887668596u, __rpcParams, RpcDelivery.Reliable);
            __buffer.WriteValueSafe(in death, default(FastBufferWriter.ForPrimitives));
            __endSendClientRpc(ref __buffer, 3887668596u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || (!IsClient && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        // Each accepted hit fires a hurt trigger. On death the ambience loop also stops.
        if (!death)
            MonstrocityAnimator.SetTrigger("hurt");
        else
        {
            MonstrocityAnimator.SetTrigger("death");
            MonstrocityAmbienceSfx.Stop();
        }

    }

    [ServerRpc (RequireOwnership = false)]
    void StartEncounterServerRpc()
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ServerRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Server && (IsClient || IsHost))
        {
            FastBufferWriter __buffer = __beginSendServerRpc(2483835677u, __rpcParams, RpcDelivery.Reliable);
            __endSendServerRpc(ref __buffer, 2483835677u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || (!IsServer && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        // Makes repeat requests from several players harmless, so the start broadcast goes out
        // only once.
        if (!EncounterStarted)
        {
            EncounterStarted = true;
            StartEncounterClientRpc();

        }

    }

    [ClientRpc]
    void StartEncounterClientRpc()
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ClientRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Client && (IsServer || IsHost))
        {
            FastBufferWriter __buffer = __beginSendClientRpc(3328496781u, __rpcParams, RpcDelivery.Reliable);
            __endSendClientRpc(ref __buffer, 3328496781u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || (!IsClient && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;
        MonstrocityAnimator.SetTrigger("startevent");
        // Disabling the interact trigger and its collider on every client stops further start
        // requests through them.
        StartTrigger.interactable = false;
        TriggerCollider.enabled = false;
        MonstrocityAmbienceSfx.Play();
    }

    protected override void __initializeVariables()
    {

        base.__initializeVariables();
    }

    /// <summary>
    /// Each id must match the one used when sending, or incoming messages for that RPC have no
    /// handler.
    /// </summary>
    protected override void __initializeRpcs()
    {
        __registerRpc(3838887207u, __rpc_handler_3838887207, "InitiateAttackClientRpc");
        __registerRpc(2308477659u, __rpc_handler_2308477659, "HurtMonstrocityServerRpc");
        __registerRpc(3887668596u, __rpc_handler_3887668596, "HurtMonstrocityClientRpc");
        __registerRpc(2483835677u, __rpc_handler_2483835677, "StartEncounterServerRpc");
        __registerRpc(3328496781u, __rpc_handler_3328496781, "StartEncounterClientRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_3838887207(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        // Reads both ints in the order InitiateAttackClientRpc wrote them before invoking it with
        // the stage set to Client.
        ByteUnpacker.ReadValueBitPacked(reader, out int attackType);
        ByteUnpacker.ReadValueBitPacked(reader, out int attackNum);
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((CadaverMonstrocity)target).InitiateAttackClientRpc(attackType, attackNum);
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    static void __rpc_handler_2308477659(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((CadaverMonstrocity)target).HurtMonstrocityServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    static void __rpc_handler_3887668596(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        reader.ReadValueSafe(out bool value, default(FastBufferWriter.ForPrimitives));
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((CadaverMonstrocity)target).HurtMonstrocityClientRpc(value);
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    static void __rpc_handler_2483835677(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((CadaverMonstrocity)target).StartEncounterServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    static void __rpc_handler_3328496781(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((CadaverMonstrocity)target).StartEncounterClientRpc();
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    protected override string __getTypeName()
    {
        return "CadaverMonstrocity";
    }
}
