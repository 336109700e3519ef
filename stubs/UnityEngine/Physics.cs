// Stand-in for the Unity engine's physics queries: colliders, rigidbodies, layers and box overlaps.
using System;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class LayerMask
{
    /// <summary>
    /// The layer names are a fixed table in this stub, whereas Unity reads them from the project's
    /// settings.
    /// </summary>
    private static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item" };
    public static int NameToLayer(string name) => Array.IndexOf(layers, name);
    public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
}

public sealed class Rigidbody : Component { }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = new(1, 1, 1);

    public override Vector3 ClosestPoint(Vector3 position)
    {
        var local = transform.InverseTransformPoint(position) - center;
        var clamped = new Vector3(Mathf.Clamp(local.x, -size.x / 2, size.x / 2), Mathf.Clamp(local.y, -size.y / 2, size.y / 2), Mathf.Clamp(local.z, -size.z / 2, size.z / 2));
        return transform.TransformPoint(center + clamped);
    }
}

public static class Physics
{
    /// <summary>
    /// Fills results with the enabled colliders of the layers in mask whose position lies inside the
    /// box; triggers are left out when asked to ignore them.
    /// </summary>
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
    {
        int count = 0;
        foreach (var go in Engine.objects.ToArray())
        {
            if (!go.activeInHierarchy || (mask & 1 << go.layer) == 0) continue;
            foreach (var collider in go.GetComponents<Collider>())
            {
                if (count == results.Length) return count;
                if (!collider.enabled || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                var p = Quaternion.Inverse(orientation) * (collider.transform.position - center);
                // Only the collider's transform position is tested here, unlike Unity, which
                // reports any collider whose shape overlaps the box.
                if (Math.Abs(p.x) <= halfExtents.x && Math.Abs(p.y) <= halfExtents.y && Math.Abs(p.z) <= halfExtents.z) results[count++] = collider;
            }
        }
        return count;
    }
}
