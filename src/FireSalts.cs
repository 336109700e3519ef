/*
 * Adds nine craftable salts that color a burning fire pit, hearth or bonfire for 30 seconds when
 * used on it, along with the item, recipe and network registration they need. Awake binds client
 * settings and applies every Harmony patch in the assembly. The patches register items and prefabs
 * as the game's object database and scene wake, attach fire runtime to each fireplace, and send
 * salt use on a fire to DirectUse. Update runs its work at most every 0.1 unscaled seconds, and it
 * runs visual selection only when a graphics device exists. Shutdown cancels use, restores or
 * detaches fires, unpatches, then disposes registration.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
namespace FireSalts {
[BepInPlugin(Id,"Fire Salts","0.1.3")]
public sealed class Plugin:BaseUnityPlugin {
 /// <summary>
 /// Also the Harmony ID, so UnpatchAll(Id) in OnDestroy removes only this plugin's patches.
 /// </summary>
 public const string Id="teldalio.firesalts";
 /// <summary>
 /// Set in Awake. OnDestroy clears it only if it still points at this component.
 /// </summary>
 internal static Plugin Instance;
 internal ConfigEntry<bool> Visuals,Sound;
 internal ConfigEntry<float> Volume;
 /// <summary>
 /// nextScan is the unscaled time of the next throttled tick. quitting lets OnDestroy tell
 /// Registration to skip database and scene cleanup.
 /// </summary>
 Harmony harmony;float nextScan;bool quitting;
 /// <summary>
 /// Every patch checks this, so a disabled plugin falls back to the game's own behaviour.
 /// </summary>
 internal static bool Running=>Instance!=null&&Instance.isActiveAndEnabled;
 /// <summary>
 /// Without a graphics device, visual selection and visual ticking are skipped.
 /// </summary>
 internal static bool HasGraphics=>SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null;
 void Awake(){Instance=this;
  Visuals=Config.Bind("Client","Visuals",true,"Show temporary salt colors and bounded sparks. Does not change server consumption or duration.");
  Sound=Config.Bind("Client","Sound",true,"Play decorative crackles and pops within 12 metres.");
  Volume=Config.Bind("Client","Volume",0.7f,new ConfigDescription("Local salt audio gain (0 to 1). Uses a native fire mixer group when available.",new AcceptableValueRange<float>(0,1)));
  harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);Logger.LogInfo("Fire Salts 0.1.3 loaded; native direct use, original particles and licensed synchronized audio. All peers require the same version.");
 }
 /// <summary>
 /// Unscaled time keeps ticking while the time scale is zero. Example: a frame at 5.03 with
 /// nextScan 5.0 runs the tick and sets nextScan to 5.13.
 /// </summary>
 void Update(){if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+.1f;DirectUse.Tick();FireRuntime.TickAuthority();Blessings.Tick();if(HasGraphics)FireRuntime.SelectVisuals();}
 void LateUpdate(){if(HasGraphics)FireRuntime.TickVisuals();}
 /// <summary>
 /// Unity calls this before OnDestroy, so the flag is set by the time Dispose reads it.
 /// </summary>
 void OnApplicationQuit(){quitting=true;DirectUse.Cancel();}
 void OnDisable(){DirectUse.Cancel();FireRuntime.RestoreAll();}
 /// <summary>
 /// Order matters: fires detach before the patches are removed, and the patches are removed before
 /// the prefabs and recipes are destroyed.
 /// </summary>
 void OnDestroy(){DirectUse.Cancel();FireRuntime.DetachAll();if(harmony!=null)harmony.UnpatchAll(Id);Registration.Dispose(quitting);Blessings.Dispose();if(Instance==this)Instance=null;}
 internal static void Log(string message){if(Instance!=null)Instance.Logger.LogInfo(message);}
 internal static void Warn(string message){if(Instance!=null)Instance.Logger.LogWarning(message);}
 /// <summary>
 /// Network time in ticks (10,000,000 per second). It returns 0 when there is no network instance,
 /// and Expiry, IsArmed and TryState all treat 0 as no clock.
 /// </summary>
 internal static long Now=>ZNet.instance==null?0:ZNet.instance.GetTime().Ticks;
 /// <summary>
 /// Both Awake and CopyOtherDB register. The prefab cache and Contains checks make repeat calls add
 /// nothing twice.
 /// </summary>
 [HarmonyPatch(typeof(ObjectDB),"Awake")] static class DatabaseAwake{[HarmonyPostfix]static void Postfix(ObjectDB __instance)=>Registration.RegisterItems(__instance);}
 [HarmonyPatch(typeof(ObjectDB),"CopyOtherDB")] static class DatabaseCopy{[HarmonyPostfix]static void Postfix(ObjectDB __instance)=>Registration.RegisterItems(__instance);}
 [HarmonyPatch(typeof(ZNetScene),"Awake")] static class SceneAwake{[HarmonyPostfix]static void Postfix(ZNetScene __instance)=>Registration.RegisterNetwork(__instance);}
 [HarmonyPatch(typeof(Fireplace),"Awake")] static class FireAwake{[HarmonyPostfix]static void Postfix(Fireplace __instance){if(Running)FireRuntime.Attach(__instance);}}
 /// <summary>
 /// A dropped salt is not picked up automatically.
 /// </summary>
 [HarmonyPatch(typeof(ItemDrop),"Awake")] static class SaltAwake{[HarmonyPostfix]static void Postfix(ItemDrop __instance){if(Salts.Get(__instance)!=null)__instance.m_autoPickup=false;}}
 /// <summary>
 /// Returning false skips the game's ground stacking for salts, so dropped piles stay separate.
 /// </summary>
 [HarmonyPatch(typeof(ItemDrop),"AutoStackItems")] static class SaltGroundStack{[HarmonyPrefix]static bool Prefix(ItemDrop __instance)=>Salts.Get(__instance)==null;}
 /// <summary>
 /// Dropping a salt arms it for 12 seconds, written by the ZDO owner. Example: Now = T stores T +
 /// 120,000,000.
 /// </summary>
 [HarmonyPatch(typeof(ItemDrop),"OnPlayerDrop")] static class ArmToss{[HarmonyPostfix]static void Postfix(ItemDrop __instance){if(!Running||Salts.Get(__instance)==null)return;var z=__instance.GetComponent<ZNetView>();if(z!=null&&z.IsValid()&&z.IsOwner())z.GetZDO().Set(Rules.ArmedKey,Rules.Expiry(Now,Rules.ArmedSeconds));}}
 /// <summary>
 /// Takes over the whole UseItem for salts: __result comes from DirectUse.Use, and returning false
 /// skips the original method.
 /// </summary>
 [HarmonyPatch(typeof(Fireplace),"UseItem")] static class UseOnFire{[HarmonyPrefix]static bool Prefix(Fireplace __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result){if(!Running||Salts.Get(item)==null)return true;__result=DirectUse.Use(__instance,user,item);return false;}}
}
internal enum PaletteMode{Solid,Aurora,Prismatic,Mixed}
internal sealed class Salt{
 internal readonly int Id;internal readonly string Prefab,Name,Ingredient;internal readonly Color Color;internal readonly PaletteMode Mode;
 internal readonly (string item,int amount)[] Ingredients;internal readonly string EffectDescription;
 /// <summary>
 /// Base salt: Solid palette, recipe of 2 Resin, 1 Coal and one named ingredient.
 /// </summary>
 internal Salt(int id,string prefab,string name,string ingredient,Color color){Id=id;Prefab=prefab;Name=name;Ingredient=ingredient;Color=color;Mode=PaletteMode.Solid;Ingredients=new[]{("Resin",2),("Coal",1),(ingredient,1)};EffectDescription="Steady colored flame and matching sparks.";}
 /// <summary>
 /// Blend salt: the prefab is "FireSalts_" plus suffix. The recipe is one each of the first three
 /// base salts named in inputs, plus 1 Coal, so fewer than three inputs throws. Ingredient stays
 /// null.
 /// </summary>
 internal Salt(int id,string suffix,Color color,PaletteMode mode,string description,params string[] inputs){Id=id;Prefab="FireSalts_"+suffix;Name=suffix+" Salts";Color=color;Mode=mode;EffectDescription=description;Ingredients=new[]{("FireSalts_"+inputs[0],1),("FireSalts_"+inputs[1],1),("FireSalts_"+inputs[2],1),("Coal",1)};}
 /// <summary>
 /// Converts to PaletteMath's Rgb and back. The palette mode decides how age changes the color.
 /// </summary>
 internal Color Flame(double age){var c=PaletteMath.Flame(Mode,age,new Rgb(Color.r,Color.g,Color.b));return new Color(c.R,c.G,c.B);}
 internal Color Spark(double age,int index){var c=PaletteMath.Spark(Mode,age,new Rgb(Color.r,Color.g,Color.b),index);return new Color(c.R,c.G,c.B);}
}
internal static class Salts{
 /// <summary>
 /// Each Id must equal its index plus one, because Get(int) reads All[id-1].
 /// </summary>
 internal static readonly Salt[] All={
  new Salt(1,"FireSalts_Seaglass","Seaglass Salts","GreydwarfEye",new Color(.12f,1,.68f)),
  new Salt(2,"FireSalts_Roseember","Roseember Salts","Raspberry",new Color(1,.20f,.42f)),
  new Salt(3,"FireSalts_Moonviolet","Moonviolet Salts","Blueberries",new Color(.6f,.26f,1)),
  new Salt(4,"FireSalts_Verdant","Verdant Salts","Thistle",new Color(.12f,1,.32f)),
  new Salt(5,"FireSalts_Frostglass","Frostglass Salts","Flint",new Color(.2f,.65f,1)),
  new Salt(6,"FireSalts_Sunamber","Sunamber Salts","Dandelion",new Color(1,.65f,.12f)),
  new Salt(7,"Aurora",new Color(.12f,1,.68f),PaletteMode.Aurora,"A slow green, teal and violet flame cycle.","Seaglass","Moonviolet","Verdant"),
  new Salt(8,"Prismatic",new Color(1,.22f,.42f),PaletteMode.Prismatic,"A smooth, slow rainbow flame cycle.","Roseember","Frostglass","Sunamber"),
  new Salt(9,"Cinderblend",new Color(1,.65f,.12f),PaletteMode.Mixed,"Steady amber flame with differently colored sparks.","Roseember","Moonviolet","Sunamber")};
 /// <summary>
 /// Example: Get(3) returns All[2], Moonviolet. Get(0) and Get(10) return null.
 /// </summary>
 internal static Salt Get(int id)=>Rules.IsSalt(id)?All[id-1]:null;
 /// <summary>
 /// Inventory items match on the exact name of their drop prefab.
 /// </summary>
 internal static Salt Get(ItemDrop.ItemData item){if(item?.m_dropPrefab==null)return null;string n=item.m_dropPrefab.name;foreach(var s in All)if(n==s.Prefab)return s;return null;}
 /// <summary>
 /// World instances carry Unity's "(Clone)" suffix, which is stripped before matching.
 /// </summary>
 internal static Salt Get(ItemDrop item){if(item==null)return null;string n=item.gameObject.name.Replace("(Clone)","");foreach(var s in All)if(n==s.Prefab)return s;return null;}
}
internal static class Rules{
 internal const int SaltCount=9,DurationSeconds=30,ArmedSeconds=12,MaxVisualFires=8,MaxScansPerTick=16,MaxExtraParticles=24;
 internal const float VisualRange=32;
 internal const string StateKey="teldalio.firesalts.state.v1",ArmedKey="teldalio.firesalts.armed.v1";
 internal static bool IsSalt(int id)=>id>=1&&id<=SaltCount;
 /// <summary>
 /// Returns 0 for a start of zero or less, or when adding the duration would pass
 /// DateTime.MaxValue.Ticks. Example: start 1,000,000,000 and 30 seconds give 1,300,000,000.
 /// </summary>
 internal static long Expiry(long start,int seconds)=>start<=0||start>DateTime.MaxValue.Ticks-seconds*10000000L?0:start+seconds*10000000L;
 /// <summary>
 /// Armed only while 0 &lt; until − now ≤ 12 seconds, so a deadline farther ahead than one arming
 /// window counts as unarmed.
 /// </summary>
 internal static bool IsArmed(long until,long now)=>now>0&&until>now&&until-now<=ArmedSeconds*10000000L;
 /// <summary>
 /// Returns "" for an invalid salt or start. Invariant culture keeps peers' text identical.
 /// Example: Pack(7,5000) gives "7:5000".
 /// </summary>
 internal static string Pack(int salt,long start){if(!IsSalt(salt)||Expiry(start,DurationSeconds)==0)return "";return salt.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+start.ToString(System.Globalization.CultureInfo.InvariantCulture);}
 internal static bool TryState(string raw,long now,out int salt,out long start){
  // Rejects text longer than 24 characters before splitting.
  salt=0;start=0;if(now<=0||string.IsNullOrEmpty(raw)||raw.Length>24)return false;
  // NumberStyles.None rejects signs, spaces and separators. Exactly one colon is allowed.
  var p=raw.Split(':');if(p.Length!=2||!int.TryParse(p[0],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out salt)||!long.TryParse(p[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out start)||!IsSalt(salt))return false;
  // A state is active on [start, start + 30 s). Example: start 5000 is active for now 5000 up to
  // 300,004,999.
  long e=Expiry(start,DurationSeconds);return start<=now&&e>now;
 }
 /// <summary>
 /// All nine conditions must hold: both objects owned, fire burning and not already active, item
 /// inside the fire volume, stack non-empty, salt valid and armed.
 /// </summary>
 internal static bool CanConsume(bool fireOwner,bool itemOwner,bool burning,bool active,bool inVolume,int stack,int salt,long armedUntil,long now)=>fireOwner&&itemOwner&&burning&&!active&&inVolume&&stack>0&&IsSalt(salt)&&IsArmed(armedUntil,now);
 /// <summary>
 /// Coordinates are relative to the fire. Fire pit and bonfire use vertical cylinders and the
 /// hearth uses a box. Any other prefab, or NaN, is outside. Example: fire pit x = z = 0.5 gives
 /// 0.5 ≤ 0.5184, so it is inside when y is between 0.04 and 1.15.
 /// </summary>
 internal static bool InVolume(string prefab,float x,float y,float z){
  if(float.IsNaN(x)||float.IsNaN(y)||float.IsNaN(z))return false;
  switch(prefab){
   case "fire_pit":return x*x+z*z<=.72f*.72f&&y>=.04f&&y<=1.15f;
   case "hearth":return Math.Abs(x)<=.8f&&Math.Abs(z)<=1.35f&&y>=.04f&&y<=1.30f;
   case "bonfire":return x*x+z*z<=1.15f*1.15f&&y>=.2f&&y<=2.8f;
   default:return false;}
 }
 /// <summary>
 /// Whole seconds since start, clamped at 0. Example: 25,000,000 ticks gives 2.
 /// </summary>
 internal static int Pulse(long now,long start)=>(int)Math.Max(0,(now-start)/10000000L);
}
internal sealed class TimelineCursor{
 int next;
 /// <summary>
 /// A fresh cursor starts 0.12 s back, so a cue that has only just passed still fires.
 /// </summary>
 internal TimelineCursor(double elapsed,bool fresh){next=ReactionTimeline.NextAfter(fresh?elapsed-.12:elapsed);}
 /// <summary>
 /// Moves past every cue that is due and reports only the latest one no more than 0.12 s late.
 /// Older due cues are skipped. Example: cursor at 0 and elapsed 1.5 pass both first times; cue 0
 /// is 1.26 s late, so cue = 1.
 /// </summary>
 internal bool Take(double elapsed,out int cue){
  cue=-1;
  while(next<ReactionTimeline.Times.Length&&ReactionTimeline.Times[next]<=elapsed){
   if(elapsed-ReactionTimeline.Times[next]<=.12)cue=next;
   next++;
  }
  return cue>=0;
 }
}
internal static class ReactionTimeline{
 /// <summary>
 /// Times must be ascending for NextAfter and Take. Strengths pairs with Times by index.
 /// </summary>
 internal static readonly double[] Times={.242449,1.433583,3.423061,4.659252,5.174082,6.376349,7.046825,9.79458,10.312404,11.47576,11.877846,13.358481,14.439025,15.670227,16.537256,21.051995,21.770363,22.95068,24.441587,26.431066,27.667256,28.182086,29.384354};
 internal static readonly float[] Strengths={1,.984985f,.911255f,.838348f,.999969f,.997894f,.981964f,.987122f,1,.969543f,1,.999969f,1,.999969f,.957886f,1,.999969f,.999969f,.984985f,.911255f,.838348f,.999969f,.997894f};
 internal const int SampleRate=44100;internal const double IntroSeconds=1.25;
 /// <summary>
 /// Linear scan for the first time greater than the argument, or Length if none.
 /// </summary>
 internal static int NextAfter(double time){int i=0;while(i<Times.Length&&Times[i]<=time)i++;return i;}
}
internal static class Reaction{
 /// <summary>
 /// Clears the armed value before removing the item, and restores the old value if removal fails.
 /// Publishes the packed state only after a successful removal.
 /// </summary>
 internal static bool Apply(int salt,long now,long armedUntil,Action<long> setArmed,Func<bool> removeOne,Action<string> publish){
  if(!Rules.IsSalt(salt)||!Rules.IsArmed(armedUntil,now))return false;
  setArmed(0);if(!removeOne()){setArmed(armedUntil);return false;}
  publish(Rules.Pack(salt,now));return true;
 }
}
internal static class Registration {
 /// <summary>
 /// The prefab cache is keyed by prefab name and shared across every database. owned holds each
 /// created material, texture and sprite so Dispose can destroy them.
 /// </summary>
 static readonly Dictionary<string,GameObject> prefabs=new Dictionary<string,GameObject>();
 static readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
 static readonly List<Recipe> recipes=new List<Recipe>();
 static readonly List<ObjectDB> databases=new List<ObjectDB>();
 static readonly MethodInfo updateRegisters=AccessTools.Method(typeof(ObjectDB),"UpdateRegisters");
 static readonly FieldInfo namedPrefabs=AccessTools.Field(typeof(ZNetScene),"m_namedPrefabs");
 /// <summary>
 /// An inactive holder that persists across scene loads, so clones under it stay inactive.
 /// </summary>
 static GameObject root;
 internal static void RegisterItems(ObjectDB db){
  // Resin is the template, so a database without it is skipped and left for a later call.
  if(!Plugin.Running||db==null||db.GetItemPrefab("Resin")==null)return;if(!databases.Contains(db))databases.Add(db);
  if(root==null){root=new GameObject("FireSalts_Prefabs");root.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(root);}
  foreach(Salt salt in Salts.All){
   GameObject p;
   if(!prefabs.TryGetValue(salt.Prefab,out p)){
    // Checked only before the first clone of each salt. An existing item of the same name aborts
    // registration.
    if(db.GetItemPrefab(salt.Prefab)!=null)throw new InvalidOperationException("Fire Salts prefab name is already registered: "+salt.Prefab);
    p=UnityEngine.Object.Instantiate(db.GetItemPrefab("Resin"),root.transform,false);p.name=salt.Prefab;p.transform.localPosition=Vector3.zero;p.transform.localRotation=Quaternion.identity;
    // A new ItemData replaces the copied one, so the clone does not share Resin's item data.
    ItemDrop drop=p.GetComponent<ItemDrop>();drop.m_itemData=new ItemDrop.ItemData{m_dropPrefab=p,m_shared=new ItemDrop.ItemData.SharedData{
     m_name=salt.Name,m_description="A pinch of "+salt.Name.ToLowerInvariant()+". Use on a burning campfire, hearth or bonfire for 30 seconds of colored flame. "+salt.EffectDescription+"\nLook at the fire within normal interaction reach and press the hotbar key.\n<color=#b6a8c8>Dropped world item uses a tinted native resin model.</color>",
     m_itemType=ItemDrop.ItemData.ItemType.Material,
     m_icons=new[]{MakeIcon(salt)},
     m_maxStackSize=20,
     m_weight=.1f,
     m_maxQuality=1,
     m_autoStack=false,
     m_teleportable=true}};drop.m_autoPickup=false;
    // Each material is copied before tinting, so Resin's shared materials are left unchanged. The
    // copies are tracked in owned.
    foreach(var r in p.GetComponentsInChildren<MeshRenderer>(true)){var m=r.sharedMaterials;for(int i=0;i<m.Length;i++)if(m[i]!=null){var mat=new Material(m[i]);mat.name=salt.Prefab+"_Placeholder";if(mat.HasProperty("_Color"))mat.SetColor("_Color",salt.Color);m[i]=mat;owned.Add(mat);}r.sharedMaterials=m;}
    prefabs.Add(salt.Prefab,p);
   }
   if(!db.m_items.Contains(p))db.m_items.Add(p);
  }
  // Invoking UpdateRegisters lets name lookups find the new items.
  updateRegisters.Invoke(db,null);AddRecipes(db);if(ZNetScene.instance!=null)AddNetworkPrefabs(ZNetScene.instance);
 }

 static Sprite MakeIcon(Salt salt){
  Texture2D loaded;Sprite icon;
  // A loaded icon's texture and sprite are tracked for disposal, just like the generated ones.
  if(ItemIcons.TryLoad(salt,out loaded,out icon)){owned.Add(loaded);owned.Add(icon);return icon;}
  var texture=new Texture2D(64,64,TextureFormat.RGBA32,false);texture.name=salt.Prefab+"_PlaceholderIcon";texture.filterMode=FilterMode.Point;
  var pixels=new Color[64*64];
  for(int y=0;y<64;y++)for(int x=0;x<64;x++){
   // d < 1 marks a diamond centred at (32,35) with half-widths 21 and 25. Its left half is blended
   // more toward white.
   float d=Math.Abs(x-32)/21f+Math.Abs(y-35)/25f;
   if(d<1f)pixels[y*64+x]=Color.Lerp(salt.Color*.55f,Color.white,x<32?.30f:.04f);
   if(d<.85f&&x<31)pixels[y*64+x]=salt.Color;
   // Draws one white 5×5 mark per Id step at x = 4 + 7i. Example: Id 3 gives centres 4, 11 and 18.
   for(int i=0;i<salt.Id;i++)if(Math.Abs(x-(4+i*7))<=2&&y>=4&&y<=8)pixels[y*64+x]=Color.white;
   // Checkered corner where x and y are both at least 52.
   if(x>=52&&y>=52)pixels[y*64+x]=((x/3+y/3)%2==0?Color.magenta:Color.black);
  }
  texture.SetPixels(pixels);texture.Apply();var sprite=Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f),64f);owned.Add(texture);owned.Add(sprite);return sprite;
 }
 static void AddRecipes(ObjectDB db){
  // The workbench comes from existing recipes, or from the scene prefab as a fallback. With
  // neither, recipes wait for a later call.
  CraftingStation station=db.m_recipes.Where(r=>r!=null&&r.m_craftingStation!=null).Select(r=>r.m_craftingStation).FirstOrDefault(s=>s.name=="piece_workbench");
  if(station==null&&ZNetScene.instance!=null)station=ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();if(station==null)return;
  foreach(Salt salt in Salts.All){
   string name="Recipe_"+salt.Prefab;if(db.m_recipes.Any(r=>r!=null && r.name==name))continue;
   // Blend recipes find their base salts because RegisterItems adds every salt before it calls
   // this.
   GameObject[] ingredients=salt.Ingredients.Select(r=>db.GetItemPrefab(r.item)).ToArray();if(ingredients.Any(p=>p==null)){Plugin.Warn("Recipe deferred: missing ingredient for "+name);continue;}
   // One recipe object per salt is reused across databases. Each craft yields 3, and resources
   // follow Ingredients by index.
   Recipe r=recipes.FirstOrDefault(recipe=>recipe.name==name);if(r==null){r=ScriptableObject.CreateInstance<Recipe>();r.name=name;r.m_item=prefabs[salt.Prefab].GetComponent<ItemDrop>();r.m_amount=3;r.m_craftingStation=station;r.m_minStationLevel=1;r.m_enabled=true;r.m_resources=ingredients.Select((p,i)=>Requirement(p,salt.Ingredients[i].amount)).ToArray();recipes.Add(r);}
   db.m_recipes.Add(r);
  }
 }
 static Piece.Requirement Requirement(GameObject item,int amount)=>new Piece.Requirement{m_resItem=item.GetComponent<ItemDrop>(),m_amount=amount,m_amountPerLevel=0,m_recover=false};
 /// <summary>
 /// Covers the case where the database woke first. RegisterItems returns early if there is no
 /// ObjectDB instance.
 /// </summary>
 internal static void RegisterNetwork(ZNetScene scene){RegisterItems(ObjectDB.instance);AddNetworkPrefabs(scene);if(ObjectDB.instance!=null)AddRecipes(ObjectDB.instance);}
 static void AddNetworkPrefabs(ZNetScene scene){
  var named=(Dictionary<int,GameObject>)namedPrefabs.GetValue(scene);
  // A hash already held by a different prefab throws. Otherwise the hash maps to this prefab,
  // which is added to the scene list once.
  foreach(var pair in prefabs){int hash=pair.Key.GetStableHashCode();GameObject existing;if(named.TryGetValue(hash,out existing)&&existing!=pair.Value)throw new InvalidOperationException("Fire Salts network prefab hash collision: "+pair.Key);named[hash]=pair.Value;if(!scene.m_prefabs.Contains(pair.Value))scene.m_prefabs.Add(pair.Value);}
 }
 /// <summary>
 /// When quitting, database and scene edits are skipped, but created objects are still destroyed.
 /// </summary>
 internal static void Dispose(bool quitting=false){
  if(!quitting)foreach(var db in databases){if(db==null)continue;db.m_items.RemoveAll(p=>prefabs.Values.Contains(p));db.m_recipes.RemoveAll(r=>recipes.Contains(r));updateRegisters.Invoke(db,null);}
  // A hash is removed only while it still maps to this plugin's prefab.
  if(!quitting&&ZNetScene.instance!=null){var scene=ZNetScene.instance;var named=(Dictionary<int,GameObject>)namedPrefabs.GetValue(scene);foreach(var pair in prefabs){int hash=pair.Key.GetStableHashCode();GameObject existing;if(named.TryGetValue(hash,out existing)&&existing==pair.Value)named.Remove(hash);scene.m_prefabs.Remove(pair.Value);}}
  // Destroying root also destroys the cloned prefabs under it.
  foreach(Recipe recipe in recipes)UnityEngine.Object.Destroy(recipe);if(root!=null)UnityEngine.Object.Destroy(root);foreach(var o in owned)if(o!=null)UnityEngine.Object.Destroy(o);
  recipes.Clear();prefabs.Clear();owned.Clear();databases.Clear();root=null;
 }
}
}
