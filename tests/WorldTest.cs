using System;
using System.Linq;
using BepInEx.Bootstrap;
using FireSalts;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FireSalts.Tests;

/// <summary>
/// Each test loads the plug-in as the loader does into a fresh world, and unloads it after.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected readonly Plugin Plugin;
    protected static Player Player => World.Player;

    protected WorldTest() => Plugin = Load();

    /// <summary>Loads the plug-in as the loader does, then builds the world, so that it sees every Awake.</summary>
    protected static Plugin Load()
    {
        var plugin = (Plugin)Chainloader.Load(typeof(Plugin).Assembly).Single();
        World.Build();
        return plugin;
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        World.Reset();
    }

    protected static ItemDrop.ItemData Salt(string name) =>
        Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name + " Salts");

    /// <summary>Crafts a salt, and first the salts that a blend takes.</summary>
    protected static ItemDrop.ItemData Craft(string name)
    {
        var recipe = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_FireSalts_" + name);
        foreach (var input in recipe.m_resources.Select(r => r.m_resItem.name).Where(n => n.StartsWith("FireSalts_")))
            if (Salt(input[10..]) == null) Craft(input[10..]);
        Assert.True(Player.Craft(recipe));
        return Salt(name);
    }

    protected static Fireplace Fire(string name) => World.Fires[name];
    internal static FireRuntime Runtime(string name) => Fire(name).GetComponent<FireRuntime>();
    protected static ZDO Zdo(Component fire) => fire.GetComponent<ZNetView>().GetZDO();
    protected static int ActiveSalt(string name) => Runtime(name).Active(Plugin.Now, out int salt, out _) ? salt : 0;

    protected static void Goto(string name) => World.Goto(Fire(name));

    /// <summary>Salts a fire as the owner's use does.</summary>
    protected static void UseOn(string fire, string salt)
    {
        Goto(fire);
        Player.UseHotbarItem(Salt(salt) ?? Craft(salt));
    }

    protected static void Rest(float seconds) => World.Give<StatusEffect>("Rested", seconds);

    /// <summary>Earns a salt's blessing by sitting 10 s, while Rested, by the fire pit salted with it.</summary>
    protected static void Bless(int salt)
    {
        Rest(300);
        Zdo(Fire("fire_pit")).Set(Rules.StateKey, Rules.Pack(salt, Plugin.Now));
        Goto("fire_pit");
        Player.m_sitting = true;
        World.Run(10.5f);
        Player.m_sitting = false;
    }
}
