/*
 * Checks how a salt reaches a fire: used on it directly, sent through the owning peer, or tossed
 * onto it. The tests trace the refusals and their messages, the timeout when an owner cannot be
 * reached, the 12 s arming window and the nearest-fire rule for thrown salts, and how long a
 * salting lasts. The pure rules behind these, state parsing, expiry, arming, fire volumes and the
 * reaction's rollback, are checked with fixed tick values.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FireSalts.Tests;

public class UseTests : WorldTest
{
    [Fact]
    public void UseOnAnOwnedFireTakesOneSaltAndRefusesWhatItMust()
    {
        Craft("Seaglass");
        UseOn("fire_pit", "Seaglass");
        // Crafting gives 3 Seaglass; one use leaves 2 and sets salt id 1 on the pit.
        Assert.Equal((2, 1, "Added Seaglass Salts to the fire."), (Salt("Seaglass").m_stack, ActiveSalt("fire_pit"), Player.m_lastMessage));

        // The pit already holds a salt, so Roseember is refused and its stack stays 3.
        UseOn("fire_pit", "Roseember");
        Assert.Equal((3, "This fire already has salts or is being used."), (Salt("Roseember").m_stack, Player.m_lastMessage));

        // With its fuel set to 0 the hearth is not burning and is refused.
        Zdo(Fire("hearth")).Set(Fireplace.FuelKey, 0f);
        UseOn("hearth", "Roseember");
        Assert.Equal((3, "The fire must be burning."), (Salt("Roseember").m_stack, Player.m_lastMessage));

        // A Fireplace on an object that is none of the three fire prefabs is refused.
        var torch = new GameObject("torch");
        torch.SetActive(false);
        torch.AddComponent<ZNetView>();
        torch.AddComponent<Fireplace>();
        torch.SetActive(true);
        Player.SetHoverObject(torch);
        Player.UseHotbarItem(Salt("Roseember"));
        Assert.Equal((3, "Use salts on a campfire, hearth or bonfire."), (Salt("Roseember").m_stack, Player.m_lastMessage));

        Goto("bonfire");
        // Resin is not a salt, so using it names the item and changes nothing.
        Player.UseHotbarItem(Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "Resin"));
        Assert.Equal("Can't use Resin on that.", Player.m_lastMessage);
    }

    [Fact]
    public void UseOnAnotherPeersFireGoesThroughItsOwnerOrTimesOut()
    {
        UseOn("bonfire", "Verdant");
        // Right after use the local session owns the bonfire, yet the salt only lands after a 0.2
        // s run: id 4, Verdant down to 2, lease cleared.
        Assert.Equal(World.LocalSession, Zdo(Fire("bonfire")).GetOwner());
        Assert.Equal(0, ActiveSalt("bonfire"));
        World.Run(.2f);
        Assert.Equal((4, 2, ""), (ActiveSalt("bonfire"), Salt("Verdant").m_stack, Zdo(Fire("bonfire")).GetString(DirectUse.LeaseKey)));

        Zdo(Fire("hearth")).SetOwner(World.OtherSession);
        // The hearth's owner can't be reached: the added message still stands at 4.9 s, and by 5.2
        // s the use has timed out with no salt set and the stack still 2.
        ZDOMan.instance.m_unreachable.Add(World.OtherSession);
        UseOn("hearth", "Verdant");
        World.Run(4.9f);
        Assert.Equal("Added Verdant Salts to the fire.", Player.m_lastMessage);
        World.Run(.3f);
        Assert.Equal((0, 2, "Fire use timed out; your salt was kept."), (ActiveSalt("hearth"), Salt("Verdant").m_stack, Player.m_lastMessage));
    }

    [Fact]
    public void TheOwnerRefusesARequestForAPlayerItsSenderDoesNotOwn()
    {
        Craft("Verdant");
        Player.GetComponent<ZNetView>().GetZDO().SetOwner(World.OtherSession);
        // Refused twice: first because the player's object is owned by the other session, then
        // with a 31-character token though the sender owns it; the lease stays empty both times.
        DirectUse.Request(Runtime("hearth"), World.LocalSession, Player.GetZDOID(), new string('a', 32));
        Assert.Equal("", Zdo(Fire("hearth")).GetString(DirectUse.LeaseKey));
        Player.GetComponent<ZNetView>().GetZDO().SetOwner(World.LocalSession);
        DirectUse.Request(Runtime("hearth"), World.LocalSession, Player.GetZDOID(), new string('a', 31));
        Assert.Equal("", Zdo(Fire("hearth")).GetString(DirectUse.LeaseKey));
    }

    private static ItemDrop Toss(string salt, string fire)
    {
        // Uses the salt stack the player has, else crafts one, drops a single salt and may lift it
        // 0.5 m above a fire.
        var drop = Player.DropItem(Salt(salt) ?? Craft(salt), 1);
        if (fire != null) drop.transform.position = Fire(fire).transform.position + Vector3.up * .5f;
        return drop;
    }

    [Fact]
    public void ATossedSaltIsArmedAndConsumedOnceOnlyByTheNearestFire()
    {
        var first = Toss("Sunamber", null);
        var second = Toss("Sunamber", null);
        // A tossed salt is not picked up again by walking over it, and after 0.2 s away from any
        // fire both still exist.
        Assert.False(first.m_autoPickup);
        World.Run(.2f);
        Assert.True(first && second);

        // After 13 s the salts are past the 12 s arming window, so one moved onto the hearth is
        // not consumed.
        World.Run(13);
        first.transform.position = Fire("hearth").transform.position + Vector3.up * .5f;
        World.Run(.5f);
        Assert.True(first);
        Assert.Equal(0, ActiveSalt("hearth"));

        // The hearth stands 0.6 m from the fire pit, which scans first, and the salt lands nearer
        // the hearth, inside both.
        Fire("hearth").transform.position = new Vector3(.6f, 0, 0);
        var tossed = Toss("Sunamber", null);
        // At x = 0.45 the salt is 0.45 m from the pit and 0.15 m from the hearth; the hearth takes
        // it (id 6) though the pit scans first.
        tossed.transform.position = new Vector3(.45f, .5f, 0);
        World.Run(.5f);
        Assert.False(tossed);
        Assert.Equal((0, 6), (ActiveSalt("fire_pit"), ActiveSalt("hearth")));
        // The two salts tossed earlier are still there.
        Assert.True(first && second);
    }

    [Fact]
    public void ASaltingLastsThirtySecondsOrUntilTheFireGoesOut()
    {
        UseOn("fire_pit", "Seaglass");
        UseOn("hearth", "Frostglass");
        // Both saltings still stand at 29.8 s; emptying the hearth's fuel clears its state within
        // 0.2 s, and the pit's clears by 30.3 s.
        World.Run(29.8f);
        Assert.Equal((1, 5), (ActiveSalt("fire_pit"), ActiveSalt("hearth")));
        Zdo(Fire("hearth")).Set(Fireplace.FuelKey, 0f);
        World.Run(.2f);
        Assert.Equal("", Zdo(Fire("hearth")).GetString(Rules.StateKey));
        World.Run(.3f);
        Assert.Equal("", Zdo(Fire("fire_pit")).GetString(Rules.StateKey));
    }

    [Fact]
    public void TheStateAndArmingRules()
    {
        long now = 600_000_000;
        // States are "salt:start" in ticks of 10,000,000 a second; here the start is 10 s before
        // now.
        Assert.True(Rules.TryState("3:500000000", now, out int salt, out long start));
        Assert.Equal((3, 500_000_000L), (salt, start));
        // Refused: empty, salt 0 or 10, a sign, whitespace, an extra field, a start in the future,
        // one 30.0000001 s old (600M minus 299,999,999 ticks), an oversize number.
        foreach (var raw in new[] { "", "0:500000000", "10:500000000", "3:+500000000", " 3:500000000", "3:500000000:1", "3:700000000", "3:299999999", "3:" + new string('1', 23) })
            Assert.False(Rules.TryState(raw, now, out _, out _), raw);
        Assert.False(Rules.TryState("3:500000000", 0, out _, out _));

        // A start of 0 gives 0, a sum past the DateTime range gives 0, and 1 plus 30 s of ticks
        // gives 300,000,001.
        Assert.Equal((0L, 0L, 300_000_001L), (Rules.Expiry(0, 30), Rules.Expiry(System.DateTime.MaxValue.Ticks - 10, 30), Rules.Expiry(1, 30)));
        // Salt 10 is out of range, so nothing is packed.
        Assert.Equal("", Rules.Pack(10, now));

        // Armed only while the limit is more than now and at most 12 s (120,000,000 ticks) ahead;
        // a now of 0 never counts.
        Assert.True(Rules.IsArmed(now + 120_000_000, now));
        Assert.False(Rules.IsArmed(now + 120_000_001, now));
        Assert.False(Rules.IsArmed(now, now));
        Assert.False(Rules.IsArmed(now + 1, 0));
    }

    [Fact]
    public void EachFiresVolume()
    {
        Assert.True(Rules.InVolume("fire_pit", .5f, 1.1f, .5f));
        Assert.False(Rules.InVolume("fire_pit", .6f, .5f, .6f));
        Assert.True(Rules.InVolume("hearth", .8f, 1.3f, -1.35f));
        Assert.False(Rules.InVolume("hearth", .8f, .02f, 0));
        Assert.True(Rules.InVolume("bonfire", 1.1f, 2.8f, 0));
        Assert.False(Rules.InVolume("bonfire", 0, .1f, 0));
        Assert.False(Rules.InVolume("piece_workbench", 0, .5f, 0));
        // An unknown prefab or a NaN coordinate is never inside.
        Assert.False(Rules.InVolume("fire_pit", float.NaN, .5f, 0));
    }

    [Fact]
    public void AReactionPutsTheArmedTimeBackWhenRemovalFails()
    {
        long armed = 0, now = 600_000_000, until = now + 50_000_000;
        string published = null;
        // Removal failing puts the armed time back to until and publishes nothing; success clears
        // it and publishes salt 2 with now; until equal to now fails.
        Assert.False(Reaction.Apply(2, now, until, v => armed = v, () => false, s => published = s));
        Assert.Equal((until, (string)null), (armed, published));
        Assert.True(Reaction.Apply(2, now, until, v => armed = v, () => true, s => published = s));
        Assert.Equal((0L, "2:600000000"), (armed, published));
        Assert.False(Reaction.Apply(2, now, now, v => armed = v, () => true, s => published = s));
    }
}
