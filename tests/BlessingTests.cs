/*
 * Checks the blessing a salted fire gives: it comes once to a rested player who sits ten seconds
 * by the fire, and the Prismatic salt picks one of the first six. The checks also cover
 * BlessingState's clock rules and how drying speed, the status-effect hooks, tool durability and
 * chopping stamina change under each blessing. The world is built anew by the shared base for each
 * test, and Bless, UseOn and Rest set up the player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FireSalts.Tests;

public class BlessingTests : WorldTest
{
    /// <summary>
    /// Found by the stable hash of the effect name; null once the blessing has ended or was never
    /// given.
    /// </summary>
    private static StatusEffect Blessing => Player.GetSEMan().GetStatusEffect(Blessings.EffectName.GetStableHashCode());

    /// <summary>
    /// Takes the first inventory item with that shared name, so the name must be present.
    /// </summary>
    private static void Equip(string name) => Player.EquipItem(Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name));

    [Fact]
    public void SittingTenSecondsByASaltedFireWhileRestedGrantsItsBlessingOnce()
    {
        // The hearth is salted while the player is not rested, so 10.5 s of sitting grants
        // nothing.
        UseOn("hearth", "Seaglass");
        Player.m_sitting = true;
        World.Run(10.5f);
        Assert.Equal(0, Blessings.Current(Player));

        // Rested this time: nothing at 9.6 s, Verdant (id 4) by 10.2 s, with 1.5 to 2 s left on
        // it.
        Rest(12);
        UseOn("fire_pit", "Verdant");
        World.Run(9.6f);
        Assert.Equal(0, Blessings.Current(Player));
        World.Run(.6f);
        Assert.Equal((4, "Verdant blessing"), (Blessings.Current(Player), Blessing.m_name));
        Assert.InRange(Blessing.GetRemaningTime(), 1.5f, 2);

        // At 12.7 s the blessing has ended, and even with a fresh 60 s rest another 10.5 s by the
        // same fire grants no second one.
        World.Run(2.5f);
        Assert.Equal(0, Blessings.Current(Player));
        Assert.Null(Blessing);
        Rest(60);
        World.Run(10.5f);
        Assert.Equal(0, Blessings.Current(Player));
    }

    [Fact]
    public void PrismaticGrantsOneOfTheFirstSix()
    {
        Bless(8);
        Assert.InRange(Blessings.Current(Player), 1, 6);
        // The same key always picks the same salt; 50 keys all fall in 1 to 6 and reach all six;
        // any id but 8 comes back as it is.
        Assert.Equal(BlessingRules.Select(8, "a"), BlessingRules.Select(8, "a"));
        Assert.All(Enumerable.Range(0, 50), i => Assert.InRange(BlessingRules.Select(8, "key" + i), 1, 6));
        Assert.Equal(6, Enumerable.Range(0, 50).Select(i => BlessingRules.Select(8, "key" + i)).Distinct().Count());
        Assert.Equal(9, BlessingRules.Select(9, "a"));
    }

    [Fact]
    public void TheStateRestartsWhenTheClockRunsBackAndForgetsRewardsAfterThirtySeconds()
    {
        var state = new BlessingState();
        // Traced: the first tick at 100 only starts the count; at 110, 10 s on, it rewards salt 1,
        // expiring at 110 + 50 = 160. Going back to 105 clears the active salt but keeps k
        // rewarded; by 140, 30 s after 110, k is forgotten, and 150 rewards again.
        Assert.Null(state.Tick(100, "k", 1, true, 50));
        Assert.Equal(1, state.Tick(110, "k", 1, true, 50));
        Assert.Equal((1, 160d), (state.ActiveSaltId, state.ExpiresAt));
        Assert.Null(state.Tick(105, "k", 1, true, 50));
        Assert.Equal((0, true), (state.ActiveSaltId, state.HasRewarded("k")));
        Assert.Null(state.Tick(140, "k", 1, true, 50));
        Assert.False(state.HasRewarded("k"));
        Assert.Equal(1, state.Tick(150, "k", 1, true, 50));
    }

    [Fact]
    public void DryingIsFasterOutOfLiquidAndRain()
    {
        Bless(1);
        var wet = World.Give<SE_Wet>("Wet", 120);
        // Measures how far the Wet effect's time moves in one second: 1.25 blessed and dry, 1 in
        // water or in rain, 1.25 again under a roof in rain, 1.125 under blessing 7.
        float Dried() { float before = wet.m_time; World.Run(1); return wet.m_time - before; }
        Assert.Equal(1.25f, Dried(), 3);
        Player.m_inLiquid = true;
        Assert.Equal(1, Dried(), 3);
        Player.m_inLiquid = false;
        EnvMan.instance.m_raining = true;
        Assert.Equal(1, Dried(), 3);
        Player.m_underRoof = true;
        Assert.Equal(1.25f, Dried(), 3);

        Bless(7);
        Assert.Equal(1.125f, Dried(), 3);
    }

    private static (float regen, float fall, float sneak, float tool) Hooks()
    {
        // Regen starts at 1 and the others at 100, so the results read as a factor and as
        // percentages.
        float regen = 1, fall = 100, sneak = 100, tool = 100;
        Player.GetSEMan().ModifyHealthRegen(ref regen);
        Player.GetSEMan().ModifyFallDamage(100, ref fall);
        Player.GetSEMan().ModifySneakStaminaUsage(100, ref sneak);
        Player.GetSEMan().ModifyHomeItemStaminaUsage(100, ref tool);
        return (regen, fall, sneak, tool);
    }

    [Fact]
    public void BlessingsChangeWhatTheEffectHooksReturn()
    {
        Bless(2);
        // Blessing 2 gives 1.1 regen, 3 sneak 85, 5 fall damage 85, 7 sneak 92.5, and 6 cuts
        // home-tool stamina to 85 only while the hammer, not the axe, is held.
        Assert.Equal((1.1f, 100f, 100f, 100f), Hooks());
        Bless(3);
        Assert.Equal((1f, 100f, 85f, 100f), Hooks());
        Bless(5);
        Assert.Equal((1f, 85f, 100f, 100f), Hooks());
        Bless(7);
        Assert.Equal((1f, 100f, 92.5f, 100f), Hooks());
        Bless(6);
        Equip("Axe");
        Assert.Equal((1f, 100f, 100f, 100f), Hooks());
        Equip("Hammer");
        Assert.Equal((1f, 100f, 100f, 85f), Hooks());
    }

    [Fact]
    public void HomeToolsLoseLessDurability()
    {
        Equip("Hammer");
        // Unblessed, one placement costs the hammer 1 point (100 to 99); under blessing 4 the next
        // costs 0.85, leaving 98.15.
        Assert.True(Player.PlacePiece());
        Assert.Equal(99, Player.GetRightItem().m_durability, 3);
        Bless(4);
        Player.PlacePiece();
        Assert.Equal(98.15f, Player.GetRightItem().m_durability, 3);
        Equip("Axe");
        Player.GetRightItem().m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        // Still blessed, the axe loses a full point though typed as Tool, so its item type alone
        // does not earn the saving.
        Player.PlacePiece();
        Assert.Equal(99, Player.GetRightItem().m_durability, 3);
    }

    [Fact]
    public void AChoppingSwingReturnsStaminaOnceUnlessItHitsACreature()
    {
        // Each swing costs 10 stamina. Hitting a tree and then a log with one swing returns 1.5
        // once (91.5); a swing that hits a creature returns nothing (81.5), nor does a hammer
        // swing at the tree (71.5).
        Bless(9);
        Equip("Axe");
        Player.StartAttack();
        World.Tree.Damage(Player.Hit());
        World.Log.Damage(Player.Hit());
        Assert.Equal(91.5f, Player.GetStamina(), 3);
        Player.StartAttack();
        World.Creature.Damage(Player.Hit());
        World.Rock.Damage(Player.Hit());
        Assert.Equal(81.5f, Player.GetStamina(), 3);
        Equip("Hammer");
        Player.StartAttack();
        World.Tree.Damage(Player.Hit());
        Assert.Equal(71.5f, Player.GetStamina(), 3);
    }
}
