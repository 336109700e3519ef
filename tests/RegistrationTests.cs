/*
 * Checks what loading the plug-in registers and what unloading or quitting removes. Every salt
 * must appear as an item, a network prefab and one workbench recipe making three, with a distinct
 * icon and a tinted copy of the base material. A second database shows recipes waiting for their
 * ingredients and copying adding no duplicates, and destroying the plug-in object strips items,
 * recipes, prefabs, the blessing and live fire runtimes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FireSalts.Tests;

public class RegistrationTests : WorldTest
{
    /// <summary>
    /// Each requirement reads as amount then item name, such as "2 Resin".
    /// </summary>
    private static string[] Requirements(Recipe recipe) =>
        recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name).ToArray();

    [Fact]
    public void LoadingBindsSettingsAndRegistersSaltsRecipesAndNetworkPrefabs()
    {
        // Visuals and Sound start on; a volume of 3 is held to 1.
        Assert.True(Plugin.Visuals.Value && Plugin.Sound.Value);
        Plugin.Volume.Value = 3;
        Assert.Equal(1, Plugin.Volume.Value);

        // Each drawn icon differs, so a blend is told from the salt of its own colour by its pips.
        var icons = new HashSet<string>();
        foreach (var salt in Salts.All)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(salt.Prefab);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((salt.Name, 20, .1f), (shared.m_name, shared.m_maxStackSize, shared.m_weight));
            Assert.True(shared.m_icons.Single());
            // The icon's pixels joined into one string serve as its key, and Add returns false on
            // a repeat, so two identical icons fail here.
            Assert.True(icons.Add(string.Join(" ", shared.m_icons[0].texture.GetPixels())));
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(salt.Prefab));
            // The null check skips recipes without an item; only the recipe whose item is this
            // prefab may match.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == prefab);
            Assert.Equal((3, "piece_workbench"), (recipe.m_amount, recipe.m_craftingStation.name));
        }
        // Seaglass takes 2 Resin, 1 Coal and 1 GreydwarfEye; Cinderblend takes one each of three
        // salts and 1 Coal.
        Assert.Equal(new[] { "2 Resin", "1 Coal", "1 GreydwarfEye" }, Requirements(ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_FireSalts_Seaglass")));
        Assert.Equal(new[] { "1 FireSalts_Roseember", "1 FireSalts_Moonviolet", "1 FireSalts_Sunamber", "1 Coal" },
            Requirements(ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_FireSalts_Cinderblend")));
        // The tinted material is a copy, and Resin keeps its own colour.
        var resin = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<MeshRenderer>().sharedMaterial;
        var seaglass = ObjectDB.instance.GetItemPrefab("FireSalts_Seaglass").GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal((new Color(.8f, .55f, .2f), new Color(.12f, 1, .68f)), (resin.GetColor("_Color"), seaglass.GetColor("_Color")));
    }

    [Fact]
    public void CraftingTakesTheRecipesIngredientsAndGivesThree()
    {
        Craft("Seaglass");
        Assert.Equal((3, 48, 49, 49), (Salt("Seaglass").m_stack, Player.GetInventory().CountItems("Resin"),
            Player.GetInventory().CountItems("Coal"), Player.GetInventory().CountItems("GreydwarfEye")));
        Assert.False(Player.Craft(ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_FireSalts_Aurora")));
        Assert.Equal("Missing 1 Moonviolet Salts, 1 Verdant Salts.", Player.m_lastMessage);
    }

    [Fact]
    public void ARecipeWaitsForItsIngredientAndCopyingAddsNoDuplicates()
    {
        // Filled while inactive with only Resin and Coal, so that its Awake sees just those two.
        var go = new GameObject("_Second");
        go.SetActive(false);
        var second = go.AddComponent<ObjectDB>();
        second.m_items.AddRange(World.Database.m_items.Where(i => i.name is "Resin" or "Coal"));
        go.SetActive(true);
        // Only these three appear; the other salt recipes wait for ingredients this database
        // lacks.
        Assert.Equal(new[] { "Recipe_FireSalts_Aurora", "Recipe_FireSalts_Prismatic", "Recipe_FireSalts_Cinderblend" },
            second.m_recipes.Select(r => r.name));

        // After copying, the items match the main database, all 9 salt recipes are present and
        // none appears twice.
        second.CopyOtherDB(World.Database);
        Assert.Equal(World.Database.m_items, second.m_items);
        Assert.Equal(9, second.m_recipes.Count(r => r.name.StartsWith("Recipe_FireSalts_")));
        Assert.Equal(second.m_recipes.Count, second.m_recipes.Distinct().Count());
    }

    [Fact]
    public void UnloadingRemovesItemsRecipesNetworkPrefabsAndTheBlessing()
    {
        Bless(3);
        Assert.NotNull(Player.GetSEMan().GetStatusEffect(Blessings.EffectName.GetStableHashCode()));
        // Destroying the plug-in's object is the unload path checked below.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Assert.All(Salts.All, s => Assert.Null(ObjectDB.instance.GetItemPrefab(s.Prefab)));
        Assert.All(Salts.All, s => Assert.Null(ZNetScene.instance.GetPrefab(s.Prefab)));
        Assert.Equal(new[] { "Recipe_Hoe" }, ObjectDB.instance.m_recipes.Select(r => r.name));
        Assert.Null(Player.GetSEMan().GetStatusEffect(Blessings.EffectName.GetStableHashCode()));
        Assert.Empty(FireRuntime.Live);

        // Quitting destroys the plug-in's own objects and leaves the game's databases as they are.
        World.Reset();
        Load();
        var prefabs = Salts.All.Select(s => ObjectDB.instance.GetItemPrefab(s.Prefab)).ToArray();
        // Quitting destroys the salt prefabs, which then test false as destroyed Unity objects;
        // the main database keeps 10 recipes, the 9 salt ones and the Hoe.
        Engine.Quit();
        Assert.All(prefabs, p => Assert.False(p));
        Assert.Equal(10, World.Database.m_recipes.Count);
    }
}
