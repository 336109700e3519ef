using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FireSalts
{
    internal static class DirectUse
    {
        internal const string Rpc = "FireSalts_RequestUse_v2";
        internal const string LeaseKey = "teldalio.firesalts.lease.v2";
        private static FireRuntime pending; private static ItemDrop.ItemData pendingItem;
        private static string token; private static float timeout;

        internal static bool Reserved(FireRuntime fire)
        {
            string[] r = fire.View.GetZDO().GetString(LeaseKey, "").Split('|');
            // The lease is "token|expiry"; an expiry more than 50000000 ticks (five seconds) ahead
            // is treated as not reserved, so a far-future value cannot lock the fire.
            return r.Length == 2 && long.TryParse(r[1], out long exp) && exp > Plugin.Now && exp - Plugin.Now <= 50000000;
        }
        internal static bool InReach(FireRuntime fire, Player player)
        {
            float limit = player.m_maxInteractDistance + fire.Fire.GetHoverOffset();
            Vector3 point = player.GetEyePoint();
            // Measures from the eye to the nearest solid collider surface rather than the fire's
            // pivot, so large fires such as a bonfire stay reachable from their edge.
            foreach (Collider c in fire.GetComponentsInChildren<Collider>()) if (c.enabled && !c.isTrigger && (c.ClosestPoint(point) - point).sqrMagnitude < limit * limit) return true;
            return false;
        }
        private static bool Targeted(FireRuntime fire, Player player)
        {
            GameObject hover = player.GetHoverObject();
            return hover != null && hover.GetComponentInParent<Fireplace>() == fire.Fire && InReach(fire, player);
        }
        internal static bool Use(Fireplace fireplace, Humanoid user, ItemDrop.ItemData item)
        {
            Player local = user as Player; FireRuntime fire = fireplace.GetComponent<FireRuntime>();
            // Returns true in every branch so the item is never handed to the game's own use path;
            // only the local player's input is handled here.
            if (local == null || local != Player.m_localPlayer) return true;
            if (fire == null || !fire.Valid) { user.Message(MessageHud.MessageType.Center, "Use salts on a campfire, hearth or bonfire."); return true; }
            if (!Targeted(fire, local) || local.IsDead() || local.InAttack() || local.IsTeleporting() || !local.GetInventory().ContainsItem(item)) return true;
            if (!fire.Burning) { user.Message(MessageHud.MessageType.Center, "The fire must be burning."); return true; }
            if (fire.Active(Plugin.Now, out int _, out long __) || Reserved(fire)) { user.Message(MessageHud.MessageType.Center, "This fire already has salts or is being used."); return true; }
            // Only one remote request may be in flight; a second use is ignored until Tick
            // resolves or cancels the first.
            if (pending != null) return true;
            if (fire.View.IsOwner()) { Apply(fire, local, item); return true; }
            // The 32-character "N" token ties the lease written by the owner to this exact
            // request.
            pending = fire; pendingItem = item; token = Guid.NewGuid().ToString("N"); timeout = Time.unscaledTime + 5f;
            fire.View.InvokeRPC(Rpc, local.GetZDOID(), token);
            return true;
        }
        internal static void Request(FireRuntime fire, long sender, ZDOID playerId, string request)
        {
            // The owner re-checks every condition itself because the requester's view of the fire
            // may be stale.
            if (!Plugin.Running || !fire.Valid || !fire.View.IsOwner() || !fire.Burning || fire.Active(Plugin.Now, out int _, out long __) || Reserved(fire)) return;
            if (string.IsNullOrEmpty(request) || request.Length != 32) return;
            GameObject go = ZNetScene.instance.FindInstance(playerId); Player player = go != null ? go.GetComponent<Player>() : null;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            // The sender must own the player object it names, so one client cannot request on
            // behalf of another player.
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender || player.IsDead() || !InReach(fire, player)) return;
            // Ownership is handed to the requester and the ZDO is pushed at once, so the requester
            // can see both the lease and ownership within its five-second timeout.
            ZDO z = fire.View.GetZDO(); z.Set(LeaseKey, request + "|" + Rules.Expiry(Plugin.Now, 5).ToString()); z.SetOwner(sender); ZDOMan.instance.ForceSendZDO(sender, z.m_uid);
        }
        internal static void Tick()
        {
            if (pending == null) return;
            FireRuntime f = pending; Player local = Player.m_localPlayer;
            if (!Plugin.Running || !f.Valid || local == null || Time.unscaledTime > timeout)
            { Cancel(); if (local != null) local.Message(MessageHud.MessageType.Center, "Fire use timed out; your salt was kept."); return; }
            // Keeps waiting until this client owns the fire and the lease carries its own token; a
            // lease from another request does not count.
            if (!f.View.IsOwner() || !Reserved(f) || !f.View.GetZDO().GetString(LeaseKey, "").StartsWith(token + "|", StringComparison.Ordinal)) return;
            if (Targeted(f, local) && !local.IsDead() && !local.IsTeleporting() && !local.InAttack()) Apply(f, local, pendingItem);
            // The lease is cleared whether or not Apply ran, so a player who moved away does not
            // leave the fire reserved.
            f.View.GetZDO().Set(LeaseKey, ""); Cancel();
        }
        private static void Apply(FireRuntime fire, Player player, ItemDrop.ItemData item)
        {
            Salt salt = Salts.Get(item); Inventory inv = player.GetInventory();
            if (salt == null || !fire.Valid || !fire.View.IsOwner() || !fire.Burning || fire.Active(Plugin.Now, out _, out _) || !inv.ContainsItem(item) || item.m_stack < 1) return;
            // The salt is removed before the state is written; if removal fails nothing is
            // written, so a fire never starts without consuming one item.
            string next = Rules.Pack(salt.Id, Plugin.Now); if (next.Length == 0 || !inv.RemoveItem(item, 1)) return;
            fire.View.GetZDO().Set("teldalio.firesalts.state.v1", next); player.Message(MessageHud.MessageType.Center, "Added " + salt.Name + " to the fire.");
            Plugin.Log("Direct use consumed exactly one " + salt.Prefab + " at " + fire.Prefab);
        }
        internal static void Cancel() { pending = null; pendingItem = null; token = null; }
    }
}
