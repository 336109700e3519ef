// The stand-in world, shared by the example and the tests: the item database, the network scene
// with the fire and workbench prefabs, a workbench, three burning fires (the bonfire owned by the
// other peer), the local player with materials and tools, and a tree, a log, a rock and a
// creature to hit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class World
{
    /// <summary>
    /// Session ids: the ZDOMan is built under LocalSession, and OtherSession is given the bonfire
    /// so that using it must go through another owner.
    /// </summary>
    public const long LocalSession = 1, OtherSession = 2;
    /// <summary>
    /// One frame is 0.05 s, so Run steps 20 frames for each second.
    /// </summary>
    public const float FrameSeconds = .05f;
    /// <summary>
    /// The order matters: items[0] is Resin, the single requirement of the Hoe recipe built below.
    /// </summary>
    public static readonly string[] Materials = { "Resin", "Coal", "GreydwarfEye", "Raspberry", "Blueberries", "Thistle", "Flint", "Dandelion" };
    public static readonly string[] HomeTools = { "Hammer", "Hoe", "Cultivator" };
    /// <summary>
    /// Keyed by prefab name; Build fills it and Reset empties it.
    /// </summary>
    public static readonly Dictionary<string, Fireplace> Fires = new();
    public static ObjectDB Database;
    public static ZNetScene Scene;
    public static Player Player;
    public static TreeBase Tree;
    public static TreeLog Log;
    public static MineRock Rock;
    public static Character Creature;

    /// <summary>Builds the world afresh; the plug-in is loaded before, so that it sees every Awake.</summary>
    public static void Build()
    {
        // Made before any ZNetView is added below; Reset sets ZDOMan.instance back to null.
        new ZDOMan(LocalSession);
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        var prefabs = new GameObject("_Prefabs");
        // Kept inactive so that the templates under it stay dormant and only the instances made
        // from them act as live objects.
        prefabs.SetActive(false);
        // Material items stack to 100 and the home tools to 1, as set in Item.
        var items = Materials.Select(n => Item(prefabs, n, ItemType.Material)).Concat(HomeTools.Select(n => Item(prefabs, n, ItemType.Tool))).ToList();
        var axe = Item(prefabs, "Axe", ItemType.OneHandedWeapon);
        // Chop damage 20 on the axe and pickaxe damage 20 on the pickaxe, so the tests can swing
        // them at the tree, log and rock.
        axe.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop = 20;
        var pickaxe = Item(prefabs, "Pickaxe", ItemType.TwoHandedWeapon);
        pickaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pickaxe = 20;
        items.AddRange(new[] { axe, pickaxe });
        var workbench = Child(prefabs, "piece_workbench");
        workbench.AddComponent<ZNetView>();
        workbench.AddComponent<BoxCollider>();
        workbench.AddComponent<CraftingStation>().m_name = "Workbench";
        var fires = new[] { Fire(prefabs, "fire_pit", 1.4f), Fire(prefabs, "hearth", 1.6f), Fire(prefabs, "bonfire", 2.4f) };

        // Filled while inactive, so that when it is switched on its Awake, and any plug-in hook on
        // it, already sees every item and the Hoe recipe.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        Database = main.AddComponent<ObjectDB>();
        Database.m_items.AddRange(items);
        var hoe = ScriptableObject.CreateInstance<Recipe>();
        hoe.name = "Recipe_Hoe";
        hoe.m_item = items.First(i => i.name == "Hoe").GetComponent<ItemDrop>();
        hoe.m_craftingStation = workbench.GetComponent<CraftingStation>();
        // Five of items[0], that is 5 Resin, made at the workbench.
        hoe.m_resources = new[] { new Piece.Requirement { m_resItem = items[0].GetComponent<ItemDrop>(), m_amount = 5 } };
        Database.m_recipes.Add(hoe);
        main.SetActive(true);

        // Same order as the database: the scene gets items, fires and workbench before it is
        // switched on.
        var net = new GameObject("_NetScene");
        net.SetActive(false);
        Scene = net.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(items.Concat(fires).Append(workbench));
        net.SetActive(true);

        // Stands 10 m from the player, who starts at (0, 0, 5).
        Object.Instantiate(workbench, new Vector3(0, 0, -5), Quaternion.identity);
        // The fires stand on the x axis at 0, 5 and 10 m; the hearth alone is turned 90 degrees.
        Fires["fire_pit"] = Object.Instantiate(fires[0], Vector3.zero, Quaternion.identity).GetComponent<Fireplace>();
        Fires["hearth"] = Object.Instantiate(fires[1], new Vector3(5, 0, 0), Quaternion.Euler(0, 90, 0)).GetComponent<Fireplace>();
        Fires["bonfire"] = Object.Instantiate(fires[2], new Vector3(10, 0, 0), Quaternion.identity).GetComponent<Fireplace>();
        Fires["bonfire"].GetComponent<ZNetView>().GetZDO().SetOwner(OtherSession);

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        player.transform.position = new Vector3(0, 0, 5);
        player.AddComponent<ZNetView>();
        Player = player.AddComponent<Player>();
        // Stacks of 50 for materials (max stack 100) and single pieces for tools and weapons (max
        // stack 1).
        foreach (var item in items) Player.GetInventory().AddItem(item, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize > 1 ? 50 : 1);

        // These targets are active and outside the prefab parent; only the creature has a
        // ZNetView.
        Tree = new GameObject("Beech").AddComponent<TreeBase>();
        Log = new GameObject("Beech_log").AddComponent<TreeLog>();
        Rock = new GameObject("rock").AddComponent<MineRock>();
        var creature = new GameObject("Greydwarf");
        creature.AddComponent<ZNetView>();
        Creature = creature.AddComponent<Character>();
    }

    /// <summary>Stands the player 1.5 m from a fire, looking at it.</summary>
    public static void Goto(Fireplace fire)
    {
        // Places the player 1.5 m along +z from the fire and sets it as the hovered object, which
        // is what item use aims at.
        Player.transform.position = fire.transform.position + new Vector3(0, 0, 1.5f);
        Player.SetHoverObject(fire.gameObject);
    }

    /// <summary>Gives the player a status effect of that name and time, in place of one it has.</summary>
    public static T Give<T>(string name, float seconds) where T : StatusEffect
    {
        var effect = ScriptableObject.CreateInstance<T>();
        effect.name = effect.m_name = name;
        effect.m_ttl = seconds;
        // Any effect with the same name hash is removed first, so the one added carries the new
        // time rather than an older one.
        Player.GetSEMan().RemoveStatusEffect(name.GetStableHashCode());
        return (T)Player.GetSEMan().AddStatusEffect(effect);
    }

    /// <summary>Destroys the world and everything left in it.</summary>
    public static void Reset()
    {
        // Build must be called again afterwards; nothing in the world survives this.
        Engine.Clear();
        Fires.Clear();
        ZDOMan.instance = null;
    }

    /// <summary>Runs the frames of the given seconds, 20 a second.</summary>
    public static void Run(float seconds)
    {
        // The frame count is rounded: Run(10.5) gives 210 frames, Run(0.2) gives 4, Run(0.6) gives
        // 12, and a time under half a frame gives none.
        for (int i = 0; i < System.Math.Round(seconds / FrameSeconds); i++) Engine.Frame(FrameSeconds);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the child's local transform as made, at the parent's origin.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Item(GameObject prefabs, string name, ItemType type)
    {
        var go = Child(prefabs, name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
        // Each item gets its own material with one _Color property, which the registration test
        // reads back on Resin.
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(name, new Color(.8f, .55f, .2f), "_Color");
        var data = go.AddComponent<ItemDrop>().m_itemData;
        // The drop prefab points back at the item's own object.
        data.m_dropPrefab = go;
        data.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = type, m_maxStackSize = type == ItemType.Material ? 100 : 1,
            m_useDurability = type != ItemType.Material, m_attackStamina = type == ItemType.Material ? 0 : 10
        };
        return go;
    }

    private static GameObject Fire(GameObject prefabs, string name, float size)
    {
        var go = Child(prefabs, name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        var box = go.AddComponent<BoxCollider>();
        // The collider is half a metre tall and sits on the ground; its footprint is size by size,
        // 1.4, 1.6 or 2.4 m.
        box.center = Vector3.up * .25f;
        box.size = new Vector3(size, .5f, size);
        // Flames, sparks, smoke and the light hang under _enabled, which becomes the Fireplace's
        // enabled object that tinting walks.
        var enabled = Child(go, "_enabled");
        foreach (var part in new[] { "flames", "Sparks", "smoke" })
        {
            var system = Child(enabled, part).AddComponent<ParticleSystem>();
            // The modules are handles that write through to the system, so setting a field on the
            // local copy changes the system.
            var main = system.main;
            main.startColor = new Color(1, .5f, .1f);
            var lifetime = system.colorOverLifetime;
            var gradient = new Gradient();
            // The gradient runs from warm yellow to dark orange while its alpha fades from 1 to 0.
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1, .8f, .3f), 0), new GradientColorKey(new Color(.6f, .2f, .05f), 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            lifetime.color = gradient;
            lifetime.enabled = true;
            // Each particle material exposes _MainTex and _TintColor, the property a fire's tint
            // sets through the renderer's property block.
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(part, new Color(1, .6f, .2f), "_MainTex", "_TintColor");
        }
        Child(enabled, "light").AddComponent<Light>().color = new Color(1, .55f, .2f);
        go.AddComponent<Fireplace>().m_enabledObject = enabled;
        return go;
    }
}
