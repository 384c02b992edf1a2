/*
 * Lets any player who uses the disc unhide and unlock every moon in the save's visited list for
 * all clients, through one shared ExtendedLevelLocker. The player-facing method asks the server to
 * act, and the server reads the save's visited moons and ship state, then sends one client call
 * per moon. Each networked method both sends and runs. Called directly, it sends its message and
 * returns. The static handlers call it again with the execution stage set, so the body runs on the
 * receiving side.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using JLL.Components;

namespace SelroRia.Items
{
    internal class FailsafeFloppyDisc : GrabbableObject
    {

        public ExtendedLevelLocker LevelLocker;


        public void FailsafeDiscUsed() //player uses the item
        {
            // Only sends the request; all unlocking happens once the server's copy of the method
            // runs.
            UseFailSafeServerRpc();
        } // client user tries to unlock a moon

        [ServerRpc(RequireOwnership = false)]
        private void UseFailSafeServerRpc() // server relay the unlock
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;

            // A direct call from a client or host sends an empty request; on a host it then
            // returns at the next check and runs only when the handler invokes it.
            if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
            {
                var writer = __beginSendServerRpc(3844853926u, default, RpcDelivery.Reliable);
                __endSendServerRpc(ref writer, 3844853926u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost)) return;

            __rpc_exec_stage = __RpcExecStage.None;

            // The loop walks a new local list filled from the save's visited moons.
            List<string> moonsToUnlock = new List<string>();
            moonsToUnlock.AddRange(SelroRiaPlugin.CurrentSave.GetVisitedMoonsList());

            bool shipCrashed = SelroRiaPlugin.CurrentSave.GetShipState() == ResearchShipState.Broken;

            foreach (string moon in moonsToUnlock)
            {
                // Unless the ship state is Broken, ResearcherScene is skipped; e.g. visited [A,
                // ResearcherScene] with an intact ship sends only A.
                if (moon == "ResearcherScene" && shipCrashed == false)
                {
                     continue;    // keeps the Researcher Scene locked if the ship has not crashed
                }
                UnlockFailsafeMoonsClientRpc(moon);
            }

        }
        [ClientRpc]
        private void UnlockFailsafeMoonsClientRpc(string moon) // server relays the unlock among clients
        {

            if (NetworkManager == null || !NetworkManager.IsListening) return;

            // The server writes a presence flag before the string, so a null moon arrives as null;
            // the handler reads them back in the same order.
            if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
            {
                var writer = __beginSendClientRpc(1801758241u, default, RpcDelivery.Reliable);
                bool hasMoon = (object)moon != null;
                writer.WriteValueSafe(in hasMoon, default);
                if (hasMoon)
                    writer.WriteValueSafe(moon, false);
                __endSendClientRpc(ref writer, 1801758241u, default, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost)) return;

            __rpc_exec_stage = __RpcExecStage.None;

            // The single locker is pointed at each moon in turn by setting sceneName before the
            // unhide and unlock calls.
            LevelLocker.sceneName = moon;
            LevelLocker.SetLevelHidden(false);
            LevelLocker.SetLevelLocked(false);
            SelroRiaPlugin.TheWhispers.LogDebug("Failsafe moon unlocked : " + moon);
        }

        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }
        protected override void __initializeRpcs()
        {
            // Each id here must match the id used when that method sends, or incoming messages
            // reach no handler.
            __registerRpc(3844853926u, __rpc_handler_3844853926, "UseFailSafeServerRpc");

            __registerRpc(1801758241u, __rpc_handler_1801758241, "UnlockFailsafeMoonsClientRpc");

            base.__initializeRpcs();
        }
        private static void __rpc_handler_3844853926(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            if (target.NetworkManager == null || !target.NetworkManager.IsListening) return;
            
            // Setting the stage to Server makes the method skip sending and run its body; it is
            // reset to None afterwards.
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((FailsafeFloppyDisc)target).UseFailSafeServerRpc();
            target.__rpc_exec_stage = __RpcExecStage.None;
        } // server receives from client

        private static void __rpc_handler_1801758241(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            if (target.NetworkManager == null || !target.NetworkManager.IsListening) return;

            // Must mirror the write order in UnlockFailsafeMoonsClientRpc: bool first, then the
            // string only if present.
            reader.ReadValueSafe(out bool hasMoon, default);
            string moon = null;
            if (hasMoon)
                reader.ReadValueSafe(out moon, false);

            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((FailsafeFloppyDisc)target).UnlockFailsafeMoonsClientRpc(moon);
            target.__rpc_exec_stage = __RpcExecStage.None;
        } // client receives from server
        protected override string __getTypeName() => nameof(FailsafeFloppyDisc);


    }
}
