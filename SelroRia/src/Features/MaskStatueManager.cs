/*
 * Five seconds after Awake, the server picks two different quarter-turn facings, one for the
 * comedy mask and one for the tragedy mask. It sends them to every client, and each client shows
 * them as compass images on the matching plates. On the server, MaskStatue reads the public
 * direction fields as each mask's target facing. The client RPC only sets textures and leaves
 * those fields at their defaults.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class MaskStatueManager : NetworkBehaviour
    {
        [SerializeField]
        private Texture2D NorthImg;
        [SerializeField]
        private Texture2D EastImg;
        [SerializeField]
        private Texture2D SouthImg;
        [SerializeField]
        private Texture2D WestImg;

        [SerializeField]
        private MeshRenderer ComedyPlate;
        [SerializeField]
        private MeshRenderer TragedyPlate;

        /// <summary>
        /// 0 is north, 1 east, 2 south and 3 west, the same indices as MaskStatue.Direction. Only
        /// the server writes these fields.
        /// </summary>
        public int ComedyDirection = 0;
        public int TragedyDirection = 0;

        private void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        #region Setup
        private IEnumerator DelayCoroutine()
        {       
            yield return new WaitForSeconds(5f);
            SetMaskValueServerRpc();            
        }

        [ServerRpc]
        private void SetMaskValueServerRpc()
        {
            if(NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            int comedyValue = UnityEngine.Random.Range(0, 4);
            int tragedyValue = UnityEngine.Random.Range(0, 4);

            // Redraws until the two differ, so both masks never share a target; for example, if
            // comedy is 2, tragedy draws again until it gets 0, 1 or 3.
            while(tragedyValue == comedyValue)
            {
                tragedyValue = UnityEngine.Random.Range(0, 4);
            }

            ComedyDirection = comedyValue;
            TragedyDirection = tragedyValue;

            SetMaskValueClientRpc(ComedyDirection, TragedyDirection);
        }

        [ClientRpc]
        private void SetMaskValueClientRpc(int comedyDirecion, int tragedyDirecion)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
            {
                return;
            }

            SetPlateTexture(comedyDirecion, ComedyPlate);           
            SetPlateTexture(tragedyDirecion, TragedyPlate);
        }

        /// <summary>
        /// Uses renderer.material, so each plate gets its own material instance. "_BaseColorMap" is
        /// the HDRP Lit base colour texture. A direction outside 0-3 leaves the texture as it was.
        /// </summary>
        private void SetPlateTexture(int direction, MeshRenderer renderer)
        {
            switch (direction)
            {
                case 0:
                    renderer.material.SetTexture("_BaseColorMap", NorthImg);
                    break;
                case 1:
                    renderer.material.SetTexture("_BaseColorMap", EastImg);
                    break;
                case 2:
                    renderer.material.SetTexture("_BaseColorMap", SouthImg);
                    break;
                case 3:
                    renderer.material.SetTexture("_BaseColorMap", WestImg);
                    break;
                default:
                    break;
            }
        }
        #endregion
    }
}
