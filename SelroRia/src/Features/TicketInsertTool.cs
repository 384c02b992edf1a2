/*
 * Networks a ticket slot and a TV that reacts to whether every ticket is in. A slot records its
 * TicketID in the save through the server. The server then tells every client to play the insert
 * sound and swap the buttons and ticket model, and on spawn it replays this for slots already
 * saved. The TV asks the server to check all tickets. Clients then play one of two voice lines
 * and, after a delay, break the TV and fire the matching event.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

internal class TicketInsertTool : NetworkBehaviour
{
    public bool IsMachine;
    public int TicketID;

    [Header("Ticket")]
    public AudioSource TicketInsertSfx;
    public InteractTrigger InteractTrigger;
    public GameObject Button1, Button2, Ticket;

    [Header("TV")]
    public InteractTrigger TvTrigger;
    public AudioSource Voice1Sfx, Voice2Sfx;
    public Animator TvAnimator;
    public AudioSource SwitchSfx;
    public float OffDelay1, OffDelay2;
    public UnityEvent TvEvent1, TvEvent2;

    public override void OnNetworkSpawn()
    {
        // Ensure this only happens server-side
        base.OnNetworkSpawn();
        // Machine instances have no saved ticket state, so only server-side slots restore it.
        if (!IsServer || IsMachine) return;
        if (SelroRiaPlugin.CurrentSave.GetTicketInserted(TicketID))
        {
            SetTicketInsertedClientRpc();
        }
    }


    public void InsertTicket()
    {
        SetTicketInsertedServerRpc();
    }

    /// <summary>
    /// RequireOwnership is off, so any client, not just the owner, can insert a ticket.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void SetTicketInsertedServerRpc()
    {
        SelroRiaPlugin.CurrentSave.SetTicketInserted(TicketID);
        SetTicketInsertedClientRpc();
    }

    [ClientRpc]
    void SetTicketInsertedClientRpc()
    {
        TicketInsertSfx.Play();
        InteractTrigger.interactable = false;
        Button1.SetActive(false);
        Button2.SetActive(true);
        Ticket.SetActive(true);
    }

    public void TurnTvOn()
    {
        EnableTvServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    void EnableTvServerRpc()
    {
        // State 0 means all tickets are saved and selects Voice1Sfx, OffDelay1 and TvEvent1. State
        // 1 selects the second set.
        if (SelroRiaPlugin.CurrentSave.CheckAllTickets()) EnableTvClientRpc(0);
        else EnableTvClientRpc(1);

    }

    [ClientRpc]
    void EnableTvClientRpc(int state)
    {
        TvTrigger.interactable = false;
        TvAnimator.SetTrigger("start");
        if (state == 0)
        {
            Voice1Sfx.Play();
            StartCoroutine(TvTurnOffDelayCoroutine(OffDelay1, 0));
        }
        else
        {
            Voice2Sfx.Play();
            StartCoroutine(TvTurnOffDelayCoroutine(OffDelay2, 1));
        }
    }

    public IEnumerator TvTurnOffDelayCoroutine(float delay, int state)
    {

        yield return new WaitForSeconds(delay);
        TvAnimator.SetTrigger("break");
        SwitchSfx.Play();
        switch (state)
        {
            case 0:
                TvEvent1.Invoke(); 
                break;
            default:
                TvEvent2.Invoke();
                break;
        }
    }
}
