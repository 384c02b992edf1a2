/*
 * Each KillWeeds call runs a coroutine that, once per frame for AttemptCount frames, picks a plant
 * near this object, shrinks the current target and then tries to heal the local player's
 * infection. Below height 100 it targets cadaver plants held in CadaverGrowthAI's batchers;
 * otherwise it targets mold grass held by MoldSpreadManager. The target is stored as index tuples,
 * where -1 in Item1 means none, and other clients receive it through the Sync RPCs. Once the
 * target is small enough, the owner destroys it by position and sends a Kill RPC so the other
 * clients destroy the same plant and clear their target.
 */
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using SelroRia;

namespace SelroRia.Features
{
    class WeedWeakener : NetworkBehaviour
    {
		/// <summary>
		/// Used three ways: as the search radius around the sampled point, half of it as the random
		/// offset range, and as the distance within which the local player gets healed.
		/// </summary>
		public float Distance = 6;

		/// <summary>
		/// The loop counter is compared against this value, so 50 gives 50 attempts, one per frame.
		/// </summary>
		public float AttemptCount = 50;

		[Header("Weed stuff")]
		MoldSpreadManager moldManager;

		/// <summary>
		/// This is the fraction of scale lost per second. With 0.5 and a deltaTime of 0.02, each
		/// frame multiplies the scale by 0.99.
		/// </summary>
		public float CadaverKillSpeed = 0.5f;
		public float ShroudKillSpeed = 0.5f;
		(int, int) killingWeed = (-1, -1);
		(int, int, int) killingCadaverPlant = (-1, -1, -1);
		CadaverGrowthAI cadaverGrowthAI;


		/// <summary>
		/// Multiplies each basis column's length by 1 minus speed times deltaTime (or plus it when
		/// growing), clamps each to between 0.001 and 10, and keeps the direction and translation.
		/// For example, a scale of 2 with speed 0.5 and dt 0.02 becomes 1.98.
		/// </summary>
		public static Matrix4x4 ResizeMatrix(Matrix4x4 matrix, float shrinkSpeed, bool shrink = true)
		{
			Matrix4x4 m = matrix;
			var position = (Vector3)m.GetColumn(3);

            Vector3 right = m.GetColumn(0);
            Vector3 up = m.GetColumn(1);
            Vector3 forward = m.GetColumn(2);

			// Get current scale along each axis
			float currentScaleX = right.magnitude;
			float currentScaleY = up.magnitude;
			float currentScaleZ = forward.magnitude;

			float assignScale = shrink ? 1 - shrinkSpeed * Time.deltaTime : 1 + shrinkSpeed * Time.deltaTime;
			currentScaleX = Mathf.Clamp(currentScaleX * assignScale, 0.001f, 10f);
			currentScaleY = Mathf.Clamp(currentScaleY * assignScale, 0.001f, 10f);
			currentScaleZ = Mathf.Clamp(currentScaleZ * assignScale, 0.001f, 10f);

			right = right.normalized * currentScaleX;
			up = up.normalized * currentScaleY;
			forward = forward.normalized * currentScaleZ;


			// Build back the new matrix
			Matrix4x4 result = Matrix4x4.identity;
			result.SetColumn(0, right);
			result.SetColumn(1, up);
			result.SetColumn(2, forward);
			result.SetColumn(3, position);
			return result;
		}



		/// <summary>
		/// The length of each of the upper 3x3 columns is that axis's scale. A mirrored axis still
		/// reads as positive.
		/// </summary>
		public static Vector3 ExtractScaleFromMatrix(Matrix4x4 matrix)
		{
            float scaleX = new Vector3(matrix.m00, matrix.m10, matrix.m20).magnitude;
            float scaleY = new Vector3(matrix.m01, matrix.m11, matrix.m21).magnitude;
            float scaleZ = new Vector3(matrix.m02, matrix.m12, matrix.m22).magnitude;

            return new Vector3(scaleX, scaleY, scaleZ);
        }

		/// <summary>
		/// Calls that overlap start separate coroutines, and these share the same target fields.
		/// </summary>
		public void KillWeeds()
        {
            StartCoroutine(DamageABunchOfPlantsInThisGeneralDirectionCoroutine());
        }

		public IEnumerator DamageABunchOfPlantsInThisGeneralDirectionCoroutine()
		{
			for (int i = 0; i < AttemptCount; i++)
			{
				AttemptSprayWeedImpulse();
				yield return null;
			}
		}

