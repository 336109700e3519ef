// Stand-in for the game's characters: the player and its inventory, stamina and hover target, the
// HUD's messages, status effects and their manager, the weather, and what can be hit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_raining;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Wetness here is a single raining flag, while the game reads it from the current environment.
    /// </summary>
    public static bool IsWet() => instance && instance.m_raining;
}

public sealed class HitData
{
    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public struct DamageTypes { public float m_damage, m_chop, m_pickaxe; }
}

public class Character : MonoBehaviour
{
    public float m_health = 100;
    public bool m_dead, m_inAttack, m_teleporting, m_inLiquid, m_underRoof;
    protected ZNetView m_nview;
    protected SEMan m_seman;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_seman = new SEMan(this); }
    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public bool IsDead() => m_dead;
    public bool InAttack() => m_inAttack;
    public bool IsTeleporting() => m_teleporting;
    public bool InLiquid() => m_inLiquid;
    private bool IsUnderRoof() => m_underRoof;
    public virtual void Message(MessageHud.MessageType type, string msg) { }

    /// <summary>
    /// Damage here is subtracted as the plain sum of three damage types, with none of the game's
    /// resistances or networked hit handling.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_damage + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    protected ItemDrop.ItemData m_rightItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5;
    public float m_stamina = 100, m_maxStamina = 100;
    public bool m_sitting;
    public string m_lastMessage = "";
    private GameObject m_hovering;
    private long m_playerID = 1001;

    protected override void Awake() { base.Awake(); if (m_nview.IsOwner()) m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    protected override void Update()
    {
        base.Update();
        // Picks up what may be auto-picked up within 1.5 m.
        foreach (var drop in ItemDrop.instances.ToArray())
            if (drop && drop.m_autoPickup && drop.CanPickup() && Vector3.Distance(drop.transform.position, transform.position) <= 1.5f)
            {
                m_inventory.AddItem(drop.m_itemData.m_dropPrefab, drop.m_itemData.m_stack);
                Destroy(drop.gameObject);
            }
    }

    /// <summary>
    /// Messages go to the console and to m_lastMessage here, not to the HUD as in the game.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg) { m_lastMessage = msg; Console.WriteLine("HUD: " + msg); }
    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject hovering) => m_hovering = hovering;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool IsSitting() => m_sitting;
    public long GetPlayerID() => m_playerID;
    public float GetStamina() => m_stamina;
    public void UseStamina(float amount) => m_stamina = Math.Max(0, m_stamina - amount);
    public void AddStamina(float amount) => m_stamina = Math.Min(m_maxStamina, m_stamina + amount);

    /// <summary>Uses a hotbar item on what the player looks at; what takes no item says so.</summary>
    public void UseHotbarItem(ItemDrop.ItemData item)
    {
        var fire = m_hovering ? m_hovering.GetComponentInParent<Fireplace>() : null;
        if (fire == null || !fire.UseItem(this, item)) Message(MessageHud.MessageType.Center, "Can't use " + item.m_shared.m_name + " on that.");
    }

    /// <summary>Drops part of a stack in front of the player, as a dropped item with its own ZDO.</summary>
    public ItemDrop DropItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.RemoveItem(item, amount)) return null;
        var go = Instantiate(item.m_dropPrefab, transform.position + transform.forward * .7f + Vector3.up * .5f, Quaternion.identity);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.Save();
        drop.OnPlayerDrop();
        drop.AutoStackItems();
        return drop;
    }

    /// <summary>
    /// Crafts a recipe at its station: its requirements leave the inventory and its amount joins it;
    /// otherwise says what is missing.
    /// </summary>
    public bool Craft(Recipe recipe)
    {
        if (recipe.m_craftingStation && !CraftingStation.Exists(recipe.m_craftingStation.m_name))
        { Message(MessageHud.MessageType.Center, "Requires a " + recipe.m_craftingStation.m_name + "."); return false; }
        var missing = recipe.m_resources.Where(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
            .Select(r => r.m_amount + " " + r.m_resItem.m_itemData.m_shared.m_name).ToArray();
        if (missing.Length > 0) { Message(MessageHud.MessageType.Center, "Missing " + string.Join(", ", missing) + "."); return false; }
        foreach (var r in recipe.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        Message(MessageHud.MessageType.Center, "Crafted " + recipe.m_amount + " " + recipe.m_item.m_itemData.m_shared.m_name + " from " +
            string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.m_itemData.m_shared.m_name)) + ".");
        return true;
    }

    /// <summary>Places a piece with the tool in hand: pays its stamina and wears it down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece()
    {
        var tool = m_rightItem;
        if (tool == null || tool.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool) return false;
        float stamina = tool.m_shared.m_attackStamina;
        m_seman.ModifyHomeItemStaminaUsage(stamina, ref stamina);
        UseStamina(stamina);
        if (tool.m_shared.m_useDurability) tool.m_durability = Math.Max(0, tool.m_durability - tool.m_shared.m_useDurabilityDrain);
        return true;
    }

    /// <summary>Starts a swing with the weapon in hand, paying its stamina in full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack()
    {
        var weapon = m_rightItem;
        if (weapon == null || GetStamina() < weapon.m_shared.m_attackStamina) return false;
        UseStamina(weapon.m_shared.m_attackStamina);
        return true;
    }

    /// <summary>The swing's hit on what it reaches, naming this player as the attacker.</summary>
    public HitData Hit() => new() { m_attacker = GetZDOID(), m_damage = m_rightItem?.m_shared.m_damages ?? default };
}

