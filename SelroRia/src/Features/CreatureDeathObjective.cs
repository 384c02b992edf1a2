/*
 * When CreatureDeath is called on the server, it reports the configured objective name to the
 * optional objective controller as completed.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class CreatureDeathObjective : NetworkBehaviour
    {
        private OptionalObjectiveController Controller;
        public string ObjectiveName;

        public void CreatureDeath()
        {
            if (IsServer)
            {
                // Looked up again on each call, and only on the server.
                Controller = UnityEngine.Object.FindFirstObjectByType<OptionalObjectiveController>();
                Controller.ReceiveObjectiveCompletion(ObjectiveName);
            }
        }
    }
}
