using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using static UnityEngine.Random;

namespace SelroRia.Features
{
    /// <summary>
    /// Local painting that counts noise and asks its controller, by ID, to broadcast an attack.
    /// </summary>
    internal class LassomanPainting : MonoBehaviour
    {
        // External Classes
        public LassomanPaintingController Controller;

        // Lasso Painting Trigger Items
        public Animator LassoPaintingAnimator;
        public AudioSource LassoPaintingSfx;

        // I hate using names to seperate audioclips, but this would quicker to do it this way.
        public AudioClip LassoAppearClip;
        public AudioClip LassoAttackClip;

        // Custom components to make the paintings transition properly
        public VanishEffect PaintingStage1;
        public VanishEffect PaintingStage2;
        public VanishEffect PaintingStage3;

        // Painting class vars
        public int ID; // Difference between the class and the controller
        public int NoiseHeard = 0;
        /// <summary>
        /// Each IncreaseNoiseHeard call adds one, so the attack starts on the 39th call after
        /// hearing begins: 38 to reach the threshold, then one more.
        /// </summary>
        public int NoiseThreshold = 38; // hardcoded (time it takes to player length - start sfx)
        public bool IsPaintingActive = false;
        public bool CanPaintingHear = false;
        public bool IsAttacking = false;
        private Coroutine AppearCoroutine;

        public void MakePaintingActive()
        {
            // Coroutine to do the fading effects
            AppearCoroutine = StartCoroutine(PaintingAppearEffectCoroutine());
            // Set at once, but hearing starts only after the eight-second appear sequence sets
            // CanPaintingHear.
            IsPaintingActive = true;
        }

        public void MakePaintingInactive()
        {
            StopCoroutine(AppearCoroutine);
            PaintingStage3.MakeVisible();

            CanPaintingHear = false;
            IsPaintingActive = false;
        }

        // Stagger appearing events
        // Note: We can do the other normally since Stage1 is already invisible and Stage3 was visible (also, cause the animation takes time)
        private IEnumerator PaintingAppearEffectCoroutine()
        {
            PaintingStage1.MakeInvisible();
            yield return new WaitForSeconds(4f);
            PaintingStage2.MakeInvisible();
            yield return new WaitForSeconds(4f);

            PaintingStage1.MakeVisible();
            PaintingStage2.MakeVisible();
            PaintingStage3.MakeInvisible();

            LassoPaintingSfx.PlayOneShot(LassoAppearClip);

            CanPaintingHear = true;
        }

        // Most of it is visual anyway, so the loud noises don't really need to be incredibly technical
        public void IncreaseNoiseHeard()
        {
            if (CanPaintingHear && IsPaintingActive)
                if (NoiseHeard < NoiseThreshold)
                {
                    // Why is this threshold based...? Because of the starting audio
                    // Honestly, makes it interesting for the player to find the starting noise
                    // They won't recognize what is happening until the painting actually jumps, which could be handy
                    NoiseHeard++;
                }
                else
                {
                    // IsAttacking blocks repeat attack requests while the 15-second sequence runs.
                    if (!IsAttacking)
                    {
                        IsAttacking = true;
                        // Only asks the server; the animation itself runs when
                        // DoPaintingAttackSequence is called.
                        PaintingAttack();
                    }   
                }
        }

        // Function that rekindles the chasing effect
        public void DoPaintingAttackSequence()
        {
            StartCoroutine(PaintingAttackSequence());
        }

        // Handles the attacking and such
        private IEnumerator PaintingAttackSequence()
        {
            LassoPaintingSfx.PlayOneShot(LassoAttackClip);

            LassoPaintingAnimator.SetTrigger("attack");
            yield return new WaitForSeconds(15f);

            // Hearing stays enabled, but a new MakePaintingActive call is needed before noise
            // counts again.
            IsPaintingActive = false;
            PaintingStage3.MakeVisible();
            IsAttacking = false;

            // This is mostly cause the painting takes a long time to jump and is probably one of the bigger causes to not seeding the loud noises absolutely correctly
            NoiseHeard = 0;
        }

        // Server instance to make sure everyone sees the painting attacking
        public void PaintingAttack()
        {
            Controller.PaintingAttackServerRpc(ID);
        }

        // Supported solution for hearing noises
        private void OnTriggerEnter(Collider other)
        {
            // Any collider tagged Player pings the controller with this painting's ID.
            if(other.tag == "Player")
            {
                Controller.TryPingPainting(ID);
            }
        }
    }
}
