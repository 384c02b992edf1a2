// Stand-in for the Unity engine's physics queries and navigation mesh: rays and sphere overlaps against the
// enabled box colliders of the live scene (as oriented boxes, honouring layer masks); every point lies on the nav mesh.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>
        /// Only enabled BoxColliders take part, so Raycast and OverlapSphere ignore every other
        /// collider type that Unity's queries would hit.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(int layerMask)
            => Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled && (layerMask & 1 << b.gameObject.layer) != 0);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (var box in Boxes(layerMask))
            {
                var t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center;
                Vector3 d = t.InverseTransformPoint(origin + direction.normalized) - box.center - o;
                float scale = d.magnitude;
                if (scale == 0f) continue;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = 0; float sign = 0f; bool miss = false;
                for (int i = 0; i < 3; i++)
                {
                    float half = box.size[i] / 2f, oi = o[i], di = d[i];
                    if (Math.Abs(di) < 1e-8f) { if (oi < -half || oi > half) { miss = true; break; } continue; }
                    float t1 = (-half - oi) / di, t2 = (half - oi) / di;
                    float s = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                    if (t1 > near) { near = t1; axis = i; sign = s; }
                    far = Math.Min(far, t2);
                }
                if (miss || near > far || near < 0f || near > maxDistance) continue;
                if (found && near >= hitInfo.distance) continue;
                Vector3 localNormal = Vector3.zero;
                localNormal[axis] = sign;
                found = true;
                hitInfo = new RaycastHit { point = origin + direction.normalized * near, distance = near, collider = box, normal = (t.rotation * localNormal).normalized };
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
            => Boxes(layerMask).Where(box =>
            {
                Vector3 p = box.transform.InverseTransformPoint(position) - box.center, closest = p;
                for (int i = 0; i < 3; i++) closest[i] = Mathf.Clamp(p[i], -box.size[i] / 2f, box.size[i] / 2f);
                return Vector3.Distance(box.transform.TransformPoint(closest + box.center), position) <= radius;
            }).ToArray<Collider>();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// A hit is always reported at sourcePosition itself, and maxDistance and areaMask are
        /// ignored. Unity returns the nearest point on the baked nav mesh within maxDistance, or
        /// false when there is none.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }
    }
}
