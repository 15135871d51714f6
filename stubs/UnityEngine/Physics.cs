// Stand-in for the Unity engine's 2D physics queries: rays and box casts against the axis-aligned
// boxes of the active BoxCollider2Ds in the scene. Only what the game's scripts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class BoxCollider2D : Component
    {
        public Vector2 size = new(1f, 1f);
    }

    public struct RaycastHit2D
    {
        public BoxCollider2D collider;
        public Vector2 point;
        public Transform transform => collider?.transform;
    }

    public static class LayerMask
    {
        // Layer 0 is the engine's Default; the project's own layers are defined on first use.
        static readonly List<string> layers = new() { "Default" };

        public static int NameToLayer(string layerName)
        {
            if (!layers.Contains(layerName))
                layers.Add(layerName);
            return layers.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
    }

    public static class Physics2D
    {
        // How close to a box a ray's start counts as on it: rounding leaves a landed player's feet
        // a hair above the floor.
        const float Tolerance = 1e-4f;

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
            => Cast(origin, Vector2.zero, direction, distance, layerMask).FirstOrDefault();

        // The boxes are axis-aligned: the scripts cast at angle 0.
        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
            => BoxCastAll(origin, size, angle, direction, distance, layerMask).FirstOrDefault();

        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask)
            => Cast(origin, size / 2f, direction, distance, layerMask).ToArray();

        /// <summary>
        /// Sweeps a box of the given half size (none for a ray) along the direction, nearest hit
        /// first; a cast that starts in or on a box hits it at its start, so a cast of distance
        /// zero is an overlap test.
        /// </summary>
        static IEnumerable<RaycastHit2D> Cast(Vector2 origin, Vector2 half, Vector2 direction, float distance, int layerMask)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<(float distance, RaycastHit2D hit)>();
            var boxes = Engine.Objects.Where(o => o.activeInHierarchy && (layerMask & 1 << o.layer) != 0).SelectMany(o => o.components.OfType<BoxCollider2D>());
            foreach (var box in boxes)
            {
                Vector2 center = box.transform.position, extent = box.size * box.transform.localScale / 2f + half;
                float enter = 0f, exit = distance;
                for (int i = 0; i < 2; i++)
                {
                    float start = origin[i] - center[i], reach = extent[i] + Tolerance;
                    if (dir[i] == 0f)
                    {
                        if (Mathf.Abs(start) > reach)
                            exit = -1f;
                        continue;
                    }
                    float near = (-reach - start) / dir[i], far = (reach - start) / dir[i];
                    enter = Math.Max(enter, Math.Min(near, far));
                    exit = Math.Min(exit, Math.Max(near, far));
                }
                if (enter <= exit)
                    hits.Add((enter, new RaycastHit2D { collider = box, point = origin + dir * enter }));
            }
            return hits.OrderBy(h => h.distance).Select(h => h.hit);
        }
    }
}
