using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;

internal class SafetyWire : NetworkBehaviour
{
    public SafetyPanelPuzzle
        Controller; // How the wire performs back to the controller without being reliant to strings or something stupid. Get's set by the main script anyway as i dunno how to do it otherwise

    [Header("References")] public Renderer WireRenderer;

    public Renderer CutWireRenderer;
    public InteractTrigger InteractTrigger;
    public AudioSource AudioSource;

    [Header("Settings")] public AudioClip CutwireClip;

    public AudioClip ElectrocutePlayerClip;
    public ParticleSystem ParticleSystem;
    public bool IsSafety;
    public bool isCut;

    /// <summary>
    /// IsSafety here is the client's copy, set by SetSafetyWiresClientRpc.
    /// </summary>
    public void CutWire(PlayerControllerB player)
    {
        CutWireServerRpc();
        // The cut was sent, if you weren't supposed to clip this then you are getting electrocuted
        if (!IsSafety)
        {
            // Damage is applied locally on the cutting client, right after the RPC is sent,
            // without waiting for the server.
            player.DamagePlayer(100, true, true, CauseOfDeath.Electrocution, 3);
        }
    }

    /// <summary>
    /// Any client may cut a wire, so ownership is not required.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void CutWireServerRpc()
    {
        isCut = true;
        CutWireClientRpc();

        // Controller is set only after the five second delay; a cut before that would hit null.
        if (IsSafety) Controller.CheckWiresCut();
    }

    [ClientRpc]
    private void CutWireClientRpc()
    {
        WireRenderer.enabled = false;
        CutWireRenderer.enabled = true;
        InteractTrigger.interactable = false;
        if (IsSafety)
        {
            AudioSource.PlayOneShot(CutwireClip);
        }
        else
        {
            AudioSource.PlayOneShot(ElectrocutePlayerClip);
            ParticleSystem.Play();
        }
    }
}
