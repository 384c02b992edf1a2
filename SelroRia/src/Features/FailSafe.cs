/*
 * Any client can ask the server to add this object's MoonScene to the current save's moon list,
 * through TryAddMoonToList.
 */
using Unity.Netcode;

namespace SelroRia.Features
{
    internal class FailSafe : NetworkBehaviour
    {
        public string MoonScene;

        public void AddMoonToFailsafe()
        {
            AddMoonToFailsafeServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void AddMoonToFailsafeServerRpc()
        {
            SelroRiaPlugin.CurrentSave.TryAddMoonToList(MoonScene);
        }
    }
}