		/// <summary>
		/// Retargeting runs first and can switch the target every frame. A cadaver target takes
		/// precedence over a weed target, so at most one plant shrinks per attempt.
		/// </summary>
		private void AttemptSprayWeedImpulse()
		{
			DoPlantKillImpulse();
			if(killingCadaverPlant.Item1 != -1)
			{
				if(cadaverGrowthAI == null)
				{
					cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
				}
				if (cadaverGrowthAI == null)
				{
					killingCadaverPlant = (-1, -1, -1);
					return;
				}
				Matrix4x4 plantMatrix = cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2];
				// Only the x scale is tested. Only the owner finalises the kill; other clients
				// keep shrinking their copy until the Kill RPC arrives.
				if (ExtractScaleFromMatrix(plantMatrix).x < 3 && IsOwner)
				{
					Vector3 pos = cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2].GetPosition();
					// Other clients find the plant by its world position, not by its indices.
					KillCadaverPlantRpc(pos);
					cadaverGrowthAI.DestroyPlantAtPosition(pos);
					killingCadaverPlant = (-1, -1, -1);
				}
				else
				{
					// Matrix4x4 is a struct, so the shrunk value must be written back into the
					// batch to take effect.
					cadaverGrowthAI.plantBatchers[killingCadaverPlant.Item3].Batches[killingCadaverPlant.Item1][killingCadaverPlant.Item2] = 
						ResizeMatrix(plantMatrix, CadaverKillSpeed);
				}
			}
			else if (killingWeed.Item1 != -1)
			{
				Matrix4x4 weedMatrix = moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2];
				if (ExtractScaleFromMatrix(weedMatrix).x < 0.5f && IsOwner)
                {
					Vector3 pos = moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2].GetPosition();
					KillWeedRpc(pos);
					moldManager.DestroyMoldAtPosition(pos);
					killingWeed = (-1, -1);
                }
				else
                {	
					moldManager.grassInstancer.Batches[killingWeed.Item1][killingWeed.Item2] =
						ResizeMatrix(weedMatrix, ShroudKillSpeed);
				}
			}
			// This runs on every attempt on each client running the coroutine, whether or not
			// there is a target.
			TrySprayingWeedKillerOnLocalPlayer();
		}

		[Rpc(SendTo.NotMe)]
		public void KillWeedRpc(Vector3 destroyAtPos)
		{
			// Clearing the target stops later attempts on this client from shrinking the destroyed
			// entry.
			killingWeed = (-1, -1);
			moldManager.DestroyMoldAtPosition(destroyAtPos);
		}

		private void TrySprayingWeedKillerOnLocalPlayer()
		{
			if (cadaverGrowthAI == null)
			{
				cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
			}
			// playerInfections is indexed by the local player's playerClientId.
			if (cadaverGrowthAI != null &&
				cadaverGrowthAI.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId].infected) 
			{
				if (Vector3.Distance(transform.position, GameNetworkManager.Instance.localPlayerController.transform.position)
					< Distance)
				{
					HealPlayerInfection(cadaverGrowthAI.playerInfections[GameNetworkManager.Instance.localPlayerController.playerClientId]);
				}
			}
		}

		/// <summary>
		/// If burstMeter is positive, the burst happens locally and is then mirrored via RPC.
		/// Otherwise the player takes 8 damage with Suffocation as the cause and the infection
		/// heals by 0.1. With AttemptCount 50, a single KillWeeds call can repeat this 50 times
		/// while the player stays infected and in range.
		/// </summary>
		private void HealPlayerInfection(PlayerInfection infection)
		{
			var playerController = GameNetworkManager.Instance.localPlayerController;
			if (infection.burstMeter > 0)
			{
				cadaverGrowthAI.BurstFromPlayer(
					GameNetworkManager.Instance.localPlayerController, 
					playerController.transform.position, 
					playerController.transform.eulerAngles);

				cadaverGrowthAI.SyncBurstFromPlayerRpc(
					(int)GameNetworkManager.Instance.localPlayerController.playerClientId,
					playerController.transform.position,
					playerController.transform.eulerAngles);
            }
			else
			{
                GameNetworkManager.Instance.localPlayerController.DamagePlayer(8, true, true, CauseOfDeath.Suffocation);
                cadaverGrowthAI.HealInfection((int)playerController.playerClientId, 0.1f);
			}
        }

		[Rpc(SendTo.NotMe)]
		public void KillCadaverPlantRpc(Vector3 destroyAtPos)
		{
			// This looks up CadaverGrowthAI lazily because this client may not have searched for
			// it yet.
			if (cadaverGrowthAI == null)
			{
				cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
			}
			killingCadaverPlant = (-1, -1, -1);
			cadaverGrowthAI.DestroyPlantAtPosition(destroyAtPos);
		}

		private void DoPlantKillImpulse()
        {
			// Nothing is targeted during the ship phase.
			if (!StartOfRound.Instance.inShipPhase)
			{
                // The height of this object alone decides which plant system is searched.
                if (transform.position.y < 100)
                {
                    CheckForCadaverPlantsInSprayPath();
                }
                else
                {
                    CheckForWeedsInSprayPath();
                }
            }
		}

		/// <summary>
		/// The bool result is ignored by DoPlantKillImpulse.
		/// </summary>
		private bool CheckForCadaverPlantsInSprayPath()
        {
            if(cadaverGrowthAI == null)
			{
				cadaverGrowthAI = FindObjectOfType<CadaverGrowthAI>();
            }
			if(cadaverGrowthAI == null)
			{
				return false;
			}
			if (cadaverGrowthAI.isEnemyDead)
			{
				return false;
			}
			Vector3 nearPos = transform.position;
			// Picks a random point within Distance/2 of the sprayer and snaps it to the NavMesh
			// within 30 units. If sampling fails, the sprayer's own position is used.
			float dist = UnityEngine.Random.Range(0f, Distance / 2f);
			Vector3 finalPos = transform.position + UnityEngine.Random.onUnitSphere * dist;
			// Get random NavMesh position within sphere radius
			if (NavMesh.SamplePosition(finalPos, out NavMeshHit hit, 30f, NavMesh.AllAreas))
			{
				nearPos = hit.position;
			}

			// The loop below reads moldPositions as a grid: column l lists indices into batcher
			// l's batchedPositions, and -1 ends that column.
			if (cadaverGrowthAI.GetAllPlantPositionsInRadius(nearPos, Distance, true))
			{
                // Plants 2000 or more units away can never be chosen.
                float nearestDistance = 2000;
                int nearestMoldIndex = 0;
                int batchIndex = -1;
                for (int l = 0; l < cadaverGrowthAI.plantBatchers.Length; l++)
                {
                    int moldLength = cadaverGrowthAI.moldPositions.GetLength(0);
                    for (int k = 0; k < moldLength; k++)
                    {
                        if (cadaverGrowthAI.moldPositions[k, l] == -1)
                        {
                            break;
                        }
						// Skips the plant that is still growing at recentPlantPosition.
						if (cadaverGrowthAI.growingRecentPlant && cadaverGrowthAI.plantBatchers[l].batchedPositions[cadaverGrowthAI.moldPositions[k, l]]
							== cadaverGrowthAI.recentPlantPosition)
						{
							continue;
						}
                        float thisDist = (nearPos - cadaverGrowthAI.plantBatchers[l].batchedPositions[cadaverGrowthAI.moldPositions[k, l]]).magnitude;
                        if (thisDist < nearestDistance)
                        {
                            nearestDistance = thisDist;
                            nearestMoldIndex = k;
                            batchIndex = l;
                        }
                    }
                }
				// This happens when every candidate was skipped.
				if (batchIndex == -1)
				{
					return false;
				}
                // Converts the batchedPositions index into the (batch, index, batcher) tuple used
                // by the shrink step.
                killingCadaverPlant = 
					cadaverGrowthAI.plantBatchers[batchIndex].GetWeedPositionInMatrixListForCadaverPlants(cadaverGrowthAI.moldPositions[nearestMoldIndex, batchIndex], batchIndex);
                // Other clients receive the same target so that they shrink the same plant.
                SyncKillingCadaverPlantRpc(killingCadaverPlant.Item1, killingCadaverPlant.Item2, killingCadaverPlant.Item3);
                return true;
            }
            return false;
        }

        private bool CheckForWeedsInSprayPath() { 
            if (moldManager == null)
            {
                moldManager = FindObjectOfType<MoldSpreadManager>();
			}
			if (moldManager == null)
			{
				return false;
			}
			Vector3 nearPos = transform.position;
			float dist = UnityEngine.Random.Range(0f, Distance / 2f);
			Vector3 finalPos = transform.position + UnityEngine.Random.onUnitSphere * dist;
			// Get random NavMesh position within sphere radius
			if (NavMesh.SamplePosition(finalPos, out NavMeshHit hit, 30f, NavMesh.AllAreas))
			{
				nearPos = hit.position;
			}

            // The returned count tells how many leading entries of moldPositions are hits. A count
            // of zero leaves killingWeed unchanged.
            int moldCount = moldManager.GetAllMoldPositionsInRadius(nearPos, Distance, true);
			if (moldCount > 0)
			{
				float nearestDistance = 2000;
				int nearestMoldIndex = 0;
				for (int k = 0; k < moldCount; k++)
				{
					float thisDist = (nearPos - moldManager.grassInstancer.batchedPositions[moldManager.moldPositions[k]]).magnitude;
					if (thisDist < nearestDistance)
					{
						nearestDistance = thisDist;
						nearestMoldIndex = k;
					}
				}
                // Converts the flat batchedPositions index into (batch, index within batch).
                killingWeed = moldManager.grassInstancer.GetWeedPositionInMatrixList(moldManager.moldPositions[nearestMoldIndex]);
                SyncKillingWeedRpc(killingWeed.Item1, killingWeed.Item2);
                return true;
            }
            return false;
        }


		/// <summary>
		/// Receivers overwrite their current target with the sender's choice.
		/// </summary>
		[Rpc(SendTo.NotMe)]
		public void SyncKillingCadaverPlantRpc(int batchNum, int positionIndex, int plantType)
		{
			killingCadaverPlant = (batchNum, positionIndex, plantType);
		}

		[Rpc(SendTo.NotMe)]
		public void SyncKillingWeedRpc(int batchNum, int positionIndex)
		{
			killingWeed = (batchNum, positionIndex);
		}
	}
}
