/*
 * Adds a Fermenting skill to the fermenter and keeps per-barrel state in the barrel's ZDO under
 * prefixed keys. The Awake patch attaches a Barrel record and registers RPCs that only the ZDO
 * owner acts on. Clients send hand loads and interactions through those RPCs when saved base uses
 * exist. When a base is accepted, the RPC_AddItem patches read the loader's published rank, roll
 * saved-base credits and a bottle yield, and store them; the fermentation-time, tap and DelayedTap
 * patches then apply that rank and yield. On the owner, SlowUpdate also fills the barrel from
 * nearby chests in priority order and moves finished automated batches into chests, but only while
 * the local player is the recorded operator.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using TallaTix.Blacksmithing;
namespace TallaTix.Efficiencies {
// A Fermenting level shortens mead aging, 25 adds a base refund, 50 adds a bottle bonus, and 80 can roll both.
// Cheated loading carries forward with saved bases. Automation trains at half rate.
internal static class Fermenting {
 /// <summary>
 /// Runtime-only companion for one fermenter; none of these fields are synced. LoadingAuto and
 /// UsingCredit are set only for the duration of Load so the RPC_AddItem postfix can tell how the
 /// base arrived. TappedYield carries the yield from the RPC_Tap postfix to DelayedTap, and
 /// NextTransfer throttles automation.
 /// </summary>
 sealed class Barrel { public ZNetView View; public Piece Piece; public Fermenter.ItemConversion[] Recipes; public bool LoadingAuto; public bool UsingCredit; public int TappedYield = 1; public float NextTransfer;
  /// <summary>
  /// Find returns null when no filtered recipe's input name hashes to the given value.
  /// </summary>
  public ZDO Data => View.GetZDO(); public Fermenter.ItemConversion Find(int hash) => Array.Find(Recipes, r => Hash(r)==hash); }
 /// <summary>
 /// The weak table lets a Barrel be collected together with its fermenter.
 /// </summary>
 static readonly ConditionalWeakTable<Fermenter,Barrel> barrels=new(); const string P="tallatix.ferment.";
 const string Order=P+"order"; const string Operator=P+"operator"; const string Rank=P+"rank"; const string Yield=P+"yield"; const string AutoBatch=P+"auto"; const string LastBase=P+"last";
 const string PlayerRank=P+"skill"; const string SetOrder=P+"set"; const string UseSaved=P+"use"; const string Experience=P+"xp";
 /// <summary>
 /// Delegates to private Fermenter members; calling add runs the patched RPC_AddItem directly on
 /// this peer, with no network round trip.
 /// </summary>
 static readonly Action<Fermenter,long,int,bool> add=AccessTools.MethodDelegate<Action<Fermenter,long,int,bool>>(AccessTools.Method(typeof(Fermenter),"RPC_AddItem"));
 static readonly Func<Fermenter,double> age=AccessTools.MethodDelegate<Func<Fermenter,double>>(AccessTools.Method(typeof(Fermenter),"GetFermentationTime"));
 static readonly Action<Fermenter,float,bool> updateCover=AccessTools.MethodDelegate<Action<Fermenter,float,bool>>(AccessTools.Method(typeof(Fermenter),"UpdateCover"));
 /// <summary>
 /// Field refs read the roof and exposure results that UpdateCover writes.
 /// </summary>
 static readonly AccessTools.FieldRef<Fermenter,bool> hasRoof=AccessTools.FieldRefAccess<Fermenter,bool>("m_hasRoof"),exposed=AccessTools.FieldRefAccess<Fermenter,bool>("m_exposed");
 /// <summary>
 /// Saved yields the stored priority list. Without one it falls back to the input name of the
 /// single recipe stored under Order, or an empty string when neither exists.
 /// </summary>
 static Skills.SkillType skill; static BepInEx.Configuration.ConfigEntry<int> range; static string Saved(Barrel b)=>b.Data.GetString(ListKey,b.Find(b.Data.GetInt(Order))?.m_from.name??"");
 private const string ListKey = P+"priority";
 /// <summary>
 /// Credits counts saved uses of one base; CreditCheat records whether any of those uses came from
 /// a cheated load, so spending them keeps the cheated mark.
 /// </summary>
 static int Hash(Fermenter.ItemConversion r)=>r.m_from.name.GetStableHashCode(); static string Credits(int hash)=>P+"uses"+hash; static string CreditCheat(int hash)=>P+"cheat"+hash;
 /// <summary>
 /// Roll passes a uniform random value to ForgeRules.Tier together with the level and the unlock
 /// threshold.
 /// </summary>
 static int Roll(int level,int unlock)=>ForgeRules.Tier(level,unlock,UnityEngine.Random.value,100,50,25);
 /// <summary>
 /// Registers the skill and binds the admin-only chest range, limited to 0–240 metres.
 /// </summary>
 internal static void Configure(BepInEx.Configuration.ConfigFile config){skill=Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig{Identifier=PlayerRank,Name="Fermenting",Description="Load mead bases and tap finished batches. Speed improves first, base savings unlock at 25, extra bottles at 50, and both can combine at 80. Automation earns half XP."});range=config.Bind("Fermenting","Chest range",12,new BepInEx.Configuration.ConfigDescription("Mead base and bottle chest range in meters. Zero disables these chest transfers.",new BepInEx.Configuration.AcceptableValueRange<int>(0,240),new ConfigurationManagerAttributes{IsAdminOnly=true}));}
 /// <summary>
 /// Levels below 1 are raised to 1. Publishing the rank lets the fermenter owner read it from this
 /// player's ZDO.
 /// </summary>
 internal static void OnSpawn(Player player){var s=Gathering.skillRecord(player.GetSkills(),skill);s.m_level=Math.Max(1,s.m_level);var p=ObjectDB.instance.GetItemPrefab("MeadBaseHealthMinor");if(p)s.m_info.m_icon=p.GetComponent<ItemDrop>().m_itemData.GetIcon();SyncRank(player,(int)s.m_level);}
 /// <summary>
 /// Only the owning client writes, and only when the value changed.
 /// </summary>
 static void SyncRank(Player player,int rank){var v=player.GetComponent<ZNetView>();if(v&&v.IsValid()&&v.IsOwner()&&v.GetZDO().GetInt(PlayerRank)!=rank)v.GetZDO().Set(PlayerRank,rank);}
 /// <summary>
 /// No XP is raised when TrainingXp returns zero or less, but the rank is republished either way.
 /// </summary>
 static void Award(Player player,float share){var s=Gathering.skillRecord(player.GetSkills(),skill);float xp=ForgeRules.TrainingXp((int)s.m_level,Gathering.requiredXp(s),share);if(xp>0)player.RaiseSkill(skill,xp);SyncRank(player,(int)s.m_level);}
 /// <summary>
 /// Maps an RPC sender to a player whose ZDO it owns and who stands within 10 metres; handlers
 /// treat null as a rejection.
 /// </summary>
 static Player NearbyPeer(Fermenter station,long sender){foreach(var p in Player.GetAllPlayers()){var v=p.GetComponent<ZNetView>();if(v&&v.IsValid()&&v.GetZDO().GetOwner()==sender&&Vector3.Distance(p.transform.position,station.transform.position)<=10)return p;}return null;}
 /// <summary>
 /// Requires a registered, valid fermenter under the cursor and ward access.
 /// </summary>
 internal static void ReadKeys(GameObject hover,Player player,bool next,bool confirm,string apply){if(!(hover.GetComponentInParent<Fermenter>() is Fermenter station)||!barrels.TryGetValue(station,out Barrel barrel)||!barrel.View.IsValid()||!PrivateArea.CheckAccess(station.transform.position,0,true,false))return;
  // Non-builders get a message even without pressing next; the picker opens only on next.
  if(barrel.Piece.GetCreator()!=player.GetPlayerID()){player.Message(MessageHud.MessageType.Center,"Only the builder can set a fermenting order.");return;}if(!next)return;
  var c=barrel.Recipes.Select(r=>new RecipeChoice(r.m_from.name,Localization.instance.Localize(r.m_from.m_itemData.m_shared.m_name),Localization.instance.Localize(r.m_to.m_itemData.m_shared.m_name),r.m_from.m_itemData.GetIcon())).ToArray();
  // The picker's guard re-checks validity and builder each time. A choice is sent to the owner as
  // the ListKey RPC, which validates it again.
  RecipePicker.Open(station,player,"Fermenter",c,Saved(barrel),()=>barrel.View.IsValid()&&barrel.Piece.GetCreator()==player.GetPlayerID(),key=>barrel.View.InvokeRPC(ListKey,key));}
 /// <summary>
 /// Returns true, and sets result, only after asking the owner to spend a saved use; false lets the
 /// caller load normally. Needs a nonzero base hash, an empty barrel, at least one credit and ward
 /// access.
 /// </summary>
 static bool RequestCredit(Fermenter station,Barrel barrel,int hash,ref bool result){
  if(hash==0||barrel.Data.GetInt(ZDOVars.s_content)!=0||barrel.Data.GetInt(Credits(hash))<=0||!PrivateArea.CheckAccess(station.transform.position,0,true,false))return false;barrel.View.InvokeRPC(UseSaved,hash);result=true;return true;}
 /// <summary>
 /// The finally clears both flags even if the add throws, so a later ordinary load is not mistaken
 /// for an automated or credited one.
 /// </summary>
 static void Load(Fermenter station,Barrel b,long sender,int hash,bool credit,bool automatic,bool cheated){b.LoadingAuto=automatic;b.UsingCredit=credit;try{add(station,sender,hash,cheated);}finally{b.LoadingAuto=false;b.UsingCredit=false;}}

 [HarmonyPatch(typeof(Fermenter),"Awake")] static class Ready{static void Postfix(Fermenter __instance,ZNetView ___m_nview){
  // Instances without a valid view get no Barrel, so every other patch ignores them.
  if(!___m_nview||!___m_nview.IsValid())return;
  // Only recipes with both items and a positive output count are managed.
  var piece=__instance.GetComponent<Piece>(); var recipes=__instance.m_conversion.Where(r=>r.m_from&&r.m_to&&r.m_producedItems>0).ToArray();
  if(!piece||recipes.Length==0)return; var barrel=new Barrel{View=___m_nview,Piece=piece,Recipes=recipes}; barrels.Add(__instance,barrel);
  // Every handler acts only on the ZDO owner. A new list must come from the builder standing
  // nearby and name only known inputs. It clears Order and makes that builder the operator whose
  // client runs automation.
  barrel.View.Register<string>(ListKey,(sender,list)=>{if(!barrel.View.IsValid()||!barrel.View.IsOwner())return;var peer=NearbyPeer(__instance,sender);
   if(peer==null||peer.GetPlayerID()!=piece.GetCreator()||!StationPriority.Valid(list,k=>Array.Exists(recipes,r=>r.m_from.name==k)))return;barrel.Data.Set(ListKey,list);barrel.Data.Set(Order,0);barrel.Data.Set(Operator,peer.GetPlayerID());});
  // Hash 0 clears the order; any other hash must match a recipe.
  barrel.View.Register<int>(SetOrder,(sender,hash)=>{if(!barrel.View.IsValid()||!barrel.View.IsOwner())return;var peer=NearbyPeer(__instance,sender);if(peer==null||peer.GetPlayerID()!=piece.GetCreator()||(hash!=0&&barrel.Find(hash)==null))return;
   barrel.Data.Set(ListKey,hash==0?"":barrel.Find(hash).m_from.name);barrel.Data.Set(Order,hash);barrel.Data.Set(Operator,peer.GetPlayerID());});
  // Spends a saved use. Cover is recomputed first so a barrel that lost its roof refuses the load,
  // and the cheated mark comes from the stored credits, not from the loader.
  barrel.View.Register<int>(UseSaved,(sender,hash)=>{if(barrel.View.IsValid()&&barrel.View.IsOwner()&&NearbyPeer(__instance,sender)!=null&&barrel.Find(hash)!=null&&barrel.Data.GetInt(ZDOVars.s_content)==0&&barrel.Data.GetInt(Credits(hash))>0){updateCover(__instance,0,true);if(hasRoof(__instance)&&!exposed(__instance)){Load(__instance,barrel,sender,hash,true,false,barrel.Data.GetBool(CreditCheat(hash)));}}});
  // Runs on the receiving client and accepts calls only from the fermenter's owner within 12
  // metres; phase 0 (loading) grants a 0.4 share, phase 1 (tapping) 0.6.
  barrel.View.Register<int>(Experience,(sender,phase)=>{var p=Player.m_localPlayer;if(p&&barrel.View.IsValid()&&barrel.Data.GetOwner()==sender&&Vector3.Distance(p.transform.position,__instance.transform.position)<=12){if(phase==0||phase==1)Award(p,phase==0?.4f:.6f);}});
 }}
 [HarmonyPatch(typeof(Fermenter),nameof(Fermenter.GetHoverText))] static class Label{static void Postfix(Fermenter __instance,ref string __result){if(!barrels.TryGetValue(__instance,out Barrel b)||!b.View.IsValid()||!PrivateArea.CheckAccess(__instance.transform.position,0,false,false))return;
 // The saved-use count shown is for the last base loaded only.
 __result+="\nMead order · "+StationPriority.Label(Saved(b),key=>{var recipe=b.Find(key.GetStableHashCode());return recipe==null?key:Localization.instance.Localize(recipe.m_from.m_itemData.m_shared.m_name);})+" · "+RecipePicker.OpenKey()+" for recipes";var last=b.Data.GetInt(LastBase);if(last!=0&&b.Data.GetInt(Credits(last))>0)__result+="\nSaved base uses · "+b.Data.GetInt(Credits(last));}}
 /// <summary>
 /// Returning false skips the game's interaction: a plain press by the local player reloads the
 /// last base from a saved use when one is available.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),nameof(Fermenter.Interact))] static class Interact{static bool Prefix(Fermenter __instance,Humanoid user,bool hold,ref bool __result)=>hold||user!=Player.m_localPlayer||!barrels.TryGetValue(__instance,out Barrel b)||!b.View.IsValid()||!RequestCredit(__instance,b,b.Data.GetInt(LastBase),ref __result);}
 /// <summary>
 /// Loading by hand is keyed by the item's prefab name, the same kind of name Hash uses for recipe
 /// inputs.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),"AddItem", new[]{typeof(Humanoid),typeof(ItemDrop.ItemData)})] static class HandLoad{static bool Prefix(Fermenter __instance,Humanoid user,ItemDrop.ItemData item,ref bool __result)=>user!=Player.m_localPlayer||item?.m_dropPrefab==null||!barrels.TryGetValue(__instance,out Barrel b)||!b.View.IsValid()||!RequestCredit(__instance,b,item.m_dropPrefab.name.GetStableHashCode(),ref __result);}
 /// <summary>
 /// Records whether this owner saw an empty barrel before the add, so the postfix reacts only to a
 /// load that filled it.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),"RPC_AddItem")] static class Accepted{static void Prefix(Fermenter __instance,out bool __state)=>__state=barrels.TryGetValue(__instance, out Barrel b)&&b.View.IsValid()&&b.View.IsOwner()&&b.Data.GetInt(ZDOVars.s_content)==0;
  /// <summary>
  /// Content equal to nameHash confirms the game accepted this base.
  /// </summary>
  static void Postfix(Fermenter __instance,long sender,int nameHash,bool cheated,bool __state){if(!__state||!barrels.TryGetValue(__instance,out Barrel b)||b.Data.GetInt(ZDOVars.s_content)!=nameHash)return;
   // Automated loads count the local operator; others count the nearby sender. The rank read from
   // that player's ZDO defaults to 1 and is clamped to 1–100; with no player it is 0.
   var player=b.LoadingAuto?Player.m_localPlayer:NearbyPeer(__instance,sender);int level=player?Mathf.Clamp(player.GetComponent<ZNetView>().GetZDO().GetInt(PlayerRank,1),1,100):0;
   // With a credit, stock is the credits held before this use; otherwise it is the savings tier
   // rolled at the player's level.
   int stock=b.UsingCredit?b.Data.GetInt(Credits(nameHash)):Roll(level,ForgeRules.Savings);
   bool both=b.UsingCredit||stock>1;
   // Example: a fresh load rolling 3 with no credits held stores 2; the next credited load reads
   // 2, leaves 1, and counts as both. New credits stay cheated if this load is cheated or earlier
   // unspent credits were.
   if(b.UsingCredit)b.Data.Set(Credits(nameHash),Math.Max(0,stock-1)); else if(stock>1){int old=b.Data.GetInt(Credits(nameHash));b.Data.Set(Credits(nameHash),old+stock-1);b.Data.Set(CreditCheat(nameHash),cheated||(old>0&&b.Data.GetBool(CreditCheat(nameHash))));}
   // Rank is stored per batch so the speed patch uses the loader's level.
   b.Data.Set(LastBase,nameHash);b.Data.Set(Rank,level);
   // A yield above 1 is rolled only when CanRollOutput allows it for this level and savings
   // result. Automated loads award 0.2 locally; hand loads send phase 0 to the sender.
   b.Data.Set(Yield,ForgeRules.CanRollOutput(level,both)?Roll(level,ForgeRules.Output):1);b.Data.Set(AutoBatch,b.LoadingAuto);if(!player)return;if(b.LoadingAuto)Award(player,.2f);else b.View.InvokeRPC(sender,Experience,0);}}
 /// <summary>
 /// Scales the time only while a batch is running. Automatic compares this value with
 /// m_fermentationDuration, so a factor above 1 makes a batch count as finished sooner.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),"GetFermentationTime")] static class Speed{static void Postfix(Fermenter __instance,ref double __result){if(__result>0&&barrels.TryGetValue(__instance,out Barrel b)&&b.View.IsValid())__result*=ForgeRules.Speed(b.Data.GetInt(Rank),3f);}}
 /// <summary>
 /// Captures the stored yield, default 1, before the game clears the barrel; 0 tells the postfix to
 /// do nothing.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),"RPC_Tap")] static class Tap{static void Prefix(Fermenter __instance,out int __state){__state=barrels.TryGetValue(__instance,out Barrel b)&&b.View.IsValid()&&b.View.IsOwner()&&b.Data.GetInt(ZDOVars.s_content)!=0?b.Data.GetInt(Yield,1):0;}
  /// <summary>
  /// Only a tap that emptied the barrel stores the yield for DelayedTap and grants tapping XP to a
  /// nearby sender.
  /// </summary>
  static void Postfix(Fermenter __instance,long sender,int __state){if(__state==0||!barrels.TryGetValue(__instance,out Barrel b)||b.Data.GetInt(ZDOVars.s_content)!=0)return;b.TappedYield=__state;if(NearbyPeer(__instance,sender)!=null)b.View.InvokeRPC(sender,Experience,1);}}
 [HarmonyPatch(typeof(Fermenter),"DelayedTap")] static class Bottles{
  /// <summary>
  /// Example: a recipe producing 6 with TappedYield 2 gives 12 bottles.
  /// </summary>
  static int Count(Fermenter.ItemConversion recipe,Fermenter station)=>recipe.m_producedItems*(barrels.TryGetValue(station,out Barrel b)?b.TappedYield:1);
  /// <summary>
  /// Replaces the produced-count field load: the recipe stays on the stack, the fermenter is pushed
  /// as argument 0, and Count consumes both.
  /// </summary>
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){var field=AccessTools.Field(typeof(Fermenter.ItemConversion),nameof(Fermenter.ItemConversion.m_producedItems));int replaced=0;foreach(var instruction in instructions){if(!instruction.LoadsField(field)){yield return instruction;continue;}
   instruction.opcode=OpCodes.Ldarg_0;instruction.operand=null;yield return instruction;yield return CodeInstruction.Call(typeof(Bottles),nameof(Count));replaced++;}
   // Any other number of matches throws, so the patch fails instead of bottling a wrong amount.
   if(replaced!=1)throw new InvalidOperationException("Unsupported fermenter bottling method.");}}
 /// <summary>
 /// Runs on the owner at most every 3 seconds; NextTransfer is per-peer and resets when a new
 /// Barrel is created.
 /// </summary>
 [HarmonyPatch(typeof(Fermenter),"SlowUpdate")] static class Automatic{static void Postfix(Fermenter __instance,bool ___m_hasRoof,bool ___m_exposed){if(!barrels.TryGetValue(__instance,out Barrel b)||!b.View.IsValid()||!b.View.IsOwner()||Time.time<b.NextTransfer)return;b.NextTransfer=Time.time+3;
   // Only the operator recorded by the last order change drives automation, and only within 40
   // metres with ward access.
   var localPlayer=Player.m_localPlayer;if(localPlayer==null||b.Data.GetLong(Operator)!=localPlayer.GetPlayerID()||Vector3.Distance(localPlayer.transform.position,__instance.transform.position)>40||!PrivateArea.CheckAccess(__instance.transform.position,0,false,false))return;
   var d=b.Data;int content=d.GetInt(ZDOVars.s_content);
   // Only batches loaded by automation are emptied here, and only once their age passes the
   // duration.
   if(content!=0){if(!d.GetBool(AutoBatch)||age(__instance)<=__instance.m_fermentationDuration)return;var finished=b.Find(content);if(finished==null)return;
    bool cheated=(d.GetBool(ZDOVars.s_cheatedQueued)||Gathering.isCheated(d))&&!PlayerProfile.s_bypassCheatChecks;
    // If the chests cannot take the bottles, the barrel stays full and is retried on a later
    // update.
    if(!Chests.Deposit(__instance.transform.position,range.Value,finished.m_to,finished.m_producedItems*d.GetInt(Yield,1),cheated))return;
    // Clearing content, start time and the queued cheat flag empties the barrel for the next load;
    // automation earns a 0.3 share.
    d.Set(ZDOVars.s_content,0);d.Set(ZDOVars.s_startTime,0L);d.Set(ZDOVars.s_cheatedQueued,false);d.Set(AutoBatch,false);Award(Player.m_localPlayer,.3f);return;}
   // Loading needs a roof and no exposure from the game's last cover check.
   if(!___m_hasRoof||___m_exposed)return;
   // Tries bases in priority order, skipping unknown keys.
   foreach(var key in StationPriority.Read(Saved(b))){int hash=key.GetStableHashCode();if(b.Find(hash)==null)continue;
    // Saved uses are spent before any chest item.
    if(d.GetInt(Credits(hash))>0){Load(__instance,b,ZNet.GetUID(),hash,true,true,d.GetBool(CreditCheat(hash)));return;}
    // When no chest holds this base, the loop moves on to the next key.
    Container source=Chests.Find(__instance.transform.position,range.Value,inv=>ItemFor(inv)!=null);
    // A one-item copy is taken before removal so it can be returned.
    if(source){var inv=source.GetInventory();var item=ItemFor(inv);if(item==null)return;var clone=item.Clone();clone.m_stack=1;if(!inv.RemoveOneItem(item))return;
     // If the add did not fill the barrel with this base, the copy goes back into the same chest.
     try{Load(__instance,b,ZNet.GetUID(),hash,false,true,clone.m_cheated);}finally{if(d.GetInt(ZDOVars.s_content)!=hash)inv.AddItem(clone);}return;}
    // Matches chest items to the current key by prefab name.
    ItemDrop.ItemData ItemFor(Inventory inventory)=>inventory.GetAllItems().Find(i=>i.m_stack>0&&i.m_dropPrefab&&i.m_dropPrefab.name==key);}}}
}}
