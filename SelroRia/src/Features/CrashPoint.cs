/*
 * Decides per spawn whether a research ship or scrap piece appears already crashed, or crashes
 * live partway through the day. Every peer reports its spawn to the server. The server waits for
 * all connected players plus one second, or at most 12 seconds, and then reads the save. A crash
 * stored in the save is shown at once. Otherwise the server picks an impact time as a fraction of
 * the day, and when the day passes it, Update saves the crash and tells clients.
 */
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace SelroRia.Features
{
    internal class CrashPoint : NetworkBehaviour
    {
        private int ResearchShipState = 0;
        private bool ShipCrashed;
        private bool ScrapCrashed;
        public bool IsResearchShip;
        public bool IsResearchScrap;
        public int CrashShipId = 0;
        private bool HasCrashed;
        private bool WillCrash;

        public float RandomImpactTime = 1f;

        public UnityEvent PreCrashEventShip;
        public UnityEvent PreCrashEventScrap;
        public UnityEvent CrashEvent;

        public GameObject DisableObject;

        private int PlayersLoaded;
        private bool HasInitialised;

        public override void OnNetworkSpawn()
        {
            // Hidden until a saved crash is replayed in CrashEventClientRpc.
            DisableObject.SetActive(false);
            base.OnNetworkSpawn();
            // Sent before the IsServer check, so the host counts itself too.
            NotifyServerRpc();

            if (!IsServer)
                return;

            // The two coroutines race. Whichever ends first runs InitialiseEvent, and
            // HasInitialised turns the second call into a no-op.
            StartCoroutine(WaitForPlayersCoroutine());
            StartCoroutine(ExtraWaitCoroutine());
        }

        private System.Collections.IEnumerator WaitForPlayersCoroutine()
        {
            while (PlayersLoaded < GameNetworkManager.Instance.connectedPlayers)
            {
                yield return null;
            }

            yield return new WaitForSeconds(1f);

            InitialiseEvent();
        }

        private System.Collections.IEnumerator ExtraWaitCoroutine()
        {
            yield return new WaitForSeconds(12f);

            InitialiseEvent();
        }

        [ServerRpc(RequireOwnership = false)]
        private void NotifyServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsServer) { PlayersLoaded++; }
        }

        private void InitialiseEvent()
        {
            if (HasInitialised)
                return;

            HasInitialised = true;

            

            ResearchShipState = SelroRiaPlugin.CurrentSave.GetShipState();
            ShipCrashed = SelroRiaPlugin.CurrentSave.GetShipCrashed();
            ScrapCrashed = SelroRiaPlugin.CurrentSave.GetScrapCrashedState(CrashShipId);

            // Default impact falls between 10% and 50% of the day; the uncrashed ship case below
            // overrides it to 55%.
            RandomImpactTime = UnityEngine.Random.Range(0.1f, 0.5f);

            if (IsResearchShip && ResearchShipState == SelroRia.ResearchShipState.Broken)
            {
                if (ShipCrashed)
                {
                    CrashEventClientRpc(0);
                }
                else
                {
                    RandomImpactTime = 0.55f;
                    WillCrash = true;
                }
            }

            if (IsResearchScrap && ResearchShipState == 1)
            {
                // Gives scrap not yet crashed about an even chance of crashing later this day.
                bool PotentialSpawn = UnityEngine.Random.Range(0f, 1f) > 0.5f;

                if (ScrapCrashed)
                {
                    CrashEventClientRpc(1);
                }
                else
                {
                    if (PotentialSpawn)
                        WillCrash = true;
                }
            }
        }

        private void Update()
        {
            if (!IsServer || !WillCrash) return;
            // Fraction of the day elapsed; for example, 0.3 passes an impact time of 0.25.
            float CurrentTime = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;
            // HasCrashed is set and the save updated before the RPC, so only one crash fires and
            // later frames skip both blocks.
            if (!HasCrashed && CurrentTime > RandomImpactTime && IsResearchScrap)
            {
                HasCrashed = true;
                SelroRiaPlugin.CurrentSave.SetScrapCrashed(CrashShipId);
                CrashEventClientRpc(2);
            }
            if (!HasCrashed && CurrentTime > RandomImpactTime && IsResearchShip)
            {
                HasCrashed = true;
                SelroRiaPlugin.CurrentSave.SetShipCrashed(true);
                CrashEventClientRpc(2);
            }
        }

        [ClientRpc]
        private void CrashEventClientRpc(int crashType)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsClient)
            {
                // Cases 0 and 1 replay a crash read from the save and show DisableObject; case 2
                // is the live impact and only invokes CrashEvent.
                switch (crashType)
                {
                    case 0:
                        PreCrashEventShip.Invoke();
                        DisableObject.SetActive(true);
                        break;

                    case 1:
                        PreCrashEventScrap.Invoke();
                        DisableObject.SetActive(true);
                        break;

                    case 2:
                        CrashEvent.Invoke();
                        break;
                }
            }
        }
    }
}
