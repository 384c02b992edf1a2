/*
 * Destroys its object on Awake when it starts within Distance of CheckPosition; by default,
 * anything nearer than 16 units to (0, 0, -14).
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class DistanceDestroyer : MonoBehaviour
    {
        public Vector3 CheckPosition = new Vector3(0, 0, -14);
        public int Distance = 16;

        void Awake()
        {

            if (Vector3.Distance(transform.position, CheckPosition) < Distance)
            {
                Destroy(gameObject);
            }

        }
    }
}
