/*
 * Runs a countdown bomb: once a charge is removed, the server flashes it at an interval that
 * shrinks as charges drop and detonates when none remain. Each server decision reaches clients as
 * a ClientRpc that starts a coroutine for light, sound, particles and events; the explosion also
 * hides the bomb and kills the local player on every client.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
namespace SelroRia.Features
{
    internal class CoreHeaterBomb : NetworkBehaviour
    {
        #region
        public float Charges = 5;
        /// <summary>
        /// Charges as set in the Inspector at Awake; Update stays idle while Charges still equals
        /// it.
        /// </summary>
        private float MaxCharges;

        public float FlashIntervalMax = 30;
        public float FlashIntervalMin = 2;



        public AudioSource OutsideAudio;
        public AudioSource InsideAudio;
        public AudioClip OutsideBleep;
        public AudioClip InsideBleep;

        public List<AudioClip> BombGroan;
        public List<AudioClip> BombGroanInside;

        public AudioClip BombExplode;
        public AudioClip BombExplodeInside;

        public List<MeshRenderer> Meshes;
        public Light FlashLight;

        public UnityEvent ExplodeEvent;
        public UnityEvent FlashEvent;
        public UnityEvent BombWakeEvent;

        public ParticleSystem BombQuakeParticle;

        public MeshRenderer LightMesh;
        public Material LightOffMat;
        public Material LightOnMat;




        private float FlashTimer = 0;

        private bool Exploded = false;
		#endregion
		private void Awake()
        {
            MaxCharges = Charges;
        }

        private void Update()
        {
            if (!IsServer) return;
            if (Charges == MaxCharges || Exploded) return;
            // Example with 5 max charges: 3 left gives 0.6, so Lerp(2, 30, 0.6) flashes every 18.8
            // s; 0 left gives 2 s before the explosion.
            float chargeFraction = (1f / MaxCharges) * Charges;

            float flashInterval = Mathf.Lerp(FlashIntervalMin, FlashIntervalMax, chargeFraction);
            // Overrides the Lerp, which for 1 of 5 charges would give 7.6 s.
            if (Charges == 1)
            {
                flashInterval = 2;
            }
            if (FlashTimer < flashInterval)
            {
                FlashTimer += Time.deltaTime;
            }
            else
            {
                FlashTimer = 0;
                // Zero or fewer charges detonate instead of flashing; Exploded keeps the
                // detonation from repeating.
                if (Charges > 0)
                {
                    BombFlashClientRpc();
                }
                else
                {
                    Exploded = true;
                    BombExplodeClientRpc();
                }

            }
        }


        /// <summary>
        /// The first call moves Charges off MaxCharges, which starts Update's flash timer; the wake
        /// effects play on all clients.
        /// </summary>
        public void DecreaseCharge()
        {
            Charges--;
            BombChargeDecreaseEffectsClientRpc();
        }


        [ClientRpc]
        void BombExplodeClientRpc()
        {
            StartCoroutine(ExplodeBombCoroutine());
        }

        [ClientRpc]
        void BombFlashClientRpc()
        {
            StartCoroutine(BombFlashEffectCoroutine());
        }
        
        [ClientRpc]
        void BombChargeDecreaseEffectsClientRpc()
        {
            StartCoroutine(DecreaseEffectsCoroutine());
        }

		#region
        IEnumerator DecreaseEffectsCoroutine()
        {
            yield return new WaitForSeconds(2f);
            BombWakeEvent.Invoke();
            yield return new WaitForSeconds(0.3f);
            // One index picks from both groan lists, so BombGroanInside needs at least as many
            // clips as BombGroan, paired by position.
            int groanIndex = Random.Range(0, BombGroan.Count);
            OutsideAudio.PlayOneShot(BombGroan[groanIndex]);
            InsideAudio.PlayOneShot(BombGroanInside[groanIndex]);
            
            BombQuakeParticle.Play();
            yield break;
        }



        IEnumerator BombFlashEffectCoroutine()
        {
            FlashEvent.Invoke();
            FlashLight.enabled = true;
            OutsideAudio.PlayOneShot(OutsideBleep);
            InsideAudio.PlayOneShot(InsideBleep);
            // Slot 1 is the light, as in the explosion below.
            Material[] lightMaterials = LightMesh.materials;
            // Renderer.materials hands back a copy of the array, so the edited array must be
            // assigned back for the change to show.
            lightMaterials[1] = LightOnMat;
            LightMesh.materials = lightMaterials;
            yield return new WaitForSeconds(0.5f);
            lightMaterials[1] = LightOffMat;
            LightMesh.materials = lightMaterials;
            FlashLight.enabled = false;

            yield break;
        }


        IEnumerator ExplodeBombCoroutine()
        {
            FlashEvent.Invoke();
            FlashLight.enabled = true;
            OutsideAudio.PlayOneShot(OutsideBleep);
            InsideAudio.PlayOneShot(InsideBleep);
            Material[] lightMaterials = LightMesh.materials;
            lightMaterials[1] = LightOnMat;
            LightMesh.materials = lightMaterials;
            // The light stays on through the 8 s warning before the blast.
            yield return new WaitForSeconds(8f);

            ExplodeEvent.Invoke();
            FlashLight.enabled = false;

            OutsideAudio.PlayOneShot(BombExplode);
            InsideAudio.PlayOneShot(BombExplodeInside);
            foreach (MeshRenderer mesh in Meshes)
            {
                mesh.enabled = false;
            }
            yield return new WaitForSeconds(0.5f);
            // Runs on every client, so each kills its own local player half a second after the
            // blast.
            GameNetworkManager.Instance.localPlayerController.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast, 6);
            HUDManager.Instance.flashFilter = 2f;
            bool dying = true;
            // Every second after that, the local player is killed again if found alive.
            while (dying)
            {
                yield return new WaitForSeconds(1f);
                if (!GameNetworkManager.Instance.localPlayerController.isPlayerDead)
                    GameNetworkManager.Instance.localPlayerController.KillPlayer(Vector3.zero, true, CauseOfDeath.Blast, 6);
            }
            #endregion
            yield break;
        }
    }
}
