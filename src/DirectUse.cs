/*
 * Applies a held salt item to a burning fire. If this client owns the fire's network object it
 * applies the salt at once; otherwise it runs a lease handshake. A non-owner sends an RPC with a
 * fresh token, and the owner validates it, writes a "token|expiry" lease into the fire's ZDO,
 * hands ownership to the requester and pushes the ZDO. The requester's per-frame Tick waits for
 * ownership and its own lease, applies the salt, then clears the lease. The static fields allow
 * only one pending request per client.
 */
using System;
using UnityEngine;

namespace FireSalts;

internal static class DirectUse
{
    internal const string Rpc = "FireSalts_RequestUse_v2", LeaseKey = "teldalio.firesalts.lease.v2";
    private static FireRuntime? pending;
    private static ItemDrop.ItemData? pendingItem;
    private static string? token;
    private static float timeout;

    /// <summary>
    /// A lease counts only if it splits into exactly two parts and its expiry is after Plugin.Now
    /// but no more than 50000000 units ahead, so an empty, malformed or far-future value reads as
    /// free.
    /// </summary>
    internal static bool Reserved(FireRuntime fire) =>
        fire.View.GetZDO().GetString(LeaseKey).Split('|') is [_, var expiry] &&
        long.TryParse(expiry, out long until) && until > Plugin.Now && until - Plugin.Now <= 50000000;

    internal static bool InReach(FireRuntime fire, Player player)
    {
        // Measured from the eye to the nearest point on each enabled, non-trigger collider, so a
        // large fire is reachable at its edge; squared lengths avoid a square root.
        float reach = player.m_maxInteractDistance + fire.Fire.GetHoverOffset();
        var eye = player.GetEyePoint();
        foreach (var collider in fire.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger &&
                (collider.ClosestPoint(eye) - eye).sqrMagnitude < reach * reach) return true;
        return false;
    }

    private static bool Targeted(FireRuntime fire, Player player)
    {
        var hover = player.GetHoverObject();
        return hover != null && hover.GetComponentInParent<Fireplace>() == fire.Fire && InReach(fire, player);
    }

    internal static bool Use(Fireplace fireplace, Humanoid user, ItemDrop.ItemData item)
    {
        var actor = user as Player;
        var fire = fireplace.GetComponent<FireRuntime>();
        // Returns true even when nothing happens, so the interaction counts as handled; other
        // players' uses are ignored here.
        if (actor == null || actor != Player.m_localPlayer) return true;
        if (fire == null || !fire.Valid)
            { user.Message(MessageHud.MessageType.Center, "Use salts on a campfire, hearth or bonfire."); return true; }
        if (!Targeted(fire, actor) || actor.IsDead() || actor.InAttack() || actor.IsTeleporting() ||
            !actor.GetInventory().ContainsItem(item)) return true;
        if (!fire.Burning)
            { user.Message(MessageHud.MessageType.Center, "The fire must be burning."); return true; }
        if (fire.Active(Plugin.Now, out _, out _) || Reserved(fire))
            { user.Message(MessageHud.MessageType.Center, "This fire already has salts or is being used."); return true; }
        if (pending != null) return true;

        if (fire.View.IsOwner()) Apply(fire, actor, item);
        else
        {
            // The "N" format gives 32 hex digits, the exact length Request demands.
            pending = fire; pendingItem = item; token = Guid.NewGuid().ToString("N");
            timeout = Time.unscaledTime + 5f;
            fire.View.InvokeRPC(Rpc, actor.GetZDOID(), token);
        }
        return true;
    }

    internal static void Request(FireRuntime fire, long sender, ZDOID playerId, string request)
    {
        // Runs on the owner and repeats the client checks, since the fire may have changed while
        // the RPC was in flight.
        if (!Plugin.Running || !fire.Valid || !fire.View.IsOwner() ||
            !fire.Burning || fire.Active(Plugin.Now, out _, out _) || Reserved(fire)) return;
        if (string.IsNullOrEmpty(request) || request.Length != 32) return;
        var requester = ZNetScene.instance.FindInstance(playerId);
        var player = requester != null ? requester.GetComponent<Player>() : null;
        var view = player != null ? player.GetComponent<ZNetView>() : null;
        // The sender must own the named player's ZDO, and that player must be alive and in reach,
        // tying the request to the peer that sent it.
        if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender ||
            player!.IsDead() || !InReach(fire, player)) return;
        var zdo = fire.View.GetZDO();
        zdo.Set(LeaseKey, request + "|" + Rules.Expiry(Plugin.Now, 5));
        zdo.SetOwner(sender);
        ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
    }

    internal static void Tick()
    {
        if (pending == null) return;
        var fire = pending;
        var player = Player.m_localPlayer;
        if (!Plugin.Running || !fire.Valid || player == null || Time.unscaledTime > timeout)
        {
            Cancel();
            if (player != null)
                player.Message(MessageHud.MessageType.Center, "Fire use timed out; your salt was kept.");
            return;
        }
        // Keeps waiting until ownership arrives and the lease carries this client's token; a lease
        // written for another token is never acted on.
        if (!fire.View.IsOwner() || !Reserved(fire) ||
            !fire.View.GetZDO().GetString(LeaseKey).StartsWith(token + "|", StringComparison.Ordinal)) return;
        if (Targeted(fire, player) && !player.IsDead() && !player.IsTeleporting() && !player.InAttack())
            Apply(fire, player, pendingItem!);
        // Cleared whether or not the salt was applied, freeing the fire for others.
        fire.View.GetZDO().Set(LeaseKey, "");
        Cancel();
    }

    private static void Apply(FireRuntime fire, Player player, ItemDrop.ItemData item)
    {
        var salt = Salts.Get(item);
        var inventory = player.GetInventory();
        if (salt == null || !fire.Valid || !fire.View.IsOwner() || !fire.Burning ||
            fire.Active(Plugin.Now, out _, out _) || !inventory.ContainsItem(item) || item.m_stack < 1) return;
        string packed = Rules.Pack(salt.Id, Plugin.Now);
        // The item is removed before the state is written, so a failed removal leaves the fire
        // unchanged and exactly one item is spent.
        if (packed.Length == 0 || !inventory.RemoveItem(item, 1)) return;
        fire.View.GetZDO().Set(Rules.StateKey, packed);
        player.Message(MessageHud.MessageType.Center, "Added " + salt.Name + " to the fire.");
        Plugin.Log("Direct use consumed exactly one " + salt.Prefab + " at " + fire.Prefab);
    }

    internal static void Cancel() { pending = null; pendingItem = null; token = null; }
}
