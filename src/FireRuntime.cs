/*
 * Attaches a runtime to fire pits, hearths and bonfires whose network prefab hash matches one of
 * those names, and keeps them in the static Live list. On the peer that owns each fire,
 * TickAuthority works through that list in a round-robin and scans a box over the fire. The scan
 * clears stale reaction state and can consume one armed salt item, which writes a shared state
 * string to the fire's ZDO. On each client, SelectVisuals marks the nearest active fires and
 * TickVisuals drives or restores their FireVisual. DetachAll tears everything down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FireSalts;

internal sealed class FireRuntime : MonoBehaviour
{
    /// <summary>
    /// Holds every attached runtime; Attach adds to it and OnDestroy removes from it, and scanning,
    /// nearest-fire lookup and visual selection all iterate it.
    /// </summary>
    internal static readonly List<FireRuntime> Live = new List<FireRuntime>();
    private static readonly List<FireRuntime> nearest = new List<FireRuntime>();
    /// <summary>
    /// OverlapBoxNonAlloc fills at most these 32 slots, so extra item colliders in one box go
    /// unseen during that scan.
    /// </summary>
    private static readonly Collider[] overlaps = new Collider[32];
    /// <summary>
    /// An item with several colliders on one rigidbody would appear more than once; this set makes
    /// each ItemDrop count once per scan.
    /// </summary>
    private static readonly HashSet<ItemDrop> visited = new HashSet<ItemDrop>();
    /// <summary>
    /// Round-robin position kept between ticks, so each tick resumes where the previous one
    /// stopped.
    /// </summary>
    private static int cursor;
    internal Fireplace Fire;
    internal ZNetView View;
    internal string Prefab;
    internal FireVisual Visual;
    private bool selected;
    private float distance;
    internal bool Valid => Fire != null && View != null && View.IsValid();
    internal bool Burning => Valid && Fire.IsBurning();

    internal static void Attach(Fireplace fire)
    {
        var view = fire.GetComponent<ZNetView>();
        // Skips views that are not yet valid and fires that already carry a runtime, so a repeat
        // call adds no second RPC handler.
        if (view == null || !view.IsValid() || fire.GetComponent<FireRuntime>() != null) return;
        string match = null;
        foreach (var candidate in new[] { "fire_pit", "hearth", "bonfire" })
            if (view.GetZDO().GetPrefab() == candidate.GetStableHashCode()) match = candidate;
        if (match == null) return;
        var runtime = fire.gameObject.AddComponent<FireRuntime>();
        runtime.Fire = fire; runtime.View = view; runtime.Prefab = match;
        // The handler captures this runtime; OnDestroy unregisters it.
        view.Register(DirectUse.Rpc, (long sender, ZDOID player, string token) => DirectUse.Request(runtime, sender, player, token));
        Live.Add(runtime);
    }

    private void OnDestroy()
    {
        if (View != null) View.Unregister(DirectUse.Rpc);
        Restore();
        Live.Remove(this);
    }

    private void OnDisable() { Restore(); }

    internal bool Active(long now, out int salt, out long start)
    {
        // The outs are zeroed first, so an invalid view returns false with salt 0 and start 0.
        salt = 0; start = 0;
        return Valid && Rules.TryState(View.GetZDO().GetString(Rules.StateKey, ""), now, out salt, out start);
    }

    internal bool Contains(Vector3 world)
    {
        var local = transform.InverseTransformPoint(world);
        return Rules.InVolume(Prefab, local.x, local.y, local.z);
    }

    /// <summary>
    /// A point above the pivot used for every distance comparison: 1.1 up for a bonfire, 0.5 for
    /// the others.
    /// </summary>
    internal Vector3 Center => transform.TransformPoint(Vector3.up * (Prefab == "bonfire" ? 1.1f : .5f));

    internal static void TickAuthority()
    {
        if (!Plugin.Running || ZNet.instance == null || Live.Count == 0) return;
        // At most min(count, MaxScansPerTick) fires per call; with 5 fires and a budget of 2,
        // successive ticks scan 0,1 then 2,3 then 4,0.
        long now = Plugin.Now; int budget = Math.Min(Live.Count, Rules.MaxScansPerTick);
        for (int i = 0; i < budget; i++)
        {
            // The wrap is checked before indexing, so a Live list that shrank between ticks cannot
            // be overrun.
            if (cursor >= Live.Count) cursor = 0;
            var fire = Live[cursor++];
            // Only the ZDO owner scans, so one peer writes a given fire's state.
            if (fire != null && fire.Valid && fire.View.IsOwner()) fire.Scan(now);
        }
    }

    private void Scan(long now)
    {
        var zdo = View.GetZDO();
        bool active = Active(now, out _, out _), burning = Burning;
        if (!burning || !active)
        {
            // Clears the state of a fire that is out or whose state has lapsed; it writes only
            // when the string is non-empty, which avoids redundant ZDO sets.
            if (zdo.GetString(Rules.StateKey, "").Length > 0) zdo.Set(Rules.StateKey, "");
        }
        // A new reaction starts only on a burning fire with no active state and no DirectUse
        // reservation.
        if (!burning || active || DirectUse.Reserved(this)) return;
        var half = Prefab == "bonfire" ? new Vector3(1.2f, 1.4f, 1.2f) :
            Prefab == "hearth" ? new Vector3(.85f, .7f, 1.4f) : new Vector3(.8f, .65f, .8f);
        int count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(Vector3.up * (Prefab == "bonfire" ? 1.5f : .65f)), half,
            overlaps, transform.rotation, LayerMask.GetMask("item"), QueryTriggerInteraction.Ignore);
        visited.Clear();
        for (int i = 0; i < count; i++)
        {
            var collider = overlaps[i]; overlaps[i] = null;
            if (collider == null || collider.attachedRigidbody == null) continue;
            var drop = collider.attachedRigidbody.GetComponent<ItemDrop>();
            if (drop == null || !visited.Add(drop)) continue;
            var salt = Salts.Get(drop); var zNet = drop.GetComponent<ZNetView>();
            if (salt == null || zNet == null || !zNet.IsValid() || !Contains(drop.transform.position)) continue;
            var data = zNet.GetZDO(); long armed = data.GetLong(Rules.ArmedKey, 0);
            // The item must be armed, and this fire must be the nearest burning fire that contains
            // it, so overlapping fires cannot both take it.
            if (!Rules.IsArmed(armed, now) || NearestContaining(drop.transform.position) != this) continue;
            // A non-owner only asks for ownership; a later scan handles the item once ownership
            // has moved.
            if (!zNet.IsOwner()) { drop.RequestOwn(); continue; }
            drop.Load();
            // Everything is checked again after Load, with the armed value read fresh from the
            // ZDO.
            if (!Rules.CanConsume(View.IsOwner(), zNet.IsOwner(), Burning, Active(now, out _, out _), Contains(drop.transform.position),
                    drop.m_itemData.m_stack, salt.Id, data.GetLong(Rules.ArmedKey, 0), now) || !drop.CanPickup(true)) continue;
            void Store(long value) { data.Set(Rules.ArmedKey, value); }
            // The return after the first success means a scan consumes at most one salt.
            if (Reaction.Apply(salt.Id, now, armed, Store, drop.RemoveOne, state => zdo.Set(Rules.StateKey, state)))
            {
                Plugin.Log("Consumed one " + salt.Prefab + " at " + Prefab + "; shared deadline " + Rules.Expiry(now, Rules.DurationSeconds));
                return;
            }
        }
    }

    private static FireRuntime NearestContaining(Vector3 position)
    {
        FireRuntime best = null; float bestDistance = float.MaxValue;
        foreach (var fire in Live)
        {
            if (fire == null || !fire.Burning || !fire.Contains(position)) continue;
            float d = (fire.Center - position).sqrMagnitude;
            // Equal distances are broken by an ordinal comparison of ZDO id strings, so the choice
            // is deterministic; for example, "1:5" wins over "1:7".
            if (d < bestDistance || (d == bestDistance && best != null && string.CompareOrdinal(fire.View.GetZDO().m_uid.ToString(), best.View.GetZDO().m_uid.ToString()) < 0))
            { best = fire; bestDistance = d; }
        }
        return best;
    }

    internal static void SelectVisuals()
    {
        nearest.Clear();
        var player = Player.m_localPlayer;
        bool wanted = Plugin.Running && Plugin.Instance.Visuals.Value && player != null; long now = Plugin.Now;
        foreach (var fire in Live)
        {
            fire.selected = false;
            if (!wanted || !fire.Burning || !fire.Active(now, out _, out _)) continue;
            fire.distance = (fire.Center - player.transform.position).sqrMagnitude;
            // Squared distances are compared; a range of 30 means a limit of 900.
            if (fire.distance <= Rules.VisualRange * Rules.VisualRange) nearest.Add(fire);
        }
        nearest.Sort((a, b) => a.distance.CompareTo(b.distance));
        // The list is sorted by ascending distance, and only the first MaxVisualFires are flagged;
        // every unflagged fire is restored below.
        for (int i = 0; i < Math.Min(nearest.Count, Rules.MaxVisualFires); i++) nearest[i].selected = true;
        foreach (var fire in Live) if (!fire.selected) fire.Restore();
    }

    internal static void TickVisuals()
    {
        long now = Plugin.Now;
        foreach (var fire in Live)
        {
            if (!fire.selected || !Plugin.Running || !Plugin.Instance.Visuals.Value || !fire.Burning ||
                !fire.Active(now, out int salt, out long start)) { fire.Restore(); continue; }
            // The visual is created lazily on the first tick where the fire is selected and
            // active.
            if (fire.Visual == null) fire.Visual = new FireVisual(fire);
            fire.Visual.Tick(salt, start, now);
        }
    }

    internal void Restore() { Visual?.Dispose(); Visual = null; }
    internal static void RestoreAll() { foreach (var fire in Live) if (fire != null) fire.Restore(); }

    internal static void DetachAll()
    {
        // Iterates a copy, because OnDestroy removes entries from Live; Live is still cleared
        // directly afterwards.
        RestoreAll(); foreach (var fire in Live.ToArray()) if (fire != null) Destroy(fire);
        Live.Clear(); nearest.Clear(); cursor = 0; FireVisual.DisposeShared();
    }
}
