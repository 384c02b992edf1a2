/*
 * Handles one lever in a sequence. A pull is forwarded to the server, which accepts it once until
 * reset, reports SequenceId to the controller, then tells every client to lock and animate the
 * lever. ResetLever, SetLeverEnabled and CompleteLever only act locally; of these, only ResetLever
 * clears Flipped, and it does so only on the server.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;

internal class SequenceLever : NetworkBehaviour
{
    public SequenceLeversController SequenceLeversController;
    public Animator Animator;
    public InteractTrigger InteractTrigger;
    public AudioSource AudioSource;
    public AudioClip PullLeverClip;
    public AudioClip LeverLowerClip;

    public bool Flipped = false;
    public int SequenceId = 0;

    public void FlipSequenceLever()
    {
        FlipSequenceLeverServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    private void FlipSequenceLeverServerRpc()
    {
        // Flipped blocks repeat pulls, so the controller gets each id at most once per reset.
        if (!Flipped)
        {
            Flipped = true;
            SequenceLeversController.AddToSequence(SequenceId);
            FlipSequenceLeverClientRpc();
        }
    }

    [ClientRpc]
    private void FlipSequenceLeverClientRpc()
    {
        InteractTrigger.interactable = false;
        Animator.SetBool("pulled", true);
        AudioSource.PlayOneShot(PullLeverClip);
    }

    public void ResetLever()
    {
        InteractTrigger.interactable = true;
        // The lowering sound plays only if the lever was actually pulled.
        if (Animator.GetBool("pulled")) AudioSource.PlayOneShot(LeverLowerClip);
        Animator.SetBool("pulled", false);
        if (IsServer)
        {
            Flipped = false;
        }
    }

    public void SetLeverEnabled()
    {
        InteractTrigger.interactable = true;
        Animator.SetTrigger("enable");
    }

    public void CompleteLever()
    {
        InteractTrigger.interactable = false;
        Animator.SetBool("pulled", true);
        Animator.SetTrigger("complete");
    }
}
