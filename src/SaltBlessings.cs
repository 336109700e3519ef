/*
 * Gives the local player a seated blessing for sitting near a burning, salted fire. The player
 * must sit within Radius of the fire for ten seconds while Rested. Blessings.Tick picks the fire
 * each frame and feeds BlessingState.Tick, a timer that tracks the sitting candidate, requires
 * Rested and remembers recent rewards. Grant then fills a cached SE_FireBlessing whose lifetime
 * follows Rested. Some bonuses come from the effect's stat modifiers, and drying is boosted by a
 * Harmony patch on the wet effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FireSalts;

public static class BlessingRules
{
    public const double SitSeconds = 10d;
    public const float Radius = 4f;
    public const float DryReduction = .25f;
    public const float SneakReduction = .15f;
    public const float ToolReduction = .15f;
    public const float FallReduction = .15f;
    public const float FoodRegenBonus = .10f;
    public const float AuroraDryReduction = .125f;
    public const float AuroraSneakReduction = .075f;

    public static bool IsSalt(int id) => id is >= 1 and <= 9;

    public static int Select(int saltId, string reactionKey)
    {
        if (!IsSalt(saltId)) throw new ArgumentOutOfRangeException(nameof(saltId));
        if (string.IsNullOrEmpty(reactionKey))
            throw new ArgumentException("A unique fire/reaction key is required", nameof(reactionKey));
        if (saltId != 8) return saltId;

        // 32-bit FNV-1a over both bytes of each character, so a given key always picks the same
        // blessing; 1 + hash % 6 lies in 1 to 6, never 7, 8 or 9.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in reactionKey)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return 1 + (int)(hash % 6);
        }
    }
}

public sealed class BlessingState
{
    /// <summary>
    /// Maps each rewarded reaction key to the time its entry lapses, 30 seconds after the grant;
    /// while present, that key cannot earn another blessing.
    /// </summary>
    private readonly Dictionary<string, double> rewarded = new(StringComparer.Ordinal);
    private string? candidate;
    private int candidateSalt;
    private double began, lastNow;
    private bool hasClock;

    public int ActiveSaltId { get; private set; }
    public double ExpiresAt { get; private set; }
    public double ProgressSeconds { get; private set; }
    public int RewardedReactionCount => rewarded.Count;
    public bool HasRewarded(string reactionKey) =>
        reactionKey != null && rewarded.ContainsKey(reactionKey);

    public int? Tick(double now, string? reactionKey, int saltId, bool eligible, double restedRemaining)
    {
        if (double.IsNaN(now) || double.IsInfinity(now))
            throw new ArgumentOutOfRangeException(nameof(now));
        // A clock running backwards drops sitting progress and the active blessing instead of
        // producing negative spans.
        if (hasClock && now < lastNow)
        {
            ResetSitting();
            ActiveSaltId = 0;
            ExpiresAt = 0;
        }

        hasClock = true;
        lastNow = now;

        foreach (string key in rewarded.Where(p => p.Value <= now).Select(p => p.Key).ToArray())
            rewarded.Remove(key);

        // Rested must be positive and finite, and adding it to now must not overflow to infinity.
        bool rested = restedRemaining > 0 && !double.IsNaN(restedRemaining) && !double.IsInfinity(restedRemaining)
            && !double.IsInfinity(now + restedRemaining);
        if (ActiveSaltId != 0)
        {
            if (rested) ExpiresAt = now + restedRemaining;
            else { ActiveSaltId = 0; ExpiresAt = 0; }
        }

        if (!eligible || string.IsNullOrEmpty(reactionKey) || !BlessingRules.IsSalt(saltId))
        {
            ResetSitting();
            return null;
        }

        if (rewarded.ContainsKey(reactionKey))
        {
            ResetSitting();
            return null;
        }

        // A new key or salt restarts the count, and this first sighting only records the start, so
        // at least two ticks are needed.
        if (!string.Equals(candidate, reactionKey, StringComparison.Ordinal) || candidateSalt != saltId)
        {
            candidate = reactionKey;
            candidateSalt = saltId;
            began = now;
            ProgressSeconds = 0;
            return null;
        }

        // Example: first seen at now 100, a tick at 105 reports 5 seconds, and at 110 the blessing
        // is granted if Rested; without Rested, progress keeps growing and the grant comes on the
        // first rested tick.
        ProgressSeconds = Math.Max(0, now - began);
        if (ProgressSeconds < BlessingRules.SitSeconds || !rested) return null;

        int specific = BlessingRules.Select(saltId, reactionKey);
        // At most 128 keys are kept; the one lapsing soonest is dropped to make room.
        if (rewarded.Count >= 128)
            rewarded.Remove(rewarded.OrderBy(p => p.Value).First().Key);
        rewarded[reactionKey] = now + 30;
        ActiveSaltId = specific;
        ExpiresAt = now + restedRemaining;
        // Sitting is reset, so after the 30-second entry lapses, a still-seated player needs
        // another 10 seconds before the same reaction grants again.
        ResetSitting();
        return specific;
    }

    private void ResetSitting()
    {
        candidate = null; candidateSalt = 0; began = 0; ProgressSeconds = 0;
    }
}

public sealed class SE_FireBlessing : SE_Stats
{
    public int SaltId;
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Each update sets the time-to-live to elapsed time plus the Rested remainder, so the
        // timer mirrors Rested, including refreshes.
        m_ttl = m_time + Blessings.RestedRemaining(m_character as Player);
    }
    public override bool IsDone() => Blessings.RestedRemaining(m_character as Player) <= 0;
    public override void ModifyHealthRegen(ref float multiplier) { if (!IsDone()) base.ModifyHealthRegen(ref multiplier); }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { if (!IsDone()) base.ModifyFallDamage(baseDamage, ref damage); }
    public override void ModifyHomeItemStaminaUsage(float baseStamina, ref float stamina)
    {
        // Applies only to salt 6, with the local owned player holding a hammer, hoe or cultivator;
        // it cuts 15% of the base cost, so base 10 and current 10 become 8.5, never below zero.
        if (!IsDone() && SaltId == 6 && Blessings.Owned(m_character as Player) &&
            Blessings.HomeTool(Blessings.RightItem(m_character as Player)))
            stamina = Mathf.Max(0f, stamina - baseStamina * BlessingRules.ToolReduction);
    }
    public override void ModifySneakStaminaUsage(float baseStamina, ref float stamina)
    {
        if (!IsDone()) base.ModifySneakStaminaUsage(baseStamina, ref stamina);
        // Clamped so the result is never negative, whether or not the base modifier ran.
        stamina = Mathf.Max(0f, stamina);
    }
}

internal static class Blessings
{
    private static Player? actor;
    private static BlessingState state = new();
    /// <summary>
    /// One reusable effect per salt id, indexed by id; index 8 is never filled because Grant
    /// rejects id 8.
    /// </summary>
    private static readonly SE_FireBlessing?[] templates = new SE_FireBlessing[10];
    internal const string EffectName = "FireSalts_SeatedBlessing";
    internal static void Dispose()
    {
        Clear();
        for (int i = 0; i < templates.Length; i++)
        {
            if (templates[i]) UnityEngine.Object.Destroy(templates[i]!);
            templates[i] = null;
        }
    }
    internal static bool Owned(Player? player) => player && player == Player.m_localPlayer &&
        !player.IsDead() && player.GetComponent<ZNetView>()?.IsValid() == true && player.GetComponent<ZNetView>().IsOwner();

    internal static int Current(Player? player)
    {
        if (!Plugin.Running || !Owned(player)) return 0;
        // Returns the salt only while Rested keeps the effect alive; a finished effect counts as
        // no blessing.
        var effect = player!.GetSEMan().GetStatusEffect(EffectName.GetStableHashCode()) as SE_FireBlessing;
        return effect && !effect.IsDone() ? effect.SaltId : 0;
    }

    internal static float RestedRemaining(Player? player)
    {
        if (!Owned(player)) return 0;
        var rested = player!.GetSEMan().GetStatusEffect("Rested".GetStableHashCode());
        if (!rested || rested.IsDone()) return 0;
        float remaining = rested.GetRemaningTime();
        return float.IsNaN(remaining) || float.IsInfinity(remaining) ? 0 : Mathf.Max(0, remaining);
    }

    internal static ItemDrop.ItemData? RightItem(Player? p) => (ItemDrop.ItemData?)
        HarmonyLib.AccessTools.Method(typeof(Humanoid), "GetRightItem").Invoke(p, null);
    internal static bool HomeTool(ItemDrop.ItemData? item) => item?.m_dropPrefab && (item.m_dropPrefab.name is "Hammer" or "Hoe" or "Cultivator");

    internal static void Clear()
    {
        // The effect is removed only from a player this client still controls, but the state is
        // replaced either way, dropping progress and reward memory.
        if (actor && actor == Player.m_localPlayer && actor!.GetComponent<ZNetView>()?.IsOwner() == true)
            actor.GetSEMan().RemoveStatusEffect(EffectName.GetStableHashCode(), false);
        actor = null;
        state = new BlessingState();
        ToolBlessings.Clear();
    }

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        if (!Owned(player)) { Clear(); return; }
        if (actor != player) { Clear(); actor = player; }

        string? key = null;
        int salt = 0;
        bool eligible = false;
        if (player!.IsSitting())
        {
            // Nearest burning fire with active salts within Radius; equal distances are broken by
            // the ZDO id string, so the choice is stable.
            var fire = FireRuntime.Live.Where(f => f && f.Burning &&
                    f.Active(Plugin.Now, out _, out _) &&
                    Vector3.Distance(player.transform.position, f.Center) <= BlessingRules.Radius)
                .OrderBy(f => Vector3.SqrMagnitude(player.transform.position - f.Center))
                .ThenBy(f => f.View.GetZDO().m_uid.ToString(), StringComparer.Ordinal)
                .FirstOrDefault();
            if (fire && fire.Active(Plugin.Now, out salt, out long epoch))
            {
                // The key combines fire, salting epoch and player, so each new salting is a new
                // reaction for each player.
                key = $"{fire.View.GetZDO().m_uid}:{epoch}:{player.GetPlayerID()}";
                eligible = true;
            }
        }

        int? granted = state.Tick(Time.timeAsDouble, key, salt, eligible, RestedRemaining(player));
        if (granted.HasValue) Grant(player, granted.Value);
        else if (state.ActiveSaltId == 0) player.GetSEMan().RemoveStatusEffect(EffectName.GetStableHashCode(), false);
    }

    internal static string Description(int id) => id switch
    {
        1 => "Wet dries 25% faster while out of liquid and sheltered from rain.",
        2 => "Adds 10% of base food healing to natural food regeneration.",
        3 => "Sneaking uses 15% less base stamina.",
        4 => "Hammer, hoe and cultivator actions lose 15% less durability.",
        5 => "Fall damage is reduced by 15% of its base amount.",
        6 => "Hammer, hoe and cultivator actions use 15% less base stamina.",
        7 => "Wet dries 12.5% faster; sneaking uses 7.5% less base stamina.",
        9 => "Eligible chopping/mining resource contact returns 15% of paid swing stamina. " +
             "Full initial cost is still required; combat contact cancels the return.",
        _ => "A quiet blessing of the salted fire."
    };

    internal static void Grant(Player? player, int id)
    {
        float remaining = RestedRemaining(player);
        if (remaining <= 0 || id == 8 || !Rules.IsSalt(id)) return;
        var salt = Salts.Get(id);
        var effect = templates[id];
        if (!effect)
        {
            effect = ScriptableObject.CreateInstance<SE_FireBlessing>();
            effect.hideFlags = HideFlags.HideAndDontSave;
            templates[id] = effect;
        }
        effect!.name = EffectName;
        effect.SaltId = id;
        effect.m_name = salt.Name.Replace(" Salts", "") + " blessing";
        effect.m_tooltip = Description(id) + "\nLasts alongside your current Rested effect, including its refreshes. " +
            "Only one Fire Salts blessing at a time.";
        effect.m_ttl = remaining;
        if (ObjectDB.instance?.GetItemPrefab(salt.Prefab)?.GetComponent<ItemDrop>() is { } drop &&
            drop.m_itemData.m_shared.m_icons?.Length > 0) effect.m_icon = drop.m_itemData.m_shared.m_icons[0];
        // Only salts 2, 3, 5 and 7 set base-class modifiers here; 1 and 7 also get the drying
        // patch, and 6 uses the stamina override.
        effect.m_healthRegenMultiplier = id == 2 ? 1f + BlessingRules.FoodRegenBonus : 1;
        effect.m_sneakStaminaUseModifier =
            id == 3 ? -BlessingRules.SneakReduction : id == 7 ? -BlessingRules.AuroraSneakReduction : 0;
        effect.m_fallDamageModifier = id == 5 ? -BlessingRules.FallReduction : 0;
        // Removing before adding keeps a single Fire Salts blessing, replacing any earlier one.
        player!.GetSEMan().RemoveStatusEffect(EffectName.GetStableHashCode(), false);
        player.GetSEMan().AddStatusEffect(effect, false);
    }

    [HarmonyLib.HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
    private static class Drying
    {
        private static void Prefix(SE_Wet __instance, ref float ___m_time, out float __state) => __state = ___m_time;
        private static void Postfix(SE_Wet __instance, float dt, ref float ___m_time, float __state)
        {
            var player = __instance.m_character as Player;
            int id = Current(player);
            float bonus = id == 7 ? BlessingRules.AuroraDryReduction : id == 1 ? BlessingRules.DryReduction : 0;
            // No bonus in liquid, or while the environment is wet and the player is not under a
            // roof.
            if (bonus == 0 || dt <= 0 || !player || player.InLiquid() || (EnvMan.instance && EnvMan.IsWet() &&
                    !(bool)HarmonyLib.AccessTools.Method(typeof(Character), "IsUnderRoof").Invoke(player, null)))
                return;
            // The natural increase is clamped to between 0 and 61 times dt. Example: dt 0.02 with
            // a natural 0.02 and bonus 0.25 adds 0.005, so the wet timer runs 1.25 times as fast.
            float naturalDt = Mathf.Clamp(___m_time - __state, 0, dt * 61f);
            ___m_time += naturalDt * bonus;
        }
    }
}