public sealed class TreeBase : MonoBehaviour
{
    public float m_health = 100;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_chop;
}

public sealed class TreeLog : MonoBehaviour
{
    public float m_health = 100;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_chop;
}

public sealed class MineRock : MonoBehaviour
{
    public float m_health = 100;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_pickaxe;
}

public sealed class SEMan
{
    private readonly Character character;
    private readonly List<StatusEffect> effects = new();
    public SEMan(Character character) { this.character = character; }
    public List<StatusEffect> GetStatusEffects() => effects;
    public StatusEffect GetStatusEffect(int nameHash) => effects.FirstOrDefault(e => e.NameHash() == nameHash);

    /// <summary>Adds a copy of the effect, or restarts the one already there with that name.</summary>
    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false)
    {
        var existing = GetStatusEffect(effect.NameHash());
        if (existing != null) { if (resetTime) existing.m_time = 0; return existing; }
        var copy = UnityEngine.Object.Instantiate(effect);
        copy.name = effect.name;
        copy.m_character = character;
        effects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => effects.RemoveAll(e => e.NameHash() == nameHash) > 0;

    public void Update(float dt)
    {
        foreach (var effect in effects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) effects.Remove(effect);
        }
    }

    public void ModifyHealthRegen(ref float multiplier) { foreach (var e in effects) e.ModifyHealthRegen(ref multiplier); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var e in effects) e.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifySneakStaminaUsage(float baseStamina, ref float stamina) { foreach (var e in effects) e.ModifySneakStaminaUsage(baseStamina, ref stamina); }
    public void ModifyHomeItemStaminaUsage(float baseStamina, ref float stamina) { foreach (var e in effects) e.ModifyHomeItemStaminaUsage(baseStamina, ref stamina); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual bool IsDone() => m_ttl > 0 && m_time > m_ttl;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifyHealthRegen(ref float multiplier) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifySneakStaminaUsage(float baseStamina, ref float stamina) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStamina, ref float stamina) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1;
    public float m_sneakStaminaUseModifier;
    public float m_fallDamageModifier;
    public override void ModifyHealthRegen(ref float multiplier) => multiplier *= m_healthRegenMultiplier;
    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage += baseDamage * m_fallDamageModifier;
    public override void ModifySneakStaminaUsage(float baseStamina, ref float stamina) => stamina += baseStamina * m_sneakStaminaUseModifier;
}

public sealed class SE_Wet : SE_Stats
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
}
