/*
 * A networked cluster of spike transforms reacts to players. When the server sees a player enter
 * the trigger, it applies a cooldown and tells every client to wiggle the spikes and play a notice
 * sound. SpikesAttackServerRpc can be called by any client and has no cooldown; it makes every
 * client scale each spike up and then shake it. WiggleSpikesCoroutine starts one effect coroutine
 * per spike with a small random stagger, and each effect writes the spike's local rotation
 * directly, plus its scale for attacks.
 */
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class MoldSpikes : NetworkBehaviour
    {
        /// <summary>
        /// Cooldown in seconds after a notice. Update counts CurrentDelayTime down on every
        /// instance, but only the server reads it.
        /// </summary>
        public float DelayTime = 5f;
        private float CurrentDelayTime = 0f;

        public AudioSource MoldAudio;

        public List<AudioClip> MoldNotice;
        public AudioClip MoldAttack;

        public List<Transform> SpikeTransforms;

        public AnimationCurve SpikeCurve;
        public AnimationCurve SpikeAttackScaleCurve;
        public AnimationCurve SpikeAttackCurve;

        private void OnTriggerEnter(Collider other)
        {
            // Only the server reacts to the trigger, so each entry sends one notice RPC rather
            // than one per client.
            if (IsServer)
                if (other.tag == "Player")
                {
                    SpikesNoticeServerRpc();
                }
        }

        void Update()
        {
            if (CurrentDelayTime > 0)
            {
                CurrentDelayTime -= Time.deltaTime;
            }
        }

        [ServerRpc]
        public void SpikesNoticeServerRpc()
        {
            // Entries during the cooldown are ignored: with the 5 s default, entries at 0 s and 3
            // s give one notice, while entries at 0 s and 6 s give two.
            if (CurrentDelayTime <= 0)
            {
                CurrentDelayTime = DelayTime;
                SpikesNoticeClientRpc();
            }
        }
        /// <summary>
        /// No ownership is required and no cooldown applies, so every call replays the attack on
        /// all clients.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void SpikesAttackServerRpc()
        {
            SpikesAttackClientRpc();
        }

        [ClientRpc]
        void SpikesNoticeClientRpc()
        {
            StartCoroutine(WiggleSpikesCoroutine(false));
            int clipIndex = Random.Range(0, MoldNotice.Count);
            MoldAudio.PlayOneShot(MoldNotice[clipIndex]);
        }
        [ClientRpc]
        void SpikesAttackClientRpc()
        {
            StartCoroutine(WiggleSpikesCoroutine(true));
            MoldAudio.PlayOneShot(MoldAttack);
        }

        IEnumerator WiggleSpikesCoroutine(bool attack)
        {
            foreach (Transform spike in SpikeTransforms)
            {
                if (attack)
                    StartCoroutine(SpikeAttackEffectCoroutine(spike));
                else
                    StartCoroutine(SpikeWiggleEffectCoroutine(spike));
                // A 1 to 30 ms gap between spikes keeps them from moving in lockstep.
                yield return new WaitForSeconds(Random.Range(0.001f, 0.03f));
            }
        }

        /// <summary>
        /// The parameter is the spike being animated, not this component's own transform.
        /// </summary>
        IEnumerator SpikeAttackEffectCoroutine(Transform transform)
        {
            float time = 0;
            float spikeAttackTime = 0f;
            float SpikeAttackDuration = 0.4f;
            float SpikeAngleChange = 0.03f;
            float SpikeAngleChangeTime = 0;
            float senseTime = 1.2f;
            float spikeXRot = 0;
            float spikeZRot = 0;
            float randX = 0;
            float randZ = 0;

            while (spikeAttackTime < SpikeAttackDuration)
            {
                spikeAttackTime += Time.deltaTime;
                float scaleLevel = SpikeAttackScaleCurve.Evaluate(spikeAttackTime / SpikeAttackDuration);
                // The curve value maps to a uniform scale, so 0 keeps 1 and 1 gives 3.5; after the
                // loop the spike keeps the scale from the last frame.
                float scaleIncrease = 1f + (scaleLevel * 2.5f);
                Vector3 newScale = new(scaleIncrease, scaleIncrease, scaleIncrease);
                transform.localScale = newScale;
                yield return 0;
            }

            while (time < senseTime)
            {
                time += Time.deltaTime;
                float effectLevel = SpikeAttackCurve.Evaluate(time / senseTime);

                // A new target angle is picked about every 0.03 s, and between picks the rotation
                // eases toward the current target.
                if (SpikeAngleChangeTime < SpikeAngleChange)
                {
                    SpikeAngleChangeTime += Time.deltaTime;
                }
                else
                {
                    // Each axis gets plus or minus twice the curve value in degrees, so a curve
                    // value of 0.5 gives ±1.
                    float maxRandRange = 2 * effectLevel;
                    randX = Random.value < 0.5f ? -maxRandRange : maxRandRange;
                    randZ = Random.value < 0.5f ? -maxRandRange : maxRandRange;
                    SpikeAngleChangeTime = 0;
                }

                // A factor of deltaTime*24 closes about 40% of the gap per frame at 60 fps.
                spikeXRot = Mathf.LerpAngle(spikeXRot, randX, Time.deltaTime * 24);
                spikeZRot = Mathf.LerpAngle(spikeZRot, randZ, Time.deltaTime * 24);
                // Y is written as 0 every frame, which replaces any local yaw the spike had.
                transform.localRotation = Quaternion.Euler(spikeXRot, 0, spikeZRot);

                yield return 0;
            }
        }

        /// <summary>
        /// This is the same shake as the attack's second phase, driven by SpikeCurve and without
        /// any scaling.
        /// </summary>
        IEnumerator SpikeWiggleEffectCoroutine(Transform transform)
        {
            float time = 0;
            float spikeAngleChange = 0.03f;
            float SpikeAngleChangeTime = 0;
            float senseTime = 1.2f;
            float spikeXRot = 0;
            float spikeZRot = 0;
            float randX = 0;
            float randZ = 0;
            while (time < senseTime)
            {
                time += Time.deltaTime;
                float effectLevel = SpikeCurve.Evaluate(time / senseTime);

                if (SpikeAngleChangeTime < spikeAngleChange)
                {
                    SpikeAngleChangeTime += Time.deltaTime;
                }
                else
                {
                    float maxRandRange = 2 * effectLevel;
                    randX = Random.value < 0.5f ? -maxRandRange : maxRandRange;
                    randZ = Random.value < 0.5f ? -maxRandRange : maxRandRange;
                    SpikeAngleChangeTime = 0;
                }

                spikeXRot = Mathf.LerpAngle(spikeXRot, randX, Time.deltaTime * 24);
                spikeZRot = Mathf.LerpAngle(spikeZRot, randZ, Time.deltaTime * 24);
                transform.localRotation = Quaternion.Euler(spikeXRot, 0, spikeZRot);

                yield return 0;
            }
        }
    }
}
