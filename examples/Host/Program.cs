// The example host: loads the plug-in as BepInEx does, builds the stand-in world, then takes the
// player's commands from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using FireSalts;
using UnityEngine;

// Loads the plug-in assembly through the loader, which must yield exactly one plug-in because
// Single throws otherwise, builds the world, then dispatches each line of standard input on its
// first word, with the second word as the usual argument. Names of fires, salts, items and
// settings are resolved in switch guards, so a name that matches nothing falls through to the
// default message.
var plugin = Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FireSalts.dll"))).Single();
World.Build();
var player = World.Player;
Console.WriteLine("Type help for the commands.");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    string arg = words.Length > 1 ? words[1] : "";
    switch (words[0])
    {
        case "help":
            Console.WriteLine("status | craft <salt> | goto <fire> | move <x> <z> | use <salt> | toss <salt> [fire] | wait <seconds> | out <fire> | fuel <fire>\n" +
                "set <Visuals|Sound|Volume> <value> | sit | stand | rest <seconds> | wet | equip <item> | build | chop | mine | hit | unload | quit\n" +
                "salts: Seaglass Roseember Moonviolet Verdant Frostglass Sunamber Aurora Prismatic Cinderblend; fires: fire_pit hearth bonfire");
            break;
        case "status": Status(); break;
        case "craft":
            // Recipes are found by their item prefab's name, so craft Seaglass looks for
            // FireSalts_Seaglass; the truthiness checks skip recipes that are destroyed or have no
            // item.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == "FireSalts_" + arg);
            if (recipe == null) Console.WriteLine("No recipe for " + arg + ".");
            else player.Craft(recipe);
            break;
        case "goto" when Fire(arg) is { } fire: World.Goto(fire); break;
        case "move":
            // Height is always 0 and an unreadable coordinate becomes 0; clearing the hover target
            // leaves use with no fire until something sets it again.
            player.transform.position = new Vector3(Number(arg), 0, Number(words.Length > 2 ? words[2] : "0"));
            player.SetHoverObject(null);
            break;
        case "use" when Salt(arg) is { } salt: player.UseHotbarItem(salt); break;
        case "toss" when Salt(arg) is { } salt:
            var drop = player.DropItem(salt, 1);
            var into = words.Length > 2 ? Fire(words[2]) : null;
            // With a fire named, the drop is moved to half a metre above that fire; otherwise it
            // stays where DropItem put it, ahead of the player.
            if (into != null) drop.transform.position = into.transform.position + Vector3.up * .5f;
            Console.WriteLine("Tossed one " + salt.m_shared.m_name + (into != null ? " into the " + words[2] : " at your feet") + ".");
            break;
        case "wait": World.Run(Number(arg)); break;
        // Both out and fuel act on the fire's ZDO: out sets its fuel value to 0, and fuel adds one
        // to it, with an unset value read as 0.
        case "out" when Fire(arg) is { } fire: fire.GetComponent<ZNetView>().GetZDO().Set(Fireplace.FuelKey, 0f); break;
        case "fuel" when Fire(arg) is { } fire:
            var zdo = fire.GetComponent<ZNetView>().GetZDO();
            zdo.Set(Fireplace.FuelKey, zdo.GetFloat(Fireplace.FuelKey) + 1);
            break;
        // The configuration indexer gives null for a key never bound under Client, so an unknown
        // setting falls through to default; the text is converted to the entry's current type and
        // clamped to any range, and the echo reads the stored value back.
        case "set" when plugin.Config["Client", arg] is { } entry && words.Length > 2:
            entry.SetSerializedValue(words[2]);
            Console.WriteLine(arg + " = " + entry.BoxedValue);
            break;
        case "sit": player.m_sitting = true; break;
        case "stand": player.m_sitting = false; break;
        case "rest": World.Give<StatusEffect>("Rested", Number(arg)); break;
        case "wet": World.Give<SE_Wet>("Wet", 120); break;
        case "equip" when Item(arg) is { } item: player.EquipItem(item); break;
        case "build":
            Console.WriteLine(player.PlacePiece() ? "Placed a piece." : "Hold a hammer, hoe or cultivator to build.");
            break;
        case "chop": Swing(World.Tree.Damage); break;
        case "mine": Swing(World.Rock.Damage); break;
        case "hit": Swing(World.Creature.Damage); break;
        case "unload":
            // plugin.gameObject is the loader's manager object, which carries every plug-in the
            // loader created, so destroying it unloads them all.
            UnityEngine.Object.Destroy(plugin.gameObject);
            Console.WriteLine("Unloaded the plug-in.");
            break;
        case "quit": Engine.Quit(); return;
        default: Console.WriteLine("Nothing done: unknown command, fire or item; type help."); break;
    }
}
Engine.Quit();

