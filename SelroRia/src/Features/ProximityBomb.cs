/*
 * Proximity bomb driven by the server. Players entering its trigger raise a count, and while any
 * are inside, a timer climbs toward ExplodeTime; otherwise it drains back. Once full, it explodes
 * a single time, telling clients to play sounds, hide renderers and fire ExplodeEvent, and it
 * lowers MegaBomb's charge. Blinks speed up as the timer fills and are sent to every client as a
 * light and sound pulse.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

internal class ProximityBomb : NetworkBehaviour
{
    public CoreHeaterBomb MegaBomb;
    public UnityEvent ExplodeEvent;

    public float ExplodeTime;

    //light
    public MeshRenderer LightRenderer;
    public Material LightOnMaterial;
    public Material LightOffMaterial;
    public Light Light;

    public List<MeshRenderer> DisableRenderers;

    public float BlinkIntervalMin = 0.2f;
    public float BlinkIntervalMax = 10;

    //audio
    public AudioSource BlinkSfx;
    public AudioSource BlinkFarSfx;

    public AudioClip BlinkClip;
    public AudioClip BlinkFarClip;
    public AudioClip ExplosionClip;
    public AudioClip ExplosionFarClip;
    
    /// <summary>
    /// Counts Player-tagged colliders inside the trigger; only the server updates it.
    /// </summary>
    int PlayersNear;
    bool Exploded;

    float ExplodeTimer;
    float BlinkTimer;

    public bool PlayBlinkFarClip;

    public AnimationCurve IntervalCurve;

    private void OnTriggerEnter(Collider other)
    {
        if (IsServer && other.tag == "Player")
        {
            PlayersNear++;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (IsServer && other.tag == "Player")
        {
            PlayersNear--;
        }
    }

    private void Update()
    {
        if (!IsServer) return;

        // After the explosion the method returns here, so the timer and blinking stop for good.
        if (Exploded) return;

        if (PlayersNear > 0)
        {
            if (ExplodeTimer < ExplodeTime)
            {
                ExplodeTimer += Time.deltaTime;
            }
            else
            {
                Exploded = true;
                ExplodeBombClientRpc();

                MegaBomb?.DecreaseCharge();
            }
        }
        else
        {
            if (ExplodeTimer > 0) 
            {
                // Can dip just below zero on the last frame; the clamp below keeps the fraction at
                // 0.
                ExplodeTimer -= Time.deltaTime; 
            }
        }

        // The fill fraction picks the blink gap through IntervalCurve: 0 gives BlinkIntervalMax
        // and 1 gives BlinkIntervalMin; with a linear curve at half fill and the default limits,
        // the gap is 5.1 seconds.
        float t = Mathf.Clamp01(ExplodeTimer / ExplodeTime);
        float curvedT = IntervalCurve.Evaluate(t);

        float interval = Mathf.Lerp(BlinkIntervalMax, BlinkIntervalMin, curvedT);

        if (BlinkTimer < interval)
        {
            BlinkTimer += Time.deltaTime;
        }
        else
        {
            BlinkTimer = 0;

            BlinkLightClientRpc();
        }
    }

    [ClientRpc]
    private void ExplodeBombClientRpc()
    {
        BlinkSfx.PlayOneShot(ExplosionClip);
        BlinkFarSfx.PlayOneShot(ExplosionFarClip);

        foreach (MeshRenderer renderer in DisableRenderers)
        {
            renderer.enabled = false;
        }

        ExplodeEvent.Invoke();
    }

    [ClientRpc]
    private void BlinkLightClientRpc()
    {
        StartCoroutine(BlinkCoroutine());
    }

    private IEnumerator BlinkCoroutine()
    {
        if (PlayBlinkFarClip) BlinkFarSfx.PlayOneShot(BlinkFarClip);
        BlinkSfx.PlayOneShot(BlinkClip);

        Light.enabled = true;
        LightRenderer.material = LightOnMaterial;

        // Keeps the light on for a tenth of a second per blink.
        yield return new WaitForSeconds(0.1f);

        Light.enabled = false;
        LightRenderer.material = LightOffMaterial;
    }
}
