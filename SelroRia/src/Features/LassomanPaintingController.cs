/*
 * Coordinates which painting in the scene is active across the network. Five seconds after Awake
 * it gathers every LassomanPainting and gives each its array index as ID and a reference back to
 * this controller. Pings go to the server, which activates the requested painting only when
 * switching is unlocked, the timer has run out and the current painting is not attacking. It then
 * tells every client to deactivate the old painting and activate the new one. An attack pushes the
 * timer further out, and stopping the lasso locks switching for good and turns off the active
 * painting.
 */
using GameNetcodeStuff;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;
internal class LassomanPaintingController : NetworkBehaviour
{
    /// <summary>
    /// Seconds the server waits after a successful switch before it accepts another.
    /// </summary>
    public float SwitchPaintingCooldown = 30f;
    /// <summary>
    /// Counts down only on the server in Update, and a value at or below zero allows a switch.
    /// </summary>
    private float SwitchPaintingTimer = 0f;
    private bool CanSwitchPainting = true;
    private LassomanPainting[] Paintings;
    private LassomanPainting ActivePainting;

    private void Awake()
    {
        StartCoroutine(DelayCoroutine());
    }

    private void Update()
    {
        if (!IsServer) return;
        if (SwitchPaintingTimer > 0f)
        {
            SwitchPaintingTimer -= Time.deltaTime;
        }
    }

    IEnumerator DelayCoroutine()
    {
        // The wait lets the scene's paintings exist before FindObjectsOfType collects them, and on
        // the server the null check drops any ping that arrives earlier.
        yield return new WaitForSeconds(5f);
        InitialisePaintings();
    }

    void InitialisePaintings()
    {
        Paintings = FindObjectsOfType<LassomanPainting>();
        for (int i = 0; i < Paintings.Length; i++)
        {
            Paintings[i].Controller = this;
            // The array index doubles as the ID that the RPCs send, so IDs only match across peers
            // if each peer finds the paintings in the same order.
            Paintings[i].ID = i;
        }
    }

    public void TryPingPainting(int id)
    {
        TryPingPaintingServerRpc(id);
    }

    #region Try Ping Painting
    [ServerRpc(RequireOwnership = false)]
    private void TryPingPaintingServerRpc(int id)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        if (IsServer || IsHost)
        {
            if (!CanSwitchPainting) return;
            if (Paintings == null || id < 0 || id >= Paintings.Length) return;

            int currentID = -1;
            if (ActivePainting != null) currentID = ActivePainting.ID;
            // Pinging the painting that is already active does nothing and leaves the cooldown
            // untouched.
            if (currentID != -1 && currentID == id) return;

            if (SwitchPaintingTimer <= 0f)
            {
                // Switching away from an attacking painting is refused: with the timer at zero and
                // painting 2 attacking, a ping for painting 4 changes nothing.
                if (currentID != -1 && Paintings[currentID].IsAttacking) return;
                ActivePainting = Paintings[id];
                SwitchPaintingTimer = SwitchPaintingCooldown;
                SwitchPaintingClientRpc(id, currentID);
            }
        }
    }

    [ClientRpc] 
    private void SwitchPaintingClientRpc(int id, int prevId)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        if (prevId != -1)
        {
            Paintings[prevId].MakePaintingInactive();
        }
        Paintings[id].MakePaintingActive();
    }
    #endregion

    #region Attack
    [ServerRpc(RequireOwnership = false)]
    public void PaintingAttackServerRpc(int id)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        if (IsServer || IsHost)
        {
            // Adds to whatever time remains instead of resetting it, so an attack 10 seconds after
            // a switch leaves 20 + 30 = 50 seconds before the next switch.
            SwitchPaintingTimer += 30f;
            PaintingAttackClientRpc(id);
        }
    }

    [ClientRpc]
    private void PaintingAttackClientRpc(int id)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        Paintings[id].CanPaintingHear = false;
        Paintings[id].IsAttacking = true;
        Paintings[id].DoPaintingAttackSequence();
    }
    #endregion

    public void StopLasso()
    {
        StopLassoServerRpc();
    }

    #region Stop Lasso
    [ServerRpc(RequireOwnership = false)]
    private void StopLassoServerRpc()
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        if (IsServer || IsHost)
        {
            // Switching is locked first, even with no active painting, so a later ping cannot
            // activate a new one.
            CanSwitchPainting = false;
            if (ActivePainting == null) return;

            int activeId = ActivePainting.ID;
            ActivePainting = null;

            DisablePaintingClientRpc(activeId);
        }
    }

    [ClientRpc]
    private void DisablePaintingClientRpc(int id)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) { return; }
        Paintings[id].MakePaintingInactive();
    }
    #endregion
}
