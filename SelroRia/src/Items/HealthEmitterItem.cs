/*
 * Turns a carried spore emitter on and off and, while it runs, heals the local player standing
 * within 3 units. Fuel is counted in seconds on each client separately; when it hits zero, the
 * server also broadcasts DisableEmitterClientRpc to stop sound, particles and animation
 * everywhere. Healing is done per client for its own local player, in pulses of
 * HealthIncreaseAmount every HealthIncreaseImpulseTimer seconds, capped at 100.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Items
{
    internal class HealthEmitterItem : GrabbableObject
    {
        public bool SporeEmitterEnabled = false;
        public bool RunOutOfFuel = false;
        public AudioSource EmitterLoopSfx;
        public AudioSource EmitterSfx;
        public ParticleSystem EmitterParticles;
        public AudioClip EmitterEnabledClip;
        public AudioClip EmitterDisabledClip;
        public Animator EmitterAnimator;

        /// <summary>
        /// Thirty seconds of enabled time; with the defaults that allows about 30 pulses of 5
        /// health for a player who stays in range.
        /// </summary>
        public float SporeEmitterFuel = 30f;
        public int HealthIncreaseAmount = 5;
        public float HealthIncreaseImpulseTimer = 1f;
        float HealthIncreaseImpulseTime = 0f;
        public bool IsDiy = false;
        /// <summary>
        /// Set on the first enable of a DIY emitter, after which EnableEmitter refuses to turn it
        /// on again.
        /// </summary>
        private bool DiyUsed = false;

        public override void Start()
        {
            base.Start();
        }

        public override void Update()
        {
            base.Update();

            // Each client sets RunOutOfFuel itself when its own fuel runs out, after which this
            // update does nothing more.
            if (RunOutOfFuel) return;

            if (SporeEmitterEnabled)
            {

                if (SporeEmitterFuel > 0)
                {
                    SporeEmitterFuel -= Time.deltaTime;
                    if (SporeEmitterFuel <= 0)
                    {
                        RunOutOfFuel = true;
                        // Server reference
                        if (base.IsServer)
                        {
                            // Client
                            DisableEmitterClientRpc();
                        }
                    }

                    // Fuel has already been burned above, so the emitter runs down even when
                    // nobody is near.
                    if (GameNetworkManager.Instance.localPlayerController.isPlayerDead)
                        return;

                    // Check distance with player, no effect if too far
                    float distance = Vector3.Distance(GameNetworkManager.Instance.localPlayerController.transform.position, base.transform.position);
                    if (distance > 3f)
                        return;

                    // The timer resets on the frame it reaches the interval, so pulses come
                    // slightly more than one interval apart.
                    if (HealthIncreaseImpulseTime < HealthIncreaseImpulseTimer)
                    {
                        HealthIncreaseImpulseTime += Time.deltaTime;
                    }
                    else
                    {
                        HealthIncreaseImpulseTime = 0f;
                        if (GameNetworkManager.Instance.localPlayerController.health < 100)
                        {
                            if (GameNetworkManager.Instance.localPlayerController.criticallyInjured)
                            {
                                // The check uses health from before this pulse; for example, 18
                                // gains 5 to reach 23, and the injury clears on the next pulse.
                                if (GameNetworkManager.Instance.localPlayerController.health >= 20)
                                {
                                    GameNetworkManager.Instance.localPlayerController.MakeCriticallyInjured(false);
                                }
                                HUDManager.Instance.UpdateHealthUI(GameNetworkManager.Instance.localPlayerController.health, false);
                                HUDManager.Instance.DisplayStatusEffect("Regenerative spores detected!\nCrititcal injury healing!\nBreathe slowly!");
                            }
                            else
                            {
                                HUDManager.Instance.DisplayStatusEffect("Regenerative spores detected!\nBreathe slowly!");
                            }

                            // Mathf.Min caps the gain; for example, 97 plus 5 gives 100.
                            GameNetworkManager.Instance.localPlayerController.health = Mathf.Min(GameNetworkManager.Instance.localPlayerController.health + HealthIncreaseAmount, 100);
                            HUDManager.Instance.SetCracksOnVisor(GameNetworkManager.Instance.localPlayerController.health);
                            HUDManager.Instance.UpdateHealthUI(GameNetworkManager.Instance.localPlayerController.health, false);
                        }
                    }
                }
            }
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        [ClientRpc]
        void DisableEmitterClientRpc()
        {
            NetworkManager networkManager = base.NetworkManager;
            if (networkManager != null && networkManager.IsListening && (networkManager.IsClient || networkManager.IsHost))
            {
                EmitterLoopSfx.Stop();

                // DIY emitters skip the shutdown clip and animator change.
                if (!IsDiy)
                {
                    EmitterSfx.PlayOneShot(EmitterDisabledClip);
                    EmitterAnimator.SetBool("enabled", false);
                }

                EmitterParticles.Stop();
                SporeEmitterEnabled = false;
                RunOutOfFuel = true;
            }
        }

        /// <summary>
        /// Both guards return before anything changes, so a spent emitter ignores every toggle and a
        /// used DIY emitter can only be switched off.
        /// </summary>
        public void EnableEmitter(bool enable)
        {
            // Don't do anything if emitter runs out of fuel
            if (RunOutOfFuel) return;

            // Don't reenable if DIY Emitter has been used once
            if (DiyUsed && enable) return;

            EmitterAnimator.SetBool("enabled", enable);
            SporeEmitterEnabled = enable;

            if (enable)
            {
                // Marking the DIY emitter used on its first enable makes the second guard refuse
                // every later enable.
                if (IsDiy)
                    DiyUsed = true;

                EmitterLoopSfx.Play();
                EmitterSfx.PlayOneShot(EmitterEnabledClip);
                EmitterParticles.Play();
            }
            else
            {
                EmitterLoopSfx.Stop();
                EmitterSfx.PlayOneShot(EmitterDisabledClip);
                EmitterParticles.Stop();
            }
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);

            // The emitter follows used, not buttonDown, so its state tracks the base activation's
            // used flag.
            EnableEmitter(used);
        }

        public override void PocketItem()
        {
            base.PocketItem();

            // Pocketing switches off a running emitter; a DIY emitter stays spent afterward.
            isBeingUsed = false;
            if (SporeEmitterEnabled)
                EnableEmitter(false);
        }
    }
}
