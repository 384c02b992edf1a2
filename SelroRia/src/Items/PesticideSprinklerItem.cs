/*
 * Implements a placeable sprayer that, once set down and switched on, works in bursts: it waits
 * SprayImpulse seconds, then fires ImpulseCount impulses spaced ImpulseCountTimer apart, each
 * spending FuelDecrease fuel. Each impulse picks the nearest mold patch (outdoors) or cadaver
 * plant (inside the factory) around a random navmesh point, shrinks that instance's matrix a step,
 * and has the owner destroy it once small enough, mirroring choices and kills to other peers
 * through NotMe RPCs. On/off goes through a server RPC that decides and a client RPC that applies
 * visuals everywhere. Each impulse also treats the local player's infection when in range.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace SelroRia.Items
{
    class PesticideSprinklerItem : GrabbableObject
    {
        /// <summary>
        /// Kept equal to the trigger's interactable flag: set true when the item is dropped, false
        /// when grabbed, pocketed or disabled.
        /// </summary>
        public bool AllowSprinklerUse = false;

        public InteractTrigger Trigger;
        public BoxCollider TriggerCollider;
        public ParticleSystem SprinklerParticlesFull;
        public ParticleSystem SprinklerParticlesEmpty;
        public AudioSource SprinklerLoopSfx;
        public AudioSource SprinklerLoopEmptySfx;
        public AudioSource SprinklerSfx;
        public AudioClip EnableClip;
        public AudioClip DisableClip;
        public Animator SprinklerAnimator;

        public bool Spraying = false;
        public bool OutOfFuel = false;
        /// <summary>
        /// Lowered by FuelDecrease on every impulse; with FuelDecrease left at 0 the fuel never
        /// reaches 0, so OutOfFuel stays false.
        /// </summary>
        public float Fuel = 100f;
        public float FuelDecrease = 0f;

        /// <summary>
        /// Used three ways: the random sample offset reaches up to half of it, it is the search
        /// radius around that sample, and it is the range for treating the local player.
        /// </summary>
        public float AffectedDistance = 12f;
        public float SprayImpulse = 2f;
        /// <summary>
        /// With the defaults, a cycle is a 2 s wait followed by 8 impulses about 0.2 s apart,
        /// roughly 3.6 s in all, depending on frame timing.
        /// </summary>
        public int ImpulseCount = 8;
        int ImpulseCounted = 0;
        public float ShroudSprayMultiplier = 2f;
        /// <summary>
        /// Passed as shrinkSpeed to ResizeMatrix for each impulse; at 2 and a 0.02 s frame, each
        /// impulse multiplies the plant's scale by 0.96.
        /// </summary>
        public float CadaverSprayMultipier = 2f; //higher value = faster vanish time

        private float SprayImpulseTimer = 0f;
        public float ImpulseCountTimer = 0.2f;
        float ImpulseCountTime = 0f;

        [Header("Weed stuff")]
        private MoldSpreadManager moldManager;
        /// <summary>
        /// Target as (batch, index) into the grass instancer's batches; Item1 of -1 means no
        /// target.
        /// </summary>
        private (int, int) killingWeed;
        /// <summary>
        /// Target as (batch, index, plant type) into CadaverGrowthAI.plantBatchers; Item1 of -1
        /// means no target.
        /// </summary>
        private (int, int, int) killingCadaverPlant;
        CadaverGrowthAI cadaverGrowthAI;

        /// <summary>
        /// Splits the three basis columns into direction and length, multiplies each length by 1
        /// minus (or plus) shrinkSpeed times this frame's deltaTime, clamps it to 0.001..10, then
        /// rebuilds the matrix with the same axis directions and position. Example: scale 1,
        /// shrinkSpeed 2, deltaTime 0.02 gives 0.96; the clamp keeps the scale above zero even if
        /// the factor turns negative.
        /// </summary>
        public static Matrix4x4 ResizeMatrix(Matrix4x4 matrix, float shrinkSpeed, bool shrink = true)
        {
            Matrix4x4 originalMatrix = matrix;

            //strip scale and save position
            Vector3 position = originalMatrix.GetColumn(3);

            Vector3 axisX = originalMatrix.GetColumn(0);
            Vector3 axisY = originalMatrix.GetColumn(1);
            Vector3 axisZ = originalMatrix.GetColumn(2);

            float scaleX = axisX.magnitude;
            float scaleY = axisY.magnitude;
            float scaleZ = axisZ.magnitude;

            //manipulate scale
            float scaleModifier = (shrink ? 1f - shrinkSpeed * Time.deltaTime : 1f + shrinkSpeed * Time.deltaTime);
            scaleX = Mathf.Clamp(scaleX * scaleModifier, 0.001f, 10);
            scaleY = Mathf.Clamp(scaleY * scaleModifier, 0.001f, 10);
            scaleZ = Mathf.Clamp(scaleZ * scaleModifier, 0.001f, 10);

            axisX = axisX.normalized * scaleX;
            axisY = axisY.normalized * scaleY;
            axisZ = axisZ.normalized * scaleZ;

            Matrix4x4 returnMatrix = Matrix4x4.identity;
            returnMatrix.SetColumn(0, axisX);
            returnMatrix.SetColumn(1, axisY);
            returnMatrix.SetColumn(2, axisZ);
            returnMatrix.SetColumn(3, position);

            return returnMatrix;
        }

        /// <summary>
        /// Each scale component is the length of one column of the upper 3x3 block, so rotation
        /// does not affect it and a mirrored axis still reads as positive.
        /// </summary>
        public static Vector3 ExtractScaleFromMatrix(Matrix4x4 matrix)
        {
            float scaleX = new Vector3(matrix.m00, matrix.m10, matrix.m20).magnitude;
            float scaleY = new Vector3(matrix.m01, matrix.m11, matrix.m21).magnitude;
            float scaleZ = new Vector3(matrix.m02, matrix.m12, matrix.m22).magnitude;
            return new Vector3(scaleX, scaleY, scaleZ);
        }

        public override void Start()
        {
            base.Start();
            // The tuples default to zeros, which are valid indices, so without these markers the
            // first impulse would treat instance 0 of batch 0 as an active target.
            killingWeed.Item1 = -1; 
            killingCadaverPlant.Item1 = -1;
        }

        private void OnEnable()
        {
        }

        /// <summary>
        /// Only the local side changes here; this runs the disable path, including the disable
        /// sound, even when the sprinkler was already off.
        /// </summary>
        private void OnDisable()
        {
            SetAllowSprinklerInteract(false);
            EnableSprinkler(false);
        }

        public override void Update()
        {
            base.Update();
        }

        /// <summary>
        /// Stops the spray on this client only, and only if it is running, so the disable clip does
        /// not play for an idle sprinkler.
        /// </summary>
        public override void PocketItem()
        {
            base.PocketItem();
            SetAllowSprinklerInteract(false);
            if (Spraying) EnableSprinkler(false);
        }

        public override void DiscardItem()
        {
            base.DiscardItem();
            // Setting the item down is the only place that makes the trigger usable again.
            SetAllowSprinklerInteract(true);
        }

        /// <summary>
        /// base.GrabItem is not called; the server is asked with forceOff, which can only turn
        /// spraying off and never on.
        /// </summary>
        public override void GrabItem()
        {
            SetAllowSprinklerInteract(false);
            SwitchSprinklerServerRpc(true);
        }

        /// <summary>
        /// The collider is toggled with the flag so the trigger can neither be hit nor used while
        /// the item is held or pocketed.
        /// </summary>
        private void SetAllowSprinklerInteract(bool allow)
        {
            AllowSprinklerUse = allow;
            Trigger.interactable = AllowSprinklerUse;
            TriggerCollider.enabled = allow;
        }

        /// <summary>
        /// Chooses the full or empty particle and loop variants from OutOfFuel; FuelEmptyClientRpc
        /// swaps those variants while running, so Stop here reaches whichever pair is playing.
        /// </summary>
        private void EnableSprinkler(bool enable)
        {
            SprinklerAnimator.SetBool("enabled", enable);
            Spraying = enable;
            if (enable)
            {
                if (OutOfFuel)
                {
                    SprinklerParticlesEmpty.Play();
                    SprinklerLoopEmptySfx.Play();
                }
                else
                {
                    SprinklerParticlesFull.Play();
                    SprinklerLoopSfx.Play();
                }
                SprinklerSfx.PlayOneShot(EnableClip);

            }
            else
            {
                if (OutOfFuel)
                {
                    SprinklerParticlesEmpty.Stop();
                    SprinklerLoopEmptySfx.Stop();
                }
                else
                {
                    SprinklerLoopSfx.Stop();
                    SprinklerParticlesFull.Stop();
                }
                SprinklerSfx.PlayOneShot(DisableClip);
            }
        }

        public void SwitchSprinkler()
        {
            // A normal toggle: the server flips its current state.
            SwitchSprinklerServerRpc(false);
        }

        /// <summary>
        /// Any client may call this; the server reads its own Spraying and broadcasts the outcome,
        /// so every client applies the same state. A forced-off request while already off sends
        /// nothing.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SwitchSprinklerServerRpc(bool forceOff)
        {
            if (!forceOff)
            {
                if (!Spraying) SwitchSprinklerClientRpc(true);
                else SwitchSprinklerClientRpc(false);
            }
            else
            {
                if (Spraying) SwitchSprinklerClientRpc(false);
            }
        }

        [ClientRpc]
        private void SwitchSprinklerClientRpc(bool enable)
        {
            EnableSprinkler(enable);
        }

        /// <summary>
        /// Runs on every peer that has Spraying set, so each keeps its own timers, fuel count and
        /// target search; only the owner actually destroys plants.
        /// </summary>
        public override void LateUpdate()
        {
            base.LateUpdate();
            if (!Spraying) return;
            if (OutOfFuel) return;

            // Waiting phase between bursts.
            if (SprayImpulseTimer < SprayImpulse) 
            {
                SprayImpulseTimer += Time.deltaTime;
            } else
            {
                // Burst phase: one impulse each time ImpulseCountTime passes ImpulseCountTimer.
                if (ImpulseCounted < ImpulseCount)
                {
                    if (ImpulseCountTime < ImpulseCountTimer)
                    {
                        ImpulseCountTime += Time.deltaTime;
                    }
                    else
                    {
                        ImpulseCountTime = 0;
                        ImpulseCounted++;
                        AttemptSprayWeedImpulse();
                        Fuel -= FuelDecrease;
                    }
                } else
                {
                    // Resetting both counters makes the next cycle begin with the full wait again.
                    ImpulseCounted = 0;
                    SprayImpulseTimer = 0;
                }
            }                

            // Only the server decides when fuel is empty; it resends the RPC every frame until its
            // own OutOfFuel is set and the early return above stops this.
            if (IsServer)
            {
                if (Fuel <= 0)
                    FuelEmptyClientRpc();
            }
        }

        [ClientRpc]
        private void FuelEmptyClientRpc()
        {
            // If the sprinkler is off, only the flag changes, and the next EnableSprinkler call
            // picks the empty variants.
            if (Spraying)
            {
                SprinklerParticlesFull.Stop();
                SprinklerParticlesEmpty.Play();
                SprinklerLoopSfx.Stop();
                SprinklerLoopEmptySfx.Play();
            }
            OutOfFuel = true;
        }

        private void AttemptSprayWeedImpulse()
        {
            // Searching first may replace the current target; the target is then shrunk by one
            // step or destroyed. A cadaver target takes precedence over a mold target.
            DoPlantKillImpulse();
            if (killingCadaverPlant.Item1 != -1)
            {
                if (cadaverGrowthAI == null)
                {
                    cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
                }
                // An index can go stale once plants are removed, so an invalid target is dropped
                // and this impulse skips the healing step.
                if (cadaverGrowthAI == null || !IsValidCadaverPlantTarget())
                {
                    killingCadaverPlant = (-1, -1, -1);
                    return;
                }
                Matrix4x4 sprayedPlant = cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2];
                Vector3 scale = ExtractScaleFromMatrix(sprayedPlant);
                // Only the x scale is checked, with a threshold of 3 for cadaver plants. Example:
                // 3.2 shrinks to 3.072, then to 2.949 on a 0.02 s frame, and the next impulse
                // destroys it. Non-owners keep shrinking their copy until the kill RPC arrives.
                if (scale.x < 3f && IsOwner)
                {
                    Vector3 destroyAtPos = cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2].GetPosition();
                    KillCadaverPlantRpc(destroyAtPos);

                    // The RPC is NotMe, so the owner must also destroy the plant locally.
                    cadaverGrowthAI.DestroyPlantAtPosition(destroyAtPos, true);
                    killingCadaverPlant = (-1, -1, -1);
                }
                else cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2] = ResizeMatrix(sprayedPlant, CadaverSprayMultipier);
            } else if (killingWeed.Item1 != -1)
            {
                if (!IsValidWeedTarget())
                {
                    killingWeed = (-1, -1);
                    return;
                }
                Matrix4x4 sprayedMat = moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2];
                Vector3 scale = ExtractScaleFromMatrix(sprayedMat);
                // Mold uses a smaller removal threshold of 0.5 on the x scale.
                if (scale.x < 0.5f && IsOwner) //minimum mold size
                {
                    Vector3 destroyAtPos = moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2].GetPosition();
                    KillWeedRpc(destroyAtPos);

                    moldManager.DestroyMoldAtPosition(destroyAtPos, true);
                    killingWeed = (-1, -1);
                } else moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2] = ResizeMatrix(sprayedMat, ShroudSprayMultiplier);
            }
            // Runs every impulse, even with no target, as long as no invalid target caused an
            // early return.
            TrySprayingWeedKillerOnLocalPlayer();
        }

        private static bool IsValidIndex(System.Collections.ICollection collection, int index)
        {
            // Null collections and negative or past-the-end indices all give false.
            return collection != null && index >= 0 && index < collection.Count;
        }

        private bool IsValidCadaverPlantTarget()
        {
            int plantType = killingCadaverPlant.Item3;
            // Checks the plant type, then the batch, then the entry within that batch, in that
            // order, so each lookup only runs after the one before it has been validated.
            if (cadaverGrowthAI.plantBatchers == null || plantType < 0 || plantType >= cadaverGrowthAI.plantBatchers.Length)
            {
                return false;
            }
            var batches = cadaverGrowthAI.plantBatchers[plantType].Batches;
            if (!IsValidIndex(batches, killingCadaverPlant.Item1))
            {
                return false;
            }
            return IsValidIndex(batches[killingCadaverPlant.Item1], killingCadaverPlant.Item2);
        }

        private bool IsValidWeedTarget()
        {
            if (moldManager == null || moldManager.grassInstancer == null)
            {
                return false;
            }
            var batches = moldManager.grassInstancer.Batches;
            if (!IsValidIndex(batches, killingWeed.Item1))
            {
                return false;
            }
            return IsValidIndex(batches[killingWeed.Item1], killingWeed.Item2);
        }

        [Rpc(SendTo.NotMe, RequireOwnership = false)]
        public void KillWeedRpc(Vector3 destroyAtPos)
        {
            // Clears the mirrored target so other peers stop shrinking the removed instance.
            killingWeed = (-1, -1);
            moldManager.DestroyMoldAtPosition(destroyAtPos, true);
        }

        private void TrySprayingWeedKillerOnLocalPlayer()
        {
            if (cadaverGrowthAI == null)
            {
                cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
            }
            if (cadaverGrowthAI != null)
            {
                // Each peer checks only its own local player, using playerClientId as the index
                // into playerInfections.
                if (cadaverGrowthAI.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected)
                {
                    if (Vector3.Distance(transform.position, GameNetworkManager.Instance.localPlayerController.transform.position) < AffectedDistance)
                    {
                        HealPlayerInfection(cadaverGrowthAI.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId]);
                    }
                }
            }
        }

        private void HealPlayerInfection(PlayerInfection infection)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;
            // A positive burst meter triggers a burst locally and syncs it to others; otherwise
            // the player takes 8 damage with Suffocation as the cause and the infection is reduced
            // by 0.1.
            if (infection.burstMeter > 0)
            {
                cadaverGrowthAI.BurstFromPlayer(GameNetworkManager.Instance.localPlayerController, localPlayer.transform.position, localPlayer.transform.eulerAngles);
                cadaverGrowthAI.SyncBurstFromPlayerRpc((int)GameNetworkManager.Instance.localPlayerController.playerClientId, localPlayer.transform.position, localPlayer.transform.eulerAngles);
            } else
            {
                GameNetworkManager.Instance.localPlayerController.DamagePlayer(8, true, true, CauseOfDeath.Suffocation);
                cadaverGrowthAI.HealInfection((int)localPlayer.playerClientId, 0.1f);
            }
        }

        [Rpc(SendTo.NotMe, RequireOwnership = false)]
        public void KillCadaverPlantRpc(Vector3 destroyAtPos)
        {
            if (cadaverGrowthAI == null)
            {
                cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
            }
            killingCadaverPlant = (-1, -1, -1);
            cadaverGrowthAI.DestroyPlantAtPosition(destroyAtPos, true);
        }

        private void DoPlantKillImpulse()
        {
            // No search happens during the ship phase; inside the factory only cadaver plants are
            // targeted, and outside only mold.
            if (!StartOfRound.Instance.inShipPhase)
            {
                if (isInFactory)
                {
                    CheckForCadaverPlantsInSprayPath();
                }
                else
                {
                    CheckForWeedsInSprayPath();
                }
            }
        }

        private bool CheckForCadaverPlantsInSprayPath()
        {
            if (cadaverGrowthAI == null)
            {
                cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
            }
            if (cadaverGrowthAI == null || cadaverGrowthAI.isEnemyDead)
            {
                return false;
            }
            Vector3 position = transform.position;
            // The search centre is a random point up to half of AffectedDistance away in any
            // direction, snapped to the navmesh within 30 units when possible and otherwise used
            // as is.
            float randomRadius = Random.Range(0f, AffectedDistance / 2f);
            Vector3 randomPoint = position + Random.onUnitSphere * randomRadius;
            if (NavMesh.SamplePosition(randomPoint, out NavMeshHit hit, 30f, NavMesh.AllAreas))
            {
                position = hit.position;
            }
            // This call fills moldPositions with candidate indices for each plant type; a false
            // result means there is nothing to target.
            if (!cadaverGrowthAI.GetAllPlantPositionsInRadius(position, AffectedDistance, true))
            {
                return false;
            }

            float dist = 2000f;
            int id = 0;
            int plantType = -1;
            for (int plantNum = 0; plantNum < cadaverGrowthAI.plantBatchers.Length; plantNum++)
            {
                // moldPositions is indexed [slot, plant type]; within each type's column, -1 marks
                // the end of the list.
                int maxId = cadaverGrowthAI.moldPositions.GetLength(0);
                for (int i = 0; i < maxId; i++)
                {
                    if (cadaverGrowthAI.moldPositions[i,plantNum] == -1)
                    {
                        break;
                    }
                    // Skips the plant that is still growing at recentPlantPosition.
                    if (!(cadaverGrowthAI.growingRecentPlant && cadaverGrowthAI.plantBatchers[plantNum].batchedPositions[cadaverGrowthAI.moldPositions[i, plantNum]] == cadaverGrowthAI.recentPlantPosition))
                    {
                        float currentDist = Vector3.Distance(position, cadaverGrowthAI.plantBatchers[plantNum].batchedPositions[cadaverGrowthAI.moldPositions[i, plantNum]]);
                        if (currentDist < dist)
                        {
                            dist = currentDist;
                            id = i;
                            plantType = plantNum;
                        }
                    }
                    
                }
            }
            //if no plant found, don't find anymore
            if (plantType == -1)
            {
                return false;
            }
            // Converts the flat position index into (batch, index, type) and broadcasts it so
            // other peers shrink the same instance. The return value is not used by the caller.
            killingCadaverPlant = cadaverGrowthAI.plantBatchers[plantType].GetWeedPositionInMatrixListForCadaverPlants(cadaverGrowthAI.moldPositions[id, plantType], plantType);
            SyncKillingCadaverPlantRpc(killingCadaverPlant.Item1, killingCadaverPlant.Item2, killingCadaverPlant.Item3);
            return true;
        }

        private bool CheckForWeedsInSprayPath()
        {
            if (moldManager == null)
            {
                moldManager = FindObjectOfType<MoldSpreadManager>();
            }
            if (moldManager == null)
            {
                return false;
            }
            Vector3 position = transform.position;
            float randomRadius = Random.Range(0f, AffectedDistance / 2f);
            Vector3 randomPoint = position + Random.onUnitSphere * randomRadius;
            if (NavMesh.SamplePosition(randomPoint, out NavMeshHit hit, 30f, NavMesh.AllAreas))
            {
                position = hit.position;
            }
            // The returned count tells how many leading entries of moldPositions hold valid
            // candidates.
            int moldCount = moldManager.GetAllMoldPositionsInRadius(position, AffectedDistance, true);
            if (moldCount > 0)
            {
                float dist = 2000f;
                int id = 0;
                for (int i = 0; i < moldCount; i++)
                {
                    float currentDist = Vector3.Distance(position, moldManager.grassInstancer.batchedPositions[moldManager.moldPositions[i]]);
                    if (currentDist < dist)
                    {
                        dist = currentDist;
                        id = i;
                    }
                }
                // The nearest candidate's flat index is converted to (batch, index) and sent to
                // the other peers.
                killingWeed = moldManager.grassInstancer.GetWeedPositionInMatrixList(moldManager.moldPositions[id]);
                SyncKillingWeedRpc(killingWeed.Item1, killingWeed.Item2);
                return true;
            } else
            {
                return false;
            }
        }

        [Rpc(SendTo.NotMe, RequireOwnership = false)]
        public void SyncKillingCadaverPlantRpc(int batchNum, int positionIndex, int plantType)
        {
            // Lets non-owners shrink the same instance locally until the owner's kill RPC arrives.
            killingCadaverPlant = (batchNum, positionIndex, plantType);
        }

        [Rpc(SendTo.NotMe, RequireOwnership = false)]
        public void SyncKillingWeedRpc(int batchNum, int positionIndex)
        {
            killingWeed = (batchNum, positionIndex);
        }
    }
}