void Status()
{
    foreach (var (name, fire) in World.Fires)
    {
        var runtime = fire.GetComponent<FireRuntime>();
        // A fire without a FireRuntime reads as no salt; the remaining difference is divided by
        // 1e7 to give seconds, so 25,000,000 prints as 2.5 s.
        string salt = runtime && runtime.Active(Plugin.Now, out int id, out long start)
            ? $"{Salts.Get(id).Name} {(Rules.Expiry(start, Rules.DurationSeconds) - Plugin.Now) / 1e7:F1} s left" : "no salt";
        // The flame colour comes from the first particle system under the enabled object, inactive
        // ones included; it prints as a colour only in plain Color mode, and otherwise as the
        // mode's name.
        var flame = fire.m_enabledObject.GetComponentsInChildren<ParticleSystem>(true).First().main.startColor;
        var accents = runtime ? runtime.Visual?.Accents : null;
        long owner = fire.GetComponent<ZNetView>().GetZDO().GetOwner();
        Console.WriteLine($"{name}{(owner == World.LocalSession ? "" : $" (owned by peer {owner})")}: {(fire.IsBurning() ? "burning" : "out")}, {salt}; " +
            $"flame {(flame.mode == ParticleSystemGradientMode.Color ? flame.color : flame.mode)}, light {fire.m_enabledObject.GetComponentsInChildren<Light>(true).First().color}; " +
            $"bursts {accents?.Bursts ?? 0}, particles {accents?.ParticleCount ?? 0}, audio {(accents?.AudioPlaying == true ? $"playing at {accents.AudioPhase:F2} s" : "silent")}");
    }
    Console.WriteLine("inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} {i.m_stack}")));
    var effects = player.GetSEMan().GetStatusEffects();
    var blessing = effects.FirstOrDefault(e => e.name == Blessings.EffectName);
    Console.WriteLine("blessing: " + (blessing ? $"{blessing.m_name}, {blessing.GetRemaningTime():F0} s left: {blessing.m_tooltip.Replace("\n", " ")}" : "none"));
    foreach (var effect in effects.Where(e => e.name is "Rested" or "Wet")) Console.WriteLine($"{effect.name}: {effect.GetRemaningTime():F1} s left");
    // Each value starts at a neutral base, a multiplier of 1 or an amount of 100, and every status
    // effect adjusts it in turn, so an SE_Stats with m_fallDamageModifier of -0.5 turns fall
    // damage 100 into 50.
    float regen = 1, fall = 100, sneak = 100, tool = 100;
    var seman = player.GetSEMan();
    seman.ModifyHealthRegen(ref regen);
    seman.ModifyFallDamage(100, ref fall);
    seman.ModifySneakStaminaUsage(100, ref sneak);
    seman.ModifyHomeItemStaminaUsage(100, ref tool);
    var held = player.GetRightItem();
    Console.WriteLine($"stamina {player.GetStamina():F2}; held {(held == null ? "nothing" : $"{held.m_shared.m_name}, durability {held.m_durability:F2}")}; " +
        $"on a base of 100: health regeneration {regen * 100:F1}, fall damage {fall:F1}, sneak stamina {sneak:F1}, tool stamina {tool:F1}");
    Console.WriteLine("settings: " + string.Join(", ", plugin.Config.Entries.Select(e => e.Key + " " + e.BoxedValue)));
}

Fireplace Fire(string name) => World.Fires.GetValueOrDefault(name);

ItemDrop.ItemData Item(string name) => player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);

// Salt names are looked up with " Salts" appended, so use Seaglass looks for the item Seaglass
// Salts.
ItemDrop.ItemData Salt(string name) => Item(name + " Salts");

// Reads with the invariant culture and gives 0 for anything unreadable, so 2.5 gives 2.5 but 2,5
// gives 0.
float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;

void Swing(Action<HitData> target)
{
    if (player.GetRightItem() == null) { Console.WriteLine("Nothing to swing; equip a tool."); return; }
    // StartAttack pays the held item's attack stamina, or fails when stamina is short, and in that
    // case no hit reaches the target.
    bool swung = player.StartAttack();
    if (swung) target(player.Hit());
    Console.WriteLine((swung ? "Swung" : "Too tired to swing") + $"; stamina {player.GetStamina():F2}.");
}
