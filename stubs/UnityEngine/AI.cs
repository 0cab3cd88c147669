// Stand-in for Unity's navigation API (UnityEngine.AI): the walkable surface is the top of every
// solid collider in the scene (character controllers excluded); agents move by offsets.
using System.Linq;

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
        /// areaMask is ignored here; Unity counts only the NavMesh areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = maxDistance;
            foreach (Collider c in Physics.Colliders(Physics.AllLayers, QueryTriggerInteraction.Ignore).Where(c => !(c is CharacterController)))
            {
                Bounds b = c.bounds;
                var top = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(top, sourcePosition);
                if (d <= best)
                {
                    best = d;
                    hit = new NavMeshHit { position = top, hit = true };
                }
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);

        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) { Debug.LogError("\"Move\" can only be called on an active agent that has been placed on a NavMesh."); return; }
            Vector3 to = transform.position + offset;
            transform.position = NavMesh.SamplePosition(to, out NavMeshHit hit, 1f, NavMesh.AllAreas) ? hit.position : to;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 size = Vector3.one;
    }
}
