/*
 * Turns signs into automated crop plots. The sign's builder picks crops, and while that builder's
 * client owns the sign and stands nearby, each sign update runs a persisted phase cycle: Planting,
 * then Growing, then Harvesting, then Planting again. The cycle walks a grid of cells laid out
 * from the sign's position and yaw, takes planting stock from nearby chests and deposits harvests
 * back into chests. Refresh rebuilds crop definitions from the Cultivator build table whenever
 * ObjectDB changes, and must run before the crop tables are read. Plant.Awake and Pickable.Awake
 * fill 8-meter spatial indexes, and OnDestroy removes the entries again. Harmony patches stamp
 * rank, yield and planter on crops, carry them through growth, change grow time and seed cost, and
 * adjust hand-harvest amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Splatform;
using TallaTix.Blacksmithing;
using static TallaTix.Blacksmithing.ForgeRules;
using static TallaTix.Efficiencies.CauldronBatch;

namespace TallaTix.Efficiencies;

/// <summary>Sign-driven crop plots that plant from and harvest into nearby chests.</summary>
static class Farming
{
    /// <summary>
    /// Wraps one plantable Cultivator piece. It keeps the plant's original soil, biome and
    /// temperature flags so Apply can rebuild the live values from config each time instead of
    /// compounding earlier changes.
    /// </summary>
    sealed class Crop
    {
        public Piece Piece;
        public Plant Plant;
        /// <summary>
        /// True when every grown prefab is a Pickable that either does not respawn or is renewable
        /// forage, and has at most one extra drop. Only these crops get a Returns option, an entry
        /// in grown, and auto-harvest.
        /// </summary>
        public bool SimpleHarvest;
        /// <summary>
        /// Cost exists only for pieces with exactly one requirement, and Returns only when
        /// SimpleHarvest is true. Either may be null.
        /// </summary>
        public ConfigEntry<int> Cost, Returns;
        public bool OriginalSoil, OriginalPlacementSoil, OriginalCold, OriginalHeat;
        public Heightmap.Biome OriginalBiome, OriginalPlacementBiome;
        public Piece.Requirement[] Stock => Piece.m_resources;
        /// <summary>
        /// Rebuilds the plant and placement rules from the stored originals and the current
        /// toggles. For example, with needSoil off the soil flags become false whatever the
        /// originals were. With anyBiome on the biome becomes -1, which sets every bit so any biome
        /// ANDed with it is non-zero, both tolerances become true, and placement biome 0 means
        /// unrestricted.
        /// </summary>
        public void Apply(Plant plant)
        {
            plant.m_needCultivatedGround = needSoil.Value && OriginalSoil;
            plant.m_biome = anyBiome.Value ? (Heightmap.Biome)(-1) : OriginalBiome;
            plant.m_tolerateCold = anyBiome.Value || OriginalCold;
            plant.m_tolerateHeat = anyBiome.Value || OriginalHeat;
            var piece = plant.GetComponent<Piece>();
            piece.m_cultivatedGroundOnly = needSoil.Value && OriginalPlacementSoil;
            piece.m_onlyInBiome = anyBiome.Value ? 0 : OriginalPlacementBiome;
        }
        public string Name => Piece.name;
        public string Label => Localization.instance.Localize(Piece.m_name);
        /// <summary>
        /// A non-simple crop never matches. Otherwise the pickable matches when its prefab name
        /// equals the name of one of the plant's grown prefabs.
        /// </summary>
        public bool Matches(Pickable pick)
        {
            if(!SimpleHarvest) return false;
            var name = Utils.GetPrefabName(pick.gameObject);
            return Array.Exists(Plant.m_grownPrefabs, p=>p.name==name);
        }
    }
    /// <summary>
    /// Per-sign runtime state, kept locally and not networked. Cursor indexes cells during planting
    /// and growth scans. Waiting and FoundRipe collect results across one growth scan.
    /// RetryPreparedCell makes planting revisit a cell once after cultivating it. Next is the
    /// Time.time before which Work skips this sign.
    /// </summary>
    sealed class Zone
    {
        public ZNetView View;
        public Piece SignPiece;
        public int Cursor;
        public bool Waiting, FoundRipe, Dedicated, RetryPreparedCell;
        public string HarvestStatus;
        public float Next;
    }
    /// <summary>
    /// Held weakly per Sign, so a destroyed sign drops its zone without explicit cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<Sign, Zone> zones = new();
    /// <summary>
    /// Keyed by piece prefab name and rebuilt by Refresh.
    /// </summary>
    static readonly Dictionary<string, Crop> crops = new();
    /// <summary>
    /// Keyed by the Plant component so a Crop, and the originals captured when it was created,
    /// survive later Refresh calls that clear crops.
    /// </summary>
    static readonly ConditionalWeakTable<Plant, Crop> definitions = new();
    /// <summary>
    /// Maps grown prefab names back to their crop. Only SimpleHarvest crops are entered here.
    /// </summary>
    static readonly Dictionary<string, Crop> grown = new();
    /// <summary>
    /// Shared overlap buffer for PlantNext. A query that fills all 48 slots is treated as too
    /// crowded to plant.
    /// </summary>
    static readonly Collider[] hits = new Collider[48];
    /// <summary>
    /// Attached to each indexed pickable so its destruction removes it from matureByCell and drops
    /// the bucket once it is empty.
    /// </summary>
    internal sealed class MatureEntry : MonoBehaviour
    {
        internal Vector2Int Key;
        internal Pickable Pick;
        void OnDestroy()
        {
            if(!matureByCell.TryGetValue(Key,out var mature)) return;
            mature.Remove(Pick);
            if(mature.Count==0) matureByCell.Remove(Key);
        }
    }
    /// <summary>
    /// Bound once by reflection to CheatUtils.SetCheated. PlantOne uses it to mark a planted crop's
    /// ZDO when any consumed stack was flagged as cheated.
    /// </summary>
    static readonly Action<ZDO,bool> setCheated = AccessTools.MethodDelegate<Action<ZDO,bool>>(
        AccessTools.Method("CheatUtils:SetCheated",new[]{typeof(ZDO),typeof(bool)}));
    static readonly Dictionary<Vector2Int,List<Pickable>> matureByCell = new();
    /// <summary>
    /// Reflective access to the plant's grow time and age, used by CropTimer to show remaining
    /// growth.
    /// </summary>
    static readonly System.Reflection.MethodInfo growTime = AccessTools.Method(typeof(Plant),"GetGrowTime");
    static readonly Func<Plant,double> age = AccessTools.MethodDelegate<Func<Plant,double>>(AccessTools.Method(typeof(Plant),"TimeSincePlanted"));
    /// <summary>
    /// Direct terrain operation used by PrepareCell when no cultivate tool prefab was found.
    /// </summary>
    static readonly Action<TerrainComp,Vector3,Vector3,TerrainOp.Settings> paintGround =
        AccessTools.MethodDelegate<Action<TerrainComp,Vector3,Vector3,TerrainOp.Settings>>(
            AccessTools.Method(typeof(TerrainComp),"DoOperation"));
    /// <summary>
    /// Bucket to growing plants, filled in Plant.Awake and read by InspectCell.
    /// </summary>
    static readonly Dictionary<Vector2Int,List<Plant>> seedlings = new();
    /// <summary>
    /// Removes its plant from seedlings on destroy and drops buckets that become empty.
    /// </summary>
    internal sealed class SeedlingEntry : MonoBehaviour
    {
        internal Plant Plant;
        internal Vector2Int Key;
        void OnDestroy()
        {
            if(!seedlings.TryGetValue(Key,out var plants)) return;
            plants.Remove(Plant);
            if(plants.Count==0) seedlings.Remove(Key);
        }
    }
    static ConfigFile settings;
    static ConfigEntry<int> chestRange, minMinutes, maxMinutes;
    static ConfigEntry<float> spacing;
    static ConfigEntry<bool> anyBiome, needSoil, needSun, needSpace, cultivate;
    static GameObject cultivateTool;
    static int spaceMask, roofMask, plotMask;
    static ObjectDB catalog;
    /// <summary>
    /// placed, placing, pendingCost, skipCost and costFrame form a same-frame handshake.
    /// Placement.Prefix, Seedling.Postfix, Placement.Postfix and SeedCost.Prefix use them in that
    /// order while one piece is being placed.
    /// </summary>
    static Plant placed;
    static Piece placing;
    static Piece.Requirement[] pendingCost;
    static bool skipCost;
    static int costFrame;
    /// <summary>
    /// ZDO keys, all sharing one prefix. Rectangle marks the 4 × 10 layout and Gap stores its
    /// spacing. Width is the ring count for square plots. Yield, Farmer and Rank live on crop ZDOs.
    /// Paid, Payout, ExtraPayout and LastCollected track the harvest payout of each crop.
    /// </summary>
    const string P="tallatix.farm.",Order=P+"crop",Width=P+"rings",Rectangle=P+"rectangle",Gap=P+"spacing",Rank=P+"rank",Yield=P+"yield",Farmer=P+"farmer",Paid=P+"harvested",Payout=P+"payout",ExtraPayout=P+"extraPayout",PhaseKey=P+"phase",BatchStart=P+"batchStart",HarvestCell=P+"harvestCell";
    const string LastCollected=P+"lastCollected";
    /// <summary>
    /// Custom skill id. Planting and harvesting raise it, and Level reads it.
    /// </summary>
    const Skills.SkillType Skill=(Skills.SkillType)106;
    const string SignPrefab="RFH_FarmSign";
    /// <summary>
    /// A respawning pickable counts only when FarmPlot classifies its prefab name as forage.
    /// Pickables that do not respawn always return false.
    /// </summary>
    static bool IsRenewableForage(Pickable pick)
    {
        if(pick.m_respawnTimeMinutes<=0) return false;
        return FarmPlot.IsForagePrefab(Utils.GetPrefabName(pick.gameObject));
    }
    /// <summary>
    /// Splits world XZ into 8-meter squares. Flooring puts x = -0.5 in bucket -1 and x = 7.9 in
    /// bucket 0.
    /// </summary>
    static Vector2Int Bucket(Vector3 pos) {return new Vector2Int(Mathf.FloorToInt(pos.x/8f),Mathf.FloorToInt(pos.z/8f));}
    /// <summary>
    /// Pairs a crop planted from one item S that yields F with the crop planted from F that yields
    /// S. Both must be simple, single-input crops. No pair is returned when F is missing or equals
    /// S. No pair is returned either when F has no food value and S's name lacks "seed".
    /// </summary>
    static Crop SeedPartner(Crop vegetable)
    {
        if(!vegetable.SimpleHarvest || vegetable.Stock.Length!=1) return null;
        var food=vegetable.Plant.m_grownPrefabs[0].GetComponent<Pickable>().m_itemPrefab;
        var seed=vegetable.Stock[0].m_resItem.gameObject;
        if(!food || food==seed || food.GetComponent<ItemDrop>().m_itemData.m_shared.m_food<=0 && seed.name.IndexOf("seed",StringComparison.OrdinalIgnoreCase)<0) return null;
        return crops.Values.FirstOrDefault(c=>c.SimpleHarvest && c.Stock.Length==1 && c.Stock[0].m_resItem.gameObject==food
            && c.Plant.m_grownPrefabs[0].GetComponent<Pickable>().m_itemPrefab==seed);
    }
    /// <summary>
    /// Binds the admin-only Farming options. Every crop is re-applied whenever any setting changes.
    /// </summary>
    internal static void Configure(ConfigFile config)
    {
        settings=config;
        minMinutes=Option("Shortest growth in minutes",15,"Base time before Farming skill. The two endpoints are sorted.",1,240);
        maxMinutes=Option("Longest growth in minutes",20,"Base time before Farming skill.",1,240);
        spacing=Option("Plot spacing in meters",2f,"Distance between planting spots. Saved when a new plot is made.",1f,4f);
        anyBiome=Toggle("Ignore crop biome",true,"Allow crops outside their usual biome, including hot and cold regions.");
        needSoil=Toggle("Require cultivated soil",true,"Honor crops that require cultivated ground.");
        needSun=Toggle("Require sunlight",true,"Require open sky for crops.");
        needSpace=Toggle("Require growing space",true,"Apply native crop clearance checks.");
        cultivate=Toggle("Cultivate new plots",true,"Prepare a planting spot only when the chosen crop needs cultivated ground and its planting stock is available.");
        // Runs once when vanilla prefabs exist. RegisterSign unsubscribes itself.
        PrefabManager.OnVanillaPrefabsAvailable+=RegisterSign;
        // Pushes the configured cost into the single requirement and re-applies the soil and biome
        // rules on every crop whose piece still exists.
        config.SettingChanged+=(_,_)=>{
            foreach(var c in crops.Values)
                if(c.Piece) {
                    if(c.Cost!=null) c.Stock[0].m_amount=c.Cost.Value;
                    c.Apply(c.Plant);
                }
        };
        chestRange=config.Bind("Farming","Chest range",12,new ConfigDescription("Distance in meters from the sign to supply and harvest chests. Zero disables these chest transfers.",new AcceptableValueRange<int>(0,240),new ConfigurationManagerAttributes{IsAdminOnly=true}));
    }
    /// <summary>
    /// Shared binder with an inclusive range check and admin-only editing. The section defaults to
    /// Farming, and crop recipes pass their own section.
    /// </summary>
    static ConfigEntry<T> Option<T>(string key,T value,string description,T low,T high,string section="Farming") where T:IComparable
    {return settings.Bind(section,key,value,new ConfigDescription(description,new AcceptableValueRange<T>(low,high),new ConfigurationManagerAttributes{IsAdminOnly=true,ShowRangeAsPercent=false}));}
    static ConfigEntry<bool> Toggle(string key,bool value,string description)
    {return settings.Bind("Farming",key,value,new ConfigDescription(description,null,new ConfigurationManagerAttributes{IsAdminOnly=true}));}
    /// <summary>
    /// Clones the stock sign into the Hammer table under the plot sign name, adds the direction
    /// arrow, then registers the wild plant starters.
    /// </summary>
    static void RegisterSign()
    {
        var sign=new CustomPiece(SignPrefab,"sign","Hammer");
        sign.Piece.m_name="Farm Plot Sign";sign.Piece.m_description="Rotate the sign before placing it. Its arrow points along the ten rows of the four-column field. Aim at the sign and press B to choose crops.";
        AddDirectionArrow(sign.Piece.transform);
        PieceManager.Instance.AddPiece(sign);RegisterWildPlants();
        PrefabManager.OnVanillaPrefabsAvailable-=RegisterSign;
    }
    /// <summary>Adds a three-rail arrow above the sign that points along the field rows.</summary>
    static void AddDirectionArrow(Transform sign)
    {
        // Reuses the largest enabled, rendered mesh of the wood beam as rail geometry, taken from
        // its intact model when WearNTear has one.
        var boardPrefab=PrefabManager.Instance.GetPrefab("wood_beam");
        var model=boardPrefab.GetComponent<WearNTear>().m_new;
        var selected=(model? model : boardPrefab)
            .GetComponentsInChildren<MeshFilter>(true)
            .Where(f=>f.sharedMesh && f.TryGetComponent<MeshRenderer>(out var r)
                && r.enabled && r.sharedMaterial)
            .OrderByDescending(f=>f.sharedMesh.bounds.size.sqrMagnitude).First();
        var mesh=selected.sharedMesh;var materials=selected.GetComponent<MeshRenderer>().sharedMaterials;
        var bounds=mesh.bounds;var size=bounds.size;
        // The longest bounding-box dimension becomes the rail's length axis for scaling and
        // rotation.
        var axis=size.x>=size.y && size.x>=size.z? Vector3.right : size.y>=size.z? Vector3.up : Vector3.forward;
        var arrow=new GameObject("Field direction");
        arrow.transform.SetParent(sign,false);
        arrow.transform.localPosition=Vector3.up*.55f;
        void Rail(Vector3 from,Vector3 to)
        {
            var rail=new GameObject("Arrow rail");rail.transform.SetParent(arrow.transform,false);
            var delta=to-from;
            // Target size: 0.105 across and the full from-to length along the axis. The shaft from
            // zero to the tip is 1.15 long and 0.105 thick. Dividing by the mesh size per
            // component turns that into a scale.
            var world=Vector3.one*.105f+axis*(delta.magnitude-.105f);
            var scale=new Vector3(world.x/size.x,world.y/size.y,world.z/size.z); // Parent is unrotated.
            var rotation=Quaternion.FromToRotation(axis,delta.normalized);
            rail.transform.localRotation=rotation;rail.transform.localScale=scale;
            // Subtracting the rotated and scaled bounds center places the mesh's visual center at
            // the rail midpoint, even when the mesh pivot is off-center.
            rail.transform.localPosition=(from+to)*.5f-rotation*Vector3.Scale(bounds.center,scale);
            rail.AddComponent<MeshFilter>().sharedMesh=mesh;
            rail.AddComponent<MeshRenderer>().sharedMaterials=materials;
        }
        // A shaft to a tip 1.15 forward, plus two barbs from ±0.31 sideways and 0.76 forward, form
        // an arrowhead along the sign's local forward axis.
        var tip=Vector3.forward*1.15f;
        Rail(Vector3.zero,tip);
        Rail(new Vector3(-.31f,0,.76f),tip);
        Rail(new Vector3(.31f,0,.76f),tip);
    }

    /// <summary>
    /// Each listed wild prefab gets a Cultivator starter piece. It is cloned from a tree sapling
    /// when the source has TreeBase and from a carrot sapling otherwise. It costs one unit of the
    /// source's product and grows into the source.
    /// </summary>
    static void RegisterWildPlants()
    {
        var prefabs=PrefabManager.Instance;
        foreach(var (source,item,name) in new[]{
            ("RaspberryBush","Raspberry","Raspberry bush"),("BlueberryBush","Blueberries","Blueberry bush"),
            ("CloudberryBush","Cloudberry","Cloudberry bush"),("LingonberryBush","Lingonberry","Lingonberry bush"),
            ("Pickable_Dandelion","Dandelion","Dandelion"),("Pickable_Thistle","Thistle","Thistle"),
            ("Pickable_Fiddlehead","Fiddleheadfern","Fiddlehead"),("Pickable_Mushroom","Mushroom","Red mushroom"),
            ("Pickable_Mushroom_yellow","MushroomYellow","Yellow mushroom"),("Pickable_Mushroom_blue","MushroomBlue","Blue mushroom"),
            ("Pickable_SmokePuff","MushroomSmokePuff","Smoke puff"),("SwampTree1","AncientSeed","Ancient tree"),
            ("YggaShoot1","YggdrasilWood","Yggdrasil shoot"),("AshlandsTree1","Blackwood","Ashwood tree"),
            ("Birch1_aut","BirchSeeds","Autumn birch"),("Bush01","Wood","Meadows bush"),
            ("Bush01_heath","Wood","Heath bush"),("Bush01_deepnorth","Wood","Northern bush"),
            ("shrub_2","Wood","Shrub"),("shrub_2_heath","Wood","Heath shrub"),("FernAshlands","Fiddleheadfern","Ashlands fern")
        }){
            // Skips sources that are absent or not networked, since grown crops need a ZNetView.
            var source_plant=prefabs.GetPrefab(source);if(!source_plant || !source_plant.GetComponent<ZNetView>()) continue;
            var pickable=source_plant.GetComponentInChildren<Pickable>(true);
            // Uses the pickable's own item when it has one, and otherwise the listed fallback
            // item. A product without ItemDrop skips the entry.
            var product=pickable && pickable.m_itemPrefab? pickable.m_itemPrefab : prefabs.GetPrefab(item);
            var drop=product? product.GetComponent<ItemDrop>() : null;if(!drop) continue;
            var plant=new CustomPiece("RFH_Plant_"+source,source_plant.GetComponent<TreeBase>() ? "Beech_Sapling" : "sapling_carrot","Cultivator");
            var piece=plant.Piece;
            piece.m_name=name+" starter";piece.m_description="Grows "+name+".";
            piece.m_icon=drop.m_itemData.GetIcon();
            piece.m_resources=new[]{new Piece.Requirement{m_resItem=drop,m_amount=1,m_recover=false}};
            piece.m_cultivatedGroundOnly=false;piece.m_onlyInBiome=0;
            var growing=piece.GetComponent<Plant>();
            growing.m_name=piece.m_name;
            bool forage=pickable && pickable.m_respawnTimeMinutes>0f;
            // Forage or colliderless sources are grown as a clone carrying a 0.25 m trigger
            // sphere, so PlantNext's overlap query, which includes triggers, sees them and keeps
            // other crops out. The wild prefab itself is left unchanged.
            if(forage || !source_plant.GetComponentInChildren<Collider>())
            {
                source_plant=prefabs.CreateClonedPrefab("RFH_Grown_"+source,source_plant);
                var footprint=new GameObject("Plant footprint");
                footprint.transform.SetParent(source_plant.transform,false);
                var collider=footprint.AddComponent<SphereCollider>();
                collider.radius=.25f;collider.isTrigger=true;
                prefabs.AddPrefab(new CustomPrefab(source_plant,false));
            }
            growing.m_grownPrefabs=new[]{source_plant};growing.m_needCultivatedGround=false;
            // Grows in any biome at a fixed full scale.
            growing.m_biome=(Heightmap.Biome)(-1);growing.m_minScale=growing.m_maxScale=1;
            PieceManager.Instance.AddPiece(plant);
        }
    }
    internal static void OnSpawn(Player player)
    {catalog=null;Refresh();var skill=Gathering.skillRecord(player.GetSkills(),Skill);skill.m_level=Mathf.Max(1f,skill.m_level);}
    /// <summary>
    /// Does nothing when ObjectDB is missing or was already processed. Early exits leave catalog
    /// unset so a later call retries. crops, grown and cultivateTool are cleared, while definitions
    /// keep their originals.
    /// </summary>
    static void Refresh()
    {
        if(!ObjectDB.instance || catalog==ObjectDB.instance) return;
        var tool=ObjectDB.instance.GetItemPrefab("Cultivator");if(!tool) return;
        var table=tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;if(!table) return;
        crops.Clear();grown.Clear();cultivateTool=null;
        foreach(var item in table.m_pieces)
        {
            // A cultivate tool is a terrain op that paints cleared ground as cultivated without
            // leveling, raising or smoothing. The last matching entry wins.
            if(item && item.GetComponent<TerrainOp>() is {} terrain
                && terrain.m_settings.m_paintCleared && terrain.m_settings.m_paintType==TerrainModifier.PaintType.Cultivate
                && !terrain.m_settings.m_level && !terrain.m_settings.m_raise && !terrain.m_settings.m_smooth)
                cultivateTool=item;
            // Accepted plant pieces are enabled, not attached to other objects, and have at least
            // one valid requirement with a positive amount. Each of their grown prefabs must exist
            // and be networked.
            if(item && item.GetComponent<Piece>() is {} plantPiece && item.GetComponent<Plant>() is {} plant
                && plantPiece.m_enabled && plant.m_attachDistance<=0 && plant.m_grownPrefabs.Length>0 && plantPiece.m_resources.Length>0
                && Array.TrueForAll(plantPiece.m_resources,r => r!=null && r.m_resItem && r.m_amount>0)
                && Array.TrueForAll(plant.m_grownPrefabs,g=>g && g.GetComponent<ZNetView>()))
            {
                bool simpleHarvest=Array.TrueForAll(plant.m_grownPrefabs,g=>g && g.GetComponent<Pickable>() is {} p
                    && p.m_itemPrefab && (p.m_respawnTimeMinutes<=0 || IsRenewableForage(p))
                    && (p.m_extraDrops.IsEmpty() || (p.m_extraDrops.m_drops.Count==1
                        && p.m_extraDrops.m_drops[0].m_item && p.m_extraDrops.m_drops[0].m_item.GetComponent<ItemDrop>()))
                );var stock=plantPiece.m_resources[0];
                // A Crop is created only the first time a Plant is seen, so the originals are
                // captured before Apply changes them.
                var crop=definitions.GetValue(plant,_=>new Crop{Piece=plantPiece,Plant=plant,
                    OriginalSoil=plant.m_needCultivatedGround,OriginalBiome=plant.m_biome,
                    OriginalPlacementBiome=plantPiece.m_onlyInBiome,OriginalCold=plant.m_tolerateCold,
                    OriginalHeat=plant.m_tolerateHeat,OriginalPlacementSoil=plantPiece.m_cultivatedGroundOnly});
                crop.SimpleHarvest=simpleHarvest;
                if(plantPiece.m_resources.Length==1) {
                    // The default is the piece's current amount clamped to 1–50. The bound value
                    // is then written back into the requirement.
                    crop.Cost=Option(item.name+" cost",Mathf.Clamp(stock.m_amount,1,50),"Planting stock per paid planting.",1,50,"Crop recipes");
                    stock.m_amount=crop.Cost.Value;
                }
                crops[item.name]=crop;
                if(simpleHarvest) {
                    // The default return is the first grown pickable's amount clamped to 1–50.
                    // Every grown prefab name then maps back to this crop.
                    crop.Returns=Option(item.name+" return",Mathf.Clamp(plant.m_grownPrefabs[0].GetComponent<Pickable>().m_amount,1,50),"Base harvest before world and skill bonuses.",1,50,"Crop recipes");
                    foreach(var g in plant.m_grownPrefabs) grown[g.name]=crop;
                }
                crop.Apply(plant);
            }
        }
        // Falls back to the scene's cultivate prefab, under the same tests, when the Cultivator
        // table had no matching tool.
        if(!cultivateTool && ZNetScene.instance) {
            var native=ZNetScene.instance.GetPrefab("cultivate_v2");
            if(native && native.GetComponent<TerrainOp>() is {} terrain
                && terrain.m_settings.m_paintCleared && terrain.m_settings.m_paintType==TerrainModifier.PaintType.Cultivate
                && !terrain.m_settings.m_level && !terrain.m_settings.m_raise && !terrain.m_settings.m_smooth)
                cultivateTool=native;
        }
        // spaceMask marks colliders that count as obstacles, roofMask blocks sky for the sunlight
        // test, and plotMask is everything except terrain and water.
        spaceMask=LayerMask.GetMask("Default","static_solid","Default_small","piece","piece_nonsolid");
        roofMask=LayerMask.GetMask("Default","static_solid","piece");
        plotMask=~LayerMask.GetMask("terrain","Water","water");
        catalog=ObjectDB.instance;
    }
    /// <summary>
    /// Only a sign with a valid zone, ward access and the local player as builder proceeds. The
    /// picker lists only crops whose recipes the player knows, sorted by prefab name, with the
    /// current order preselected. It opens only when next is set.
    /// </summary>
    internal static void ReadKeys(GameObject hover,Player player,bool next,bool confirm,string apply)
    {
        var sign=hover.GetComponentInParent<Sign>();
        if(!sign || !zones.TryGetValue(sign,out var zone) || !zone.View.IsValid() || !PrivateArea.CheckAccess(sign.transform.position,0,true)) return;
        if(zone.SignPiece.GetCreator()!=player.GetPlayerID()) {player.Message(MessageHud.MessageType.Center,"Only the builder can set this crop zone.");return;}
        Refresh();
        var choices=crops.Values.Where(c=>player.IsRecipeKnown(c.Piece.m_name)).OrderBy(c=>c.Name,StringComparer.Ordinal).ToArray();
        if(!next) return;
        var options=choices.Select(c=>new RecipeChoice(c.Name,c.Label,
            string.Join(", ",c.Stock.Select(r=>r.m_amount+" x "+Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)))+(c.SimpleHarvest?" | Auto-harvest":" | Plant only"),
            c.Piece.m_icon)).ToArray();
        // The picker's callback rechecks that the builder is still the player, and sends the
        // chosen order to the sign's owner through the set RPC.
        RecipePicker.Open(sign,player,"Crop zone",options,zone.View.GetZDO().GetString(Order,""),
            ()=>zone.View.IsValid() && zone.SignPiece.GetCreator()==player.GetPlayerID(),
            key=>zone.View.InvokeRPC("tallatix.farm.set",key));
    }
    [HarmonyPatch(typeof(Player),nameof(Player.RaiseSkill),new Type[]{typeof(Skills.SkillType),typeof(float)})]
    static class Training {static void Prefix(Player __instance,Skills.SkillType skill,ref float value){if(__instance!=Player.m_localPlayer || skill!=Skill || value<=0) return;var record=Gathering.skillRecord(__instance.GetSkills(),Skill);value=ForgeRules.TrainingXp((int)record.m_level,Gathering.requiredXp(record),value*.5f);}}
    /// <summary>
    /// Skill level floored and clamped to 1–100.
    /// </summary>
    static int Level(Player p) {return Mathf.Clamp(Mathf.FloorToInt(Gathering.skillRecord(p.GetSkills(),Skill).m_level),1,100);}
    static int Roll(int rank,int unlock){return Tier(rank,unlock,UnityEngine.Random.value,100f,50f,25f);}
    /// <summary>
    /// Writes only through an owned, valid view. Rank and planter are stored for every plant. Yield
    /// is stored only for simple-harvest crops: a rolled tier when CanRollOutput allows, otherwise
    /// 1.
    /// </summary>
    static void Stamp(Plant plant,Player p,int rank,bool saved)
    {
        var view=plant.GetComponent<ZNetView>();if(!view || !view.IsValid() || !view.IsOwner()) return;
        var data=view.GetZDO();data.Set(Rank,rank);data.Set(Farmer,p.GetPlayerID());
        if(!crops.TryGetValue(Utils.GetPrefabName(plant.gameObject),out var c) || !c.SimpleHarvest) return;
        data.Set(Yield,CanRollOutput(rank,saved)?Roll(rank,50):1);
    }
    static void SetHandHarvestSkill(Pickable crop)
    {
        // Hand picks of stamped crops train this skill, and the native level bonus chance is
        // turned off.
        if(!crop) return;crop.m_pickRaiseSkill=Skill;crop.m_maxLevelBonusChance=0;
    }
    static void ApplyReturn(Pickable pick)
    {if(grown.TryGetValue(Utils.GetPrefabName(pick.gameObject),out var crop)) pick.m_amount=crop.Returns.Value;}
    static void InitializePlot(ZDO data)
    {
        // Runs once per sign ZDO. The spacing saved here stays fixed for the plot even if the
        // option changes later.
        if(data.GetBool(Rectangle,false)) return;
        data.Set(Rectangle,true);data.Set(Gap,spacing.Value);
    }
    static bool PrepareCell(Heightmap ground,Vector3 point,float gap)
    {
        // The cultivate radius comes from the tool, or falls back to 0.75 × gap, which is 1.5 m
        // for a 2 m gap.
        float radius=cultivateTool?cultivateTool.GetComponent<TerrainOp>().GetRadius():gap*.75f;
        if(!PrivateArea.CheckAccess(point,radius,false) || Location.IsInsideNoBuildLocation(point)) return false;
        // Spawning the tool prefab applies its terrain operation at the point. The fallback paints
        // directly and needs terrain ownership. A true result means cultivation was issued, not
        // that the ground already reads as cultivated.
        if(cultivateTool) UnityEngine.Object.Instantiate(cultivateTool,point,Quaternion.identity);
        else {
            var terrain=ground.GetAndCreateTerrainCompiler();
            if(!terrain || !terrain.IsOwner()) return false;
            paintGround(terrain,point,Vector3.zero,new TerrainOp.Settings{m_paintCleared=true,m_paintType=TerrainModifier.PaintType.Cultivate,m_paintRadius=radius,m_halfOffset=false});
        }
        return true;
    }
    /// <summary>
    /// The phase is persisted on the sign ZDO while local scan state is reset. Starting a harvest
    /// records the batch start time, which lets FindCellCrop skip crops already collected in this
    /// batch, and rewinds the harvest cell to 0.
    /// </summary>
    static void BeginPhase(Zone z,ZDO data,FarmPhase phase)
    {
        data.Set(PhaseKey,(int)phase);
        z.Cursor=0;z.Waiting=z.FoundRipe=z.RetryPreparedCell=false;z.HarvestStatus=null;
        if(phase==FarmPhase.Harvesting) {data.Set(BatchStart,ZNet.instance.GetTime().Ticks);data.Set(HarvestCell,0);}
    }
    static void InspectCell(Vector3 point,Quaternion rotation,float gap,HashSet<Crop> choices,Zone zone)
    {
        // 0.71 × gap slightly exceeds the half-diagonal of the cell square (0.707 × gap), so every
        // bucket the cell touches is scanned.
        var reach=new Vector3(gap*.71f,0,gap*.71f);
        var low=Bucket(point-reach);var high=Bucket(point+reach);
        for(int x=low.x;x<=high.x;x++)
            for(int y=low.y;y<=high.y;y++)
            {
                var key=new Vector2Int(x,y);
                // A growing plant of a chosen crop inside the cell means the plot is still
                // waiting.
                if(seedlings.TryGetValue(key,out var plants))
                    foreach(var plant in plants)
                    {
                        if(plant && crops.TryGetValue(Utils.GetPrefabName(plant.gameObject),out var seeded) && choices.Contains(seeded)
                            && InCell(plant.transform.position,point,rotation,gap))
                            zone.Waiting=true;
                    }
                if(matureByCell.TryGetValue(key,out var mature))
                    foreach(var pick in mature)
                    {
                        if(!pick || !grown.TryGetValue(Utils.GetPrefabName(pick.gameObject),out var ripe) || !choices.Contains(ripe)
                            || !InCell(pick.transform.position,point,rotation,gap)) continue;
                        // Picked renewable forage will respawn, so it also counts as waiting. An
                        // unpicked, pickable crop marks the plot as having ripe work.
                        if(pick.GetPicked()) {if(IsRenewableForage(pick)) zone.Waiting=true;}
                        else if(pick.CanBePicked()) zone.FoundRipe=true;
                    }
            }
    }
    static bool InCell(Vector3 pos,Vector3 point,Quaternion rotation,float gap)
    {
        // Converts to the sign-aligned frame. With gap 2 a position is in the cell when |x| and
        // |z| are at most 1, it sits within 2 m of the ground, and that ground is within 6 m of
        // the cell point's height.
        var local=Quaternion.Inverse(rotation)*(pos-point);
        return Mathf.Abs(local.x)<=gap*.5f && Mathf.Abs(local.z)<=gap*.5f && Heightmap.GetHeight(pos,out var ground)
            && Mathf.Abs(pos.y-ground)<2f && Mathf.Abs(ground-point.y)<=6f;
    }
    /// <summary>
    /// Returns the first matching pickable whose position falls in the cell. Unpicked harvestable
    /// crops always qualify. checkOccupancy also accepts renewable forage, even when picked, so
    /// planting never lands on it. The height check uses the sign's height, not the cell point's.
    /// </summary>
    static Pickable FindCellCrop(Vector3 middle,Quaternion rotation,float gap,float signY,HashSet<Crop> harvestable,bool checkOccupancy=false,long batchStart=0L)
    {
        var reach=new Vector3(gap*.71f,0,gap*.71f);
        var low=Bucket(middle-reach);var high=Bucket(middle+reach);
        for(int x=low.x;x<=high.x;x++)
            for(int y=low.y;y<=high.y;y++)
            {
                if(!matureByCell.TryGetValue(new Vector2Int(x,y),out var mature)) continue;
                foreach(var pick in mature)
                {
                    if(!pick) continue;
                    if(!(checkOccupancy && IsRenewableForage(pick)
                        || !pick.GetPicked() && grown.TryGetValue(Utils.GetPrefabName(pick.gameObject),out var crop) && harvestable.Contains(crop))) continue;
                    // In harvest mode a crop must be pickable, not collected since the batch
                    // started, and planted by the local player or unstamped. It must also pass the
                    // ward check.
                    if(batchStart!=0L)
                    {
                        var view=pick.GetComponent<ZNetView>();
                        if(!view || !view.IsValid() || !pick.CanBePicked()) continue;
                        var data=view.GetZDO();
                        long farmer=data.GetLong(Farmer,0L);
                        if(data.GetLong(LastCollected,0L)>=batchStart || farmer!=0L && farmer!=Player.m_localPlayer.GetPlayerID()
                            || !PrivateArea.CheckAccess(pick.transform.position,0,false)) continue;
                    }
                    var pos=pick.transform.position;
                    var local=Quaternion.Inverse(rotation)*(pos-middle);
                    if(Mathf.Abs(local.x)<=gap*.5f && Mathf.Abs(local.z)<=gap*.5f && Heightmap.GetHeight(pos,out var ground)
                        && Mathf.Abs(pos.y-ground)<2f && Mathf.Abs(ground-signY)<=6f)
                        return pick;
                }
            }
        return null;
    }
    static Container FindPlantingStock(Crop crop,Vector3 origin)
    {
        // Returns a chest in range holding every requirement. Stacks are matched by drop prefab
        // name and summed, so an amount split across stacks still counts.
        return Chests.Find(origin,chestRange.Value,inventory=>crop.Stock.All(r=>
            inventory.GetAllItems().Where(i=>i.m_dropPrefab && i.m_dropPrefab.name==r.m_resItem.name).Sum(i=>i.m_stack)>=r.m_amount),null,null);
    }
    static bool PlantOne(Crop crop,Vector3 point,Inventory inv,Player player,ZDO plotData)
    {
        var key=P+"uses."+crop.Name;
        int level=Level(player);
        // Item1 decides whether stock is actually removed. Item2 is passed to Stamp and decides
        // whether Item3 is saved as the plot's per-crop use counter.
        var seed=FarmPlot.UseSeed(level,plotData.GetInt(key,0),UnityEngine.Random.value);
        // The snapshot exists only when items are removed, so a failed plant can restore the
        // chest.
        var snapshot=seed.Item1?new Snapshot(inv):null;
        bool cheated=false;
        var rotation=Quaternion.Euler(0,UnityEngine.Random.Range(0f,360f),0);
        GameObject planted=null;
        bool done=false;
        try
        {
            foreach(var requirement in crop.Stock)
            {
                int missing=requirement.m_amount;
                // Walks matching stacks until the requirement is covered. When nothing is consumed
                // this still verifies availability. A shortfall returns false, and the rollback
                // restores earlier removals.
                foreach(var item in inv.GetAllItems().Where(i=>i.m_dropPrefab && i.m_dropPrefab.name==requirement.m_resItem.name).ToArray())
                {
                    int take=Math.Min(missing,item.m_stack);
                    cheated|=item.m_cheated;
                    if(seed.Item1 && !inv.RemoveItem(item,take)) return false;
                    missing-=take;
                    if(missing==0) break;
                }
                if(missing!=0) return false;
            }
            // Each crop gets a random yaw.
            planted=UnityEngine.Object.Instantiate(crop.Piece.gameObject,point,rotation);
            var view=planted.GetComponent<ZNetView>();
            // Every exit before done is set, this one included, runs the rollback in finally,
            // which destroys the planted object and restores the snapshot.
            if(!view || !view.IsValid() || !view.IsOwner()) return true;
            planted.GetComponent<Piece>().SetCreator(player.GetPlayerID(),PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // Cheated input marks the crop unless cheat checks are bypassed, and Harvest later
            // passes that mark on to its deposit.
            if(cheated && !PlayerProfile.s_bypassCheatChecks) setCheated(view.GetZDO(),true);
            Stamp(planted.GetComponent<Plant>(),player,level,seed.Item2);
            if(seed.Item2) plotData.Set(key,seed.Item3);
            done=true;
            player.RaiseSkill(Skill,.5f);
        }
        finally
        {
            // Any exception or early exit after consuming stock undoes both the spawn and the
            // removal.
            if(!done)
            {
                if(planted) ZNetScene.instance.Destroy(planted);
                snapshot?.Restore();
            }
        }
        return true;
    }
    /// <summary>
    /// Runs on the crop's current owner when a plot harvester asks for it. Ownership moves to the
    /// sender only when several checks pass. The sender must own the sign ZDO and the builder's
    /// player object, with the builder within 40 m and allowed by the ward. The crop's planter must
    /// be empty or the builder, and the crop must match a chosen crop or its seed partner.
    /// </summary>
    static void GrantHarvest(long sender,ZDOID signId,Pickable pick,ZNetView view)
    {
        if(!view.IsValid() || !view.IsOwner() || pick.GetPicked()) return;
        var found=ZNetScene.instance.FindInstance(signId);
        var sign=found?found.GetComponent<Sign>():null;
        if(!sign || !zones.TryGetValue(sign,out var zone) || !zone.View.IsValid()) return;
        var data=zone.View.GetZDO();
        var owner=Player.GetPlayer(zone.SignPiece.GetCreator());
        if(data.GetOwner()!=sender || !owner || owner.GetComponent<ZNetView>().GetZDO().GetOwner()!=sender
            || Vector3.Distance(owner.transform.position,sign.transform.position)>40f || !CraftStorage.WardAllows(pick.transform.position,owner)) return;
        long farmer=view.GetZDO().GetLong(Farmer,0L);
        if(farmer!=0L && farmer!=owner.GetPlayerID()) return;
        Refresh();
        var choices=StationPriority.Read(data.GetString(Order,"")).Where(crops.ContainsKey).Select(k=>crops[k]).ToArray();
        if(!choices.Any(c=>c.Matches(pick) || (SeedPartner(c)?.Matches(pick) ?? false))) return;
        // Position relative to the sign, with only its yaw undone. More than 6 m of height
        // difference rejects the crop.
        var local=Quaternion.Inverse(Quaternion.Euler(0,sign.transform.eulerAngles.y,0))*(pick.transform.position-sign.transform.position);
        if(Mathf.Abs(local.y)>6f || !Heightmap.GetHeight(pick.transform.position,out var ground)) return;
        float lift=pick.transform.position.y-ground;
        // Square plots derive their gap from the largest grow radius: radius 0.5 gives max(2, 1.4)
        // = 2, radius 1.2 gives 2.8.
        bool inside=data.GetBool(Rectangle,false)
            ? FarmPlot.InRectangle(local.x,local.z,lift,data.GetFloat(Gap,2f))
            : FarmPlot.Inside(local.x,local.z,lift,Mathf.Clamp(data.GetInt(Width,2),1,4),Mathf.Max(2f,choices.Max(c=>c.Plant.m_growRadius)*2f+.4f));
        if(!inside) return;
        // The ZDO is sent to the requester before ownership changes hands.
        ZDOMan.instance.ForceSendZDO(sender,view.GetZDO().m_uid);
        view.GetZDO().SetOwner(sender);
    }
    /// <summary>
    /// Collects one crop into a chest. Without ownership it claims an unowned crop or asks the
    /// owner via RPC, and reports false for this tick. A false result stops Work's pass loop, and
    /// the cell is retried next tick.
    /// </summary>
    static bool Harvest(Pickable pick,Vector3 origin,Player player,Zone zone)
    {
        var view=pick.GetComponent<ZNetView>();
        if(view && view.IsValid() && !view.IsOwner())
        {
            if(!view.HasOwner()) view.ClaimOwnership();
            else view.InvokeRPC("tallatix.farm.harvestOwner",zone.View.GetZDO().m_uid);
            zone.HarvestStatus="Last harvest: waiting for crop ownership.";
            return false;
        }
        if(!view || !view.IsValid() || pick.GetPicked() || !pick.CanBePicked() || !PrivateArea.CheckAccess(pick.transform.position,0,false)) return false;
        var data=view.GetZDO();
        long farmer=data.GetLong(Farmer,0L);
        if(farmer!=0L && farmer!=player.GetPlayerID()) {zone.HarvestStatus="Last harvest: planted by a different farmer.";return false;}
        // A crop already paid is only marked picked, never paid twice.
        if(data.GetBool(Paid,false)) {pick.SetPicked(true);return false;}
        int payout=data.GetInt(Payout,0);
        // The payout is computed once and stored, so a retry after a full chest does not re-roll
        // it. The base amount is raw when m_dontScale is set, otherwise the world-scaled amount
        // with its minimum. The stored Yield tier then adjusts it in HarvestAmount, and a
        // non-positive result skips the crop.
        if(payout==0)
        {
            ApplyReturn(pick);
            payout=FarmPlot.HarvestAmount(pick.m_dontScale?pick.m_amount:Mathf.Max(pick.m_minAmountScaled,Game.instance.ScaleDrops(pick.m_itemPrefab,pick.m_amount)),0,data.GetInt(Yield,0));
            if(payout<=0) return false;
            if(!pick.m_extraDrops.IsEmpty()) data.Set(ExtraPayout,pick.m_extraDrops.GetDropListItems().Sum(item=>item.m_stack));
            data.Set(Payout,payout);
        }
        var extraDrop=pick.m_extraDrops.IsEmpty()?null:pick.m_extraDrops.m_drops[0].m_item.GetComponent<ItemDrop>();
        int extraPayout=extraDrop?data.GetInt(ExtraPayout,0):0;
        // Splits the payout between the main item and the extra drop. The flag tells HarvestStacks
        // when both are the same item.
        var (count,extra)=FarmPlot.HarvestStacks(payout,extraPayout,extraDrop && extraDrop.gameObject==pick.m_itemPrefab);
        // A failed deposit leaves Paid unset and keeps the stored payout, so the next pass retries
        // the same amounts.
        if(!Chests.DepositHarvest(origin,chestRange.Value,pick.m_itemPrefab.GetComponent<ItemDrop>(),count,extraDrop,extra,
            Gathering.isCheated(data) && !PlayerProfile.s_bypassCheatChecks))
        {
            zone.HarvestStatus="Last harvest: no available output chest with space.";
            return false;
        }
        var bonus=extra>0?" + "+extra+" x "+Localization.instance.Localize(extraDrop.m_itemData.m_shared.m_name):"";
        zone.HarvestStatus="Last harvest: "+count+" x "+Localization.instance.Localize(pick.GetHoverName())+bonus+" stored.";
        // LastCollected excludes the crop from the rest of this batch, and Paid blocks a second
        // payment. The RPC then marks it picked for every peer.
        data.Set(LastCollected,ZNet.instance.GetTime().Ticks);
        data.Set(Paid,true);
        view.InvokeRPC(ZNetView.Everybody,"RPC_SetPicked",true);
        player.RaiseSkill(Skill,.5f);
        if(pick.m_harvestStat!=PlayerStatType.Null) Game.instance.IncrementPlayerStat(pick.m_harvestStat,1f,false);
        Game.instance.GetPlayerProfile().IncrementStatPickable(pick.m_itemPrefab.name,1f,false);
        return true;
    }
    /// <summary>
    /// Runs after other ObjectDB.Awake postfixes, so crops they add to the Cultivator table are
    /// picked up.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB),nameof(ObjectDB.Awake))] static class LoadRecipes {[HarmonyPriority(Priority.Last)] static void Postfix(){Refresh();}}

    [HarmonyPatch(typeof(Sign),"Awake")]
    static class Register
    {
        /// <summary>
        /// Every valid sign with a Piece gets a zone, but only the plot sign prefab is Dedicated.
        /// </summary>
        static void Postfix(Sign __instance,ZNetView ___m_nview)
        {
            if(!___m_nview || !___m_nview.IsValid()) return;
            var piece=__instance.GetComponent<Piece>(); if(!piece) return;
            var z=new Zone{View=___m_nview,SignPiece=piece,Dedicated=Utils.GetPrefabName(__instance.gameObject)==SignPrefab};
            zones.Add(__instance,z);
            // The sign owner hands the sign to the builder's client. This needs a non-empty crop
            // order and a matching builder id, and the sender must own the builder's player
            // object. The builder must also be within 40 m and allowed by the ward.
            z.View.Register<long>("tallatix.farm.claimSign",(sender,id)=>{
                if(!z.View.IsValid() || !z.View.IsOwner() || piece.GetCreator()!=id || z.View.GetZDO().GetString(Order,"")=="") return;
                var owner=Player.GetPlayer(id);var view=owner?owner.GetComponent<ZNetView>() : null;
                if(!view || !view.IsValid() || view.GetZDO().GetOwner()!=sender || Vector3.Distance(owner.transform.position,piece.transform.position)>40f || !CraftStorage.WardAllows(piece.transform.position,owner)) return;
                ZDOMan.instance.ForceSendZDO(sender,z.View.GetZDO().m_uid);z.View.GetZDO().SetOwner(sender);
            });
            // The sign owner accepts a new crop order only from the client owning the builder's
            // player within 10 m, and only with keys of known crops. A changed order restarts
            // planting.
            z.View.Register<string>("tallatix.farm.set",(sender,name)=>{
                if(!z.View.IsValid() || !z.View.IsOwner()) return;
                var player=Player.GetPlayer(piece.GetCreator());var view=player?player.GetComponent<ZNetView>():null;
                if(!view || !view.IsValid() || view.GetZDO().GetOwner()!=sender || Vector3.Distance(player.transform.position,piece.transform.position)>10) return;
                Refresh();if(!StationPriority.Valid(name,k=>crops.TryGetValue(k,out var c) && player.IsRecipeKnown(c.Piece.m_name))) return;
                if(z.View.GetZDO().GetString(Order,"")!=name)
                {
                    z.View.GetZDO().Set(Order,name);
                    var data=z.View.GetZDO();
                    // A first crop choice makes any sign a rectangle plot unless it already stores
                    // a ring count.
                    if(name!="" && data.GetInt(Width,0)==0) InitializePlot(data);
                    BeginPhase(z,data,FarmPhase.Planting);
                }
            });
        }
    }
    [HarmonyPatch(typeof(Sign),nameof(Sign.GetHoverText))]
    static class Label
    {static void Postfix(Sign __instance,ref string __result) {
        // Extra lines appear only for signs with a zone and ward access. Unset dedicated signs
        // show a prompt.
        if(!zones.TryGetValue(__instance,out var z) || !z.View.IsValid()) return;
        var order=z.View.GetZDO().GetString(Order,"");
        if(!PrivateArea.CheckAccess(__instance.transform.position,0,false)) return;
        if(order=="") {if(z.Dedicated) __result+="\nFarm plot (4 x 10) - press B to choose crops";return;}
        // A square plot has 2 × rings + 1 cells per side, so the default 2 rings gives 5 × 5.
        Refresh();var n=z.View.GetZDO().GetInt(Width,2)*2+1;
        bool rectangle=z.View.GetZDO().GetBool(Rectangle,false);
        var plot=rectangle ? "4 × 10":(n+" × "+n);
        __result+="\nCrop zone · "+StationPriority.Label(order,k=>crops.TryGetValue(k,out var c)?c.Label:k)+" · "+plot;
        var phase=(FarmPhase)z.View.GetZDO().GetInt(PhaseKey,0);__result+="\nStatus: "+phase;
        var local=Player.m_localPlayer;
        // Other players are told the work runs near the builder. The builder sees the ownership
        // wait or the last harvest status instead.
        if(local && local.GetPlayerID()!=z.SignPiece.GetCreator()) __result+="\nAutomatic work runs near the plot builder.";
        else if(!z.View.IsOwner()) __result+="\nWaiting for plot ownership.";
        else if(z.HarvestStatus!=null) __result+="\n"+z.HarvestStatus;
    }}
    [HarmonyPatch(typeof(Player),nameof(Player.PlacePiece))]
    static class Placement
    {
        static void Prefix(Player __instance,Piece piece) {
            // Clears the handshake from any earlier placement, then remembers the piece only when
            // it is a tracked crop placed by the local player.
            placed=null;placing=null;pendingCost=null;
            if(__instance!=Player.m_localPlayer || !piece.GetComponent<Plant>()) return;
            Refresh();
            if(crops.ContainsKey(piece.gameObject.name)) placing=piece;
        }
        static void Postfix(Player __instance,Piece piece,bool doAttack)
        {
            // Placed is set by Seedling.Postfix during placement. Nothing happens without it or
            // without doAttack.
            if(!placed || !doAttack) return;
            var level=Level(__instance); bool saved=false;
            // Seed saving is skipped when placement cost is off or the free-build key is set. The
            // per-player use counter lives in m_customData, and missing or unparsable text counts
            // as 0.
            if(!__instance.PlacementCostDisabled && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) {
                var key=P+"uses."+piece.gameObject.name;
                __instance.m_customData.TryGetValue(key,out var text);int.TryParse(text,out var uses);
                var seed=FarmPlot.UseSeed(level,uses,UnityEngine.Random.value);saved=seed.Item2;
                // Arms SeedCost for this frame with the exact requirement array. When the seed
                // roll says nothing is consumed, skipCost suppresses the native consumption.
                pendingCost=piece.m_resources;skipCost=!seed.Item1;costFrame=Time.frameCount;
                if(saved) __instance.m_customData[key]=seed.Item3.ToString();
            }
            Stamp(placed,__instance,level,saved);
        }
        /// <summary>
        /// Runs even when placement throws, so a stale piece never matches a later Plant.Awake.
        /// </summary>
        static void Finalizer() {placing=null;}
    }
    [HarmonyPatch(typeof(Plant),nameof(Plant.Awake))]
    static class Seedling
    {
        /// <summary>
        /// Indexes every networked plant by bucket. Tracked crops get the config rules, and the new
        /// plant of the piece being placed is recorded for the Placement postfix.
        /// </summary>
        static void Postfix(Plant __instance)
        {
            var view=__instance.GetComponent<ZNetView>();
            if(view && view.IsValid()) {
                var entry=__instance.gameObject.AddComponent<SeedlingEntry>();
                entry.Plant=__instance;entry.Key=Bucket(__instance.transform.position);
                if(!seedlings.TryGetValue(entry.Key,out var plants)) seedlings[entry.Key]=plants=new List<Plant>();
                plants.Add(__instance);
            }
            if(crops.TryGetValue(Utils.GetPrefabName(__instance.gameObject),out var crop)) crop.Apply(__instance);
            if(placing && Utils.GetPrefabName(__instance.gameObject)==placing.gameObject.name) placed=__instance;
        }
    }
    [HarmonyPatch(typeof(Player),nameof(Player.ConsumeResources))]
    static class SeedCost
    {static bool Prefix(Player __instance,Piece.Requirement[] requirements,int multiplier){
        // Acts only on the armed call: same array, same frame, local player, multiplier 1. The
        // request is cleared so it fires once, and returning false skips native consumption.
        if(__instance!=Player.m_localPlayer || requirements!=pendingCost || costFrame!=Time.frameCount || multiplier!=1) return true;
        pendingCost=null;return !skipCost;
    }}
    [HarmonyPatch(typeof(Plant),nameof(Plant.GetGrowTime))]
    static class Speed
    {
        /// <summary>
        /// Tracked crops use the configured range in seconds, sorted. Settings of 20 and 15 give
        /// 900 to 1200.
        /// </summary>
        static void Prefix(Plant __instance)
        {
            if(!crops.ContainsKey(Utils.GetPrefabName(__instance.gameObject))) return;
            __instance.m_growTime=Math.Min(minMinutes.Value,maxMinutes.Value)*60;
            __instance.m_growTimeMax=Math.Max(minMinutes.Value,maxMinutes.Value)*60;
        }
        static void Postfix(ZNetView ___m_nview,ref float __result)
        {if(___m_nview && ___m_nview.IsValid()) __result/=ForgeRules.Speed(___m_nview.GetZDO().GetInt(Rank,0),3f);}
    }
    [HarmonyPatch(typeof(Plant),nameof(Plant.GetHoverText))]
    static class CropTimer
    {
        /// <summary>
        /// Adds remaining growth rounded up to whole minutes, so 61 s shows as 2 min. Skipped when
        /// a plugin with the listed id is loaded.
        /// </summary>
        static void Postfix(Plant __instance,ZNetView ___m_nview,ref string __result)
        {
            if(!___m_nview || !___m_nview.IsValid() || !crops.ContainsKey(Utils.GetPrefabName(__instance.gameObject)) || Chainloader.PluginInfos.ContainsKey("advize.PlantEverything")) return;
            var remaining=Math.Max(0.0,(float)growTime.Invoke(__instance,null)-age(__instance));
            __result+=remaining>0?$"\nGrowth remaining: {Math.Ceiling(remaining/60.0)} min":"\nGrowth timer complete";
        }
    }
    [HarmonyPatch(typeof(Plant),nameof(Plant.UpdateHealth))]
    static class CropHealth {static void Prefix(Plant __instance){if(crops.TryGetValue(Utils.GetPrefabName(__instance.gameObject),out var crop)) crop.Apply(__instance);}}
    [HarmonyPatch(typeof(Plant),nameof(Plant.HaveRoof))]
    static class CropSunlight {static bool Prefix(Plant __instance,ref bool __result){if(needSun.Value || !crops.ContainsKey(Utils.GetPrefabName(__instance.gameObject))) return true;__result=false;return false;}}

    [HarmonyPatch(typeof(Plant),nameof(Plant.HaveGrowSpace))]
    static class CropClearance {static bool Prefix(Plant __instance,ref bool __result){if(needSpace.Value || !crops.ContainsKey(Utils.GetPrefabName(__instance.gameObject))) return true;__result=true;return false;}}

    [HarmonyPatch(typeof(Plant),nameof(Plant.Grow))]
    static class Mature
    {
        internal struct SeedData
        {
            public int YieldTier;
            public long Planter;
        }
        /// <summary>
        /// Reads yield and planter from the growing plant's ZDO before Grow replaces it.
        /// </summary>
        static void Prefix(ZNetView ___m_nview,out SeedData __state)
        {
            __state=new SeedData();
            if(!___m_nview || !___m_nview.IsValid()) return;
            var data=___m_nview.GetZDO();
            __state.YieldTier=data.GetInt(Yield,0);__state.Planter=data.GetLong(Farmer,0L);
        }
        static void Postfix(GameObject __result,SeedData __state)
        {
            // Copies the values to the grown object only for stamped crops whose new view is
            // owned, and enables skill training on hand picks.
            if(!__result || __state.YieldTier<=0) return;
            var view=__result.GetComponent<ZNetView>();
            if(!view || !view.IsValid() || !view.IsOwner()) return;
            var data=view.GetZDO();data.Set(Yield,__state.YieldTier);data.Set(Farmer,__state.Planter);
            SetHandHarvestSkill(__result.GetComponent<Pickable>());
        }
    }
    [HarmonyPatch(typeof(Pickable),nameof(Pickable.Awake))]
    static class RestoreHarvestSkill
    {
        static void Postfix(Pickable __instance,ZNetView ___m_nview)
        {
            // Indexes non-respawning or renewable-forage pickables that drop an item, and
            // registers the ownership request RPC that GrantHarvest answers.
            if(___m_nview && ___m_nview.IsValid() && (__instance.m_respawnTimeMinutes<=0 || IsRenewableForage(__instance))
                && __instance.m_itemPrefab)
            {
                var mature=__instance.gameObject.AddComponent<MatureEntry>();
                mature.Key=Bucket(__instance.transform.position);mature.Pick=__instance;
                if(!matureByCell.TryGetValue(mature.Key,out var mature_plants))
                    matureByCell[mature.Key]=mature_plants=new List<Pickable>();
                mature_plants.Add(__instance);
                var cropView=___m_nview;
                cropView.Register<ZDOID>("tallatix.farm.harvestOwner",(sender,signId)=>
                    GrantHarvest(sender,signId,__instance,cropView));
            }
            // Stamped crops loaded from the world train the skill on hand picks again.
            if(___m_nview && ___m_nview.IsValid() && ___m_nview.GetZDO().GetInt(Yield,0)>0) SetHandHarvestSkill(__instance);
        }
    }
    [HarmonyPatch(typeof(Pickable),nameof(Pickable.SetPicked))]
    static class RenewForage
    {
        static void Postfix(Pickable __instance,bool picked,ZNetView ___m_nview,ref long ___m_pickedTime)
        {
            // Only the owner of renewable forage acts here. On pick, the field is resynced from
            // the ZDO's picked time. On respawn, Paid and Payout are cleared so the next growth is
            // paid again.
            if(!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !IsRenewableForage(__instance)) return;
            var data=___m_nview.GetZDO();
            if(picked) {
                ___m_pickedTime=data.GetLong(ZDOVars.s_pickedTime,0L);
                return;
            }
            if(data.GetBool(Paid,false)) data.Set(Paid,false);
            if(data.GetInt(Payout,0)!=0) data.Set(Payout,0);
        }
    }
    [HarmonyPatch(typeof(Pickable),nameof(Pickable.RPC_Pick))]
    static class HandHarvest
    {
        static bool Prefix(Pickable __instance,ZNetView ___m_nview)
        {ApplyReturn(__instance);return !___m_nview || !___m_nview.IsValid() || !___m_nview.GetZDO().GetBool(Paid,false);}
        static int Quantity(int count,int nativeBonus,Pickable crop)
        {
            var view=crop.GetComponent<ZNetView>();int tier=view && view.IsValid()?view.GetZDO().GetInt(Yield,0):0;
            // Combines the native count and bonus with the crop's yield tier, which is 0 when
            // unstamped.
            return FarmPlot.HarvestAmount(count,nativeBonus,tier);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Finds the first load of the bonus argument followed by add, and throws when the
            // pattern is absent. The add becomes a load of this, and the inserted Quantity(count,
            // bonus, crop) call turns the sum into FarmPlot's amount.
            var code=instructions.ToList();int bonusArg=code.FindIndex(1,x=>x.opcode==System.Reflection.Emit.OpCodes.Ldarg_2);
            if(bonusArg<1 || bonusArg+1>=code.Count || code[bonusArg+1].opcode!=System.Reflection.Emit.OpCodes.Add) throw new InvalidOperationException("Unsupported crop harvest quantity.");
            code[bonusArg+1].opcode=System.Reflection.Emit.OpCodes.Ldarg_0;
            code.Insert(bonusArg+2,CodeInstruction.Call(typeof(HandHarvest),nameof(Quantity)));
            return code;
        }
    }
    [HarmonyPatch(typeof(Sign),nameof(Sign.UpdateText))]
    static class Work
    {
        static int budgetFrame=-1;
        static long deadline;
        /// <summary>Starts the one-millisecond work budget that all plot signs share within a frame.</summary>
        static long StartBudget() {
            var start=System.Diagnostics.Stopwatch.GetTimestamp();
            if(budgetFrame!=Time.frameCount) {
                budgetFrame=Time.frameCount;
                deadline=start+System.Diagnostics.Stopwatch.Frequency/1000L;
            }
            return start;
        }
        static void Postfix(Sign __instance)
        {
            // Each sign works at most every 3.5 s, or every 1.5 s in the zero phase and during
            // harvest.
            if(!zones.TryGetValue(__instance,out var z) || !z.View.IsValid() || Time.time<z.Next) return;
            z.Next=Time.time+3.5f;
            var data=z.View.GetZDO();
            var order=data.GetString(Order,"");
            if(order=="") return;
            var player=Player.m_localPlayer;
            var origin=__instance.transform.position;
            // Only the builder's client, within 40 m and with ward access, does work.
            if(!player || player.GetPlayerID()!=z.SignPiece.GetCreator() || Vector3.Distance(origin,player.transform.position)>40f
                || !PrivateArea.CheckAccess(origin,0,false)) return;
            // Ownership comes first: an unowned sign is claimed directly, otherwise the owner is
            // asked by RPC. No work runs in this tick.
            if(!z.View.IsOwner()) {
                if(!z.View.HasOwner()) z.View.ClaimOwnership();
                else z.View.InvokeRPC("tallatix.farm.claimSign",player.GetPlayerID());
                return;
            }
            var phase=(FarmPhase)data.GetInt(PhaseKey,0);
            // The zero value of FarmPhase is also what an unset phase key reads as.
            if(phase==default(FarmPhase) || phase==FarmPhase.Harvesting) z.Next=Time.time+1.5f;
            var start=StartBudget();
            Refresh();
            // Dedicated signs are always turned into rectangle plots.
            if(z.Dedicated) InitializePlot(data);
            bool rectangle=data.GetBool(Rectangle,false);
            var choices=StationPriority.Read(order).Select(k=>crops.TryGetValue(k,out var found)?found:null)
                .Where(c=>c!=null && player.IsRecipeKnown(c.Piece.m_name)).ToArray();
            if(choices.Length==0) return;
            float radius=choices.Max(c=>c.Plant.m_growRadius);
            int n=Mathf.Clamp(data.GetInt(Width,2),1,4);
            // Rectangle plots use their saved spacing, while square plots use the largest grow
            // radius. total is 40 for a rectangle and (2n+1)² for a square, so 25 for n = 2.
            float gap=rectangle?data.GetFloat(Gap,2f):Mathf.Max(2f,radius*2f+.4f);
            var rotation=Quaternion.Euler(0,__instance.transform.eulerAngles.y,0);
            int total=rectangle?40:(2*n+1)*(2*n+1);
            var harvestable=new HashSet<Crop>(choices);
            // partners maps a chosen crop to its seed partner. paired lists partners so they are
            // never planted as primaries, though their crops stay harvestable.
            var partners=new Dictionary<Crop,Crop>();
            var paired=new HashSet<Crop>();
            foreach(var crop in choices)
            {
                var partner=SeedPartner(crop);
                if(partner!=null && player.IsRecipeKnown(partner.Piece.m_name)) {harvestable.Add(partner);partners[crop]=partner;paired.Add(partner);}
            }

            Vector3 CellPosition(int index)
            {
                float gx,gz;
                // FarmPlot maps the index to grid offsets, which are scaled by the gap and rotated
                // by the sign's yaw.
                if(!rectangle) {var cell=FarmPlot.Cell(ref index,n);gx=cell.Item1;gz=cell.Item2;}
                else {var cell=FarmPlot.RectangleCell(ref index);gx=cell.Item1;gz=cell.Item2;}
                return origin+rotation*new Vector3(gx*gap,0f,gz*gap);
            }
            // Scans at most 8 cells from the persisted harvest cell. It harvests one crop per call
            // and stays on that cell, so a cell holding several crops is revisited. Reaching the
            // end starts Planting and returns false.
            bool HarvestNext()
            {
                int current=data.GetInt(HarvestCell,0); long batch=data.GetLong(BatchStart,0);
                for(int step=0;step<8 && current<total;step++,current++){
                    // The middle index of a square plot, 12 of 25, is never used.
                    if(!rectangle && current==total/2) continue;
                    var target=FindCellCrop(CellPosition(current),rotation,gap,origin.y,harvestable,false,batch);
                    if(target) {data.Set(HarvestCell,current);return Harvest(target,origin,player,z);}
                }
                if(current>=total) {BeginPhase(z,data,FarmPhase.Planting);return false;}
                data.Set(HarvestCell,current);
                return true;
            }
            void PlantNext()
            {
                // Advances the cursor and consumes the retry flag, so each cell is retried at most
                // once after cultivation.
                int index=z.Cursor++;
                bool retried=z.RetryPreparedCell;
                z.RetryPreparedCell=false;
                if(!rectangle && index==total/2) return;
                var point=CellPosition(index);
                var candidates=new List<Crop>();
                foreach(var primary in choices)
                {
                    if(paired.Contains(primary)) continue;
                    if(partners.TryGetValue(primary,out var partner))
                    {
                        // Square plots drop the middle cell, and later indices shift down one so
                        // SeedCell sees 0 to cells − 1. The partner is tried first only when
                        // SeedCell picks this cell and no chest already holds seed for the whole
                        // plot, for example 24 × 1 seeds.
                        int cells=rectangle?40:(2*n+1)*(2*n+1)-1;
                        var seed=primary.Stock[0];
                        if(FarmPlot.SeedCell(!rectangle && index>cells/2?index-1:index,cells,seed.m_amount,partner.Returns.Value)
                            && !Chests.Find(origin,chestRange.Value,inv=>inv.CountItems(seed.m_resItem.m_itemData.m_shared.m_name,-1,true)>=cells*seed.m_amount,null,null))
                            candidates.Add(partner);
                    }
                    candidates.Add(primary);
                }
                // A cell with a crop or renewable forage is left alone.
                if(FindCellCrop(point,rotation,gap,origin.y,harvestable,true)) return;
                var ground=Heightmap.FindHeightmap(point);
                // Cells whose ground lies more than 6 m from the sign's height are skipped.
                if(!ground || !Heightmap.GetHeight(point,out var height) || Mathf.Abs(height-origin.y)>6f) return;
                point.y=height;
                if(!PrivateArea.CheckAccess(point,0,false) || Location.IsInsideNoBuildLocation(point)) return;
                // A full buffer means the count may be incomplete, so the cell is skipped.
                int count=Physics.OverlapSphereNonAlloc(point,Mathf.Max(gap*.72f,radius),hits,plotMask,QueryTriggerInteraction.Collide);
                if(count==hits.Length) return;
                float nearest=float.PositiveInfinity;
                for(int i=0;i<count;i++)
                {
                    var hit=hits[i];
                    // Records the squared distance to the nearest obstacle, growing plant,
                    // pickable, character or tree.
                    if((spaceMask & 1<<hit.gameObject.layer)!=0 || hit.GetComponentInParent<Pickable>() || hit.GetComponentInParent<Plant>()
                        || hit.GetComponentInParent<Character>() || hit.GetComponentInParent<TreeBase>())
                        nearest=Mathf.Min(nearest,(hit.bounds.ClosestPoint(point)-point).sqrMagnitude);
                }
                // Cells at or below water level are skipped, as are cells with anything overhead
                // when sunlight is required.
                if(point.y<=ZoneSystem.instance.m_waterLevel || needSun.Value && Physics.Raycast(point+Vector3.up*.05f,Vector3.up,100f,roofMask)) return;
                var biome=ground.GetBiome(point,.02f,false);
                foreach(var candidate in candidates)
                {
                    // Clearance is at least 0.55 m, or the grow radius when space is required, and
                    // is compared squared against nearest.
                    float clearance=needSpace.Value?Mathf.Max(.55f,candidate.Plant.m_growRadius):.55f;
                    if(nearest<clearance*clearance || (biome & candidate.Plant.m_biome)==0) continue;
                    if(candidate.Piece.m_onlyInBiome!=0 && (biome & candidate.Piece.m_onlyInBiome)==0) continue;
                    // Crops without cold or heat tolerance grow in harsh biomes only under a
                    // shield.
                    bool harsh=!candidate.Plant.m_tolerateCold && (biome==Heightmap.Biome.Mountain || biome==Heightmap.Biome.DeepNorth)
                        || !candidate.Plant.m_tolerateHeat && biome==Heightmap.Biome.AshLands;
                    if(harsh && !ShieldGenerator.IsInsideShield(point)) continue;
                    bool needsSoil=FarmPlot.NeedsCultivation(needSoil.Value,candidate.OriginalSoil,candidate.OriginalPlacementSoil) && !ground.IsCultivated(point);
                    // Ground that still needs cultivating is prepared only in rectangle plots with
                    // the option on. Otherwise the candidate is skipped.
                    if(needsSoil && !(rectangle && cultivate.Value)) continue;
                    var chest=FindPlantingStock(candidate,origin);
                    if(!chest) continue;
                    if(needsSoil)
                    {
                        // After cultivating, the first attempt rewinds the cursor to this cell.
                        // The set flag ends the pass loop, so the cell is retried on a later tick
                        // once the terrain change has applied.
                        if(!PrepareCell(ground,point,gap)) continue;
                        if(!retried) {z.Cursor=index;z.RetryPreparedCell=true;}
                        return;
                    }
                    // The first candidate that plants ends the cell. A false result tries the next
                    // candidate.
                    if(PlantOne(candidate,point,chest.GetInventory(),player,data)) return;
                }
            }

            // Inspects up to 8 cells per tick. After a full scan AfterGrowthCheck picks the next
            // phase, and staying in Growing starts a fresh scan.
            if(phase==FarmPhase.Growing)
            {
                for(int step=0;step<8 && z.Cursor<total;step++)
                {
                    int index=z.Cursor++;
                    if(rectangle || index!=total/2) InspectCell(CellPosition(index),rotation,gap,harvestable,z);
                }
                if(z.Cursor==total)
                {
                    var next=FarmPlot.AfterGrowthCheck(z.Waiting,z.FoundRipe);
                    if(next!=FarmPhase.Growing) {BeginPhase(z,data,next);return;}
                    z.Cursor=0;z.Waiting=z.FoundRipe=false;
                }
                return;
            }
            long cost=0;
            // Runs up to 4 steps. After the first, it stops when the last step's duration would
            // pass the shared deadline. The first step's cost includes Refresh and setup, measured
            // from the budget start.
            for(int pass=0;pass<4;pass++)
            {
                long now=System.Diagnostics.Stopwatch.GetTimestamp();
                if(pass>0 && now+cost>=deadline) break;
                if(phase==FarmPhase.Harvesting)
                {
                    if(!HarvestNext()) return;
                }
                else
                {
                    // Finishing every planting cell moves the plot to Growing.
                    if(z.Cursor>=total) {BeginPhase(z,data,FarmPhase.Growing);return;}
                    PlantNext();
                    if(z.RetryPreparedCell) break;
                }
                cost=System.Diagnostics.Stopwatch.GetTimestamp()-(pass==0?start:now);
            }
        }
    }
}
