/*
 * Plain stand-in for the game (RimWorld): cells, things, comps, pawns and their health, factions,
 * the map with spawn and despawn, the tick and the log. Drawing, sound and the camera are the
 * renderer's: here they only write a log line, so what happened can be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public static class Log
    {
        /// <summary>Every line written, in order, so a run's result can be read back.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);

        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public readonly record struct IntVec3(int x, int y, int z)
    {
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);

        public bool IsValid => y >= 0;

        public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);

        public bool InHorDistOf(IntVec3 b, float maxDist) => DistanceToSquared(b) <= maxDist * maxDist;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Rot4 { }

    public enum WipeMode { Vanish }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }

        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public IntVec3 Cell => thingInt?.Position ?? cellInt;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
    }

    public readonly record struct DamageInfo(DamageDef Def, float Amount, float ArmorPenetration = 0f, float Angle = -1f, Thing Instigator = null);

    public class Thing
    {
        public ThingDef def;
        private Map mapInt;
        private Faction factionInt;

        public int HitPoints { get; set; }
        public IntVec3 Position { get; set; } = IntVec3.Invalid;
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed { get; private set; }
        public Faction Faction => factionInt;
        public string LabelShort => def.label ?? def.defName;

        public void SetFaction(Faction newFaction) => factionInt = newFaction;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.spawnedThings.Add(this);
            if (this is Pawn pawn) map.mapPawns.AllPawnsSpawned.Add(pawn);
        }

        public virtual void DeSpawn()
        {
            mapInt.spawnedThings.Remove(this);
            if (this is Pawn pawn) mapInt.mapPawns.AllPawnsSpawned.Remove(pawn);
            mapInt = null;
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        /// <summary>Armor is not modelled: the full amount comes off the hit points.</summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            // Pawns lose hit points here too and are destroyed at zero, while in the game a pawn's
            // damage goes to its body parts and death leaves a corpse.
            HitPoints -= (int)dinfo.Amount;
            Log.Message($"[Damage] {LabelShort} took {dinfo.Amount} {dinfo.Def.defName}, {HitPoints} hit points left.");
            if (HitPoints <= 0) Destroy();
        }
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();

        public List<ThingComp> AllComps => comps;

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            foreach (CompProperties props in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (ThingComp comp in comps) comp.PostSpawnSetup(respawningAfterLoad);
        }

        public override void DeSpawn()
        {
            Map map = Map;
            base.DeSpawn();
            foreach (ThingComp comp in comps) comp.PostDeSpawn(map);
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostDeSpawn(Map map) { }
        public virtual void CompTick() { }
    }

    public class Pawn : ThingWithComps, IAttackTarget
    {
        public PawnKindDef kindDef;
        public readonly Pawn_HealthTracker health = new Pawn_HealthTracker();
        public readonly Pawn_DraftController drafter;
        public readonly Pawn_JobTracker jobs;

        public Pawn()
        {
            drafter = new Pawn_DraftController(this);
            jobs = new Pawn_JobTracker(this);
        }

        public Thing Thing => this;
        /// <summary>
        /// Dead is tied to Destroyed here, while in the game it comes from the pawn's health and a
        /// dead pawn is not destroyed.
        /// </summary>
        public bool Dead => Destroyed;
        public bool Downed => health.Downed;

        /// <summary>
        /// Does nothing, unlike the game, which ends the current job and resets the drawn position
        /// when asked.
        /// </summary>
        public void Notify_Teleported(bool endCurrentJob = true, bool resetTweenedPos = true) { }
    }

    public class Pawn_HealthTracker
    {
        public readonly HediffSet hediffSet = new HediffSet();
        public bool Downed;

        public Hediff AddHediff(HediffDef def)
        {
            var hediff = new Hediff { def = def };
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.Find(h => h.def == def);
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
    }

    public class Hediff
    {
        public HediffDef def;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = def.maxHitPoints;
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish) =>
            Spawn(newThing, loc, map, default, wipeMode, false, false);

        /// <summary>The overload that the others end in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, Rot4 rot, WipeMode wipeMode = WipeMode.Vanish,
                                  bool respawningAfterLoad = false, bool forbidLeavings = false)
        {
            // Rotation, wipe mode and bounds are ignored here, while the game refuses an
            // out-of-bounds cell with an error and clears what is in the way.
            newThing.Position = loc;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly List<Thing> spawnedThings = new List<Thing>();
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly AttackTargetsCache attackTargetsCache;

        public Map(int width, int height)
        {
            Size = new IntVec3(width, 1, height);
            attackTargetsCache = new AttackTargetsCache(this);
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        /// <summary>
        /// Terrain plays no part here: only impassable things block a cell, unlike the game, where
        /// terrain can make a cell unstandable.
        /// </summary>
        public static bool Standable(this IntVec3 c, Map map) =>
            c.InBounds(map) && !map.spawnedThings.Any(t => t.Position == c && t.def.passability == Traversability.Impassable);

        public static Pawn GetFirstPawn(this IntVec3 c, Map map) => map.mapPawns.AllPawnsSpawned.Find(p => p.Position == c);
    }

    public static class GenAdj
    {
        private static readonly IntVec3[] Cardinal =
            { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
        private static readonly IntVec3[] EightWay = Cardinal.Concat(new[]
            { new IntVec3(1, 0, 1), new IntVec3(1, 0, -1), new IntVec3(-1, 0, -1), new IntVec3(-1, 0, 1) }).ToArray();

        public static IEnumerable<IntVec3> CellsAdjacentCardinal(Thing t) => Cardinal.Select(d => t.Position + d);
        /// <summary>
        /// Rings only the thing's own cell, while the game rings the whole area that a multi-cell
        /// thing occupies.
        /// </summary>
        public static IEnumerable<IntVec3> CellsAdjacent8Way(Thing t) => CellsAdjacent8Way(t.Position);
        public static IEnumerable<IntVec3> CellsAdjacent8Way(IntVec3 c) => EightWay.Select(d => c + d);
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>Advances the game's tick count and ticks the comps of every spawned thing.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            // Every comp of every spawned thing ticks on each tick, while in the game comps tick
            // through their thing's Tick, which runs only for defs set to tick.
            foreach (Map map in Find.Maps)
                foreach (ThingWithComps thing in map.spawnedThings.OfType<ThingWithComps>().ToList())
                    foreach (ThingComp comp in thing.AllComps) comp.CompTick();
        }
    }

    public class CameraDriver
    {
        public readonly CameraShaker shaker = new CameraShaker();
    }

    public class CameraShaker
    {
        public void DoShake(float mag) => Log.Message($"[Camera] shake of {mag}.");
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static readonly TickManager TickManager = new TickManager();
        public static readonly CameraDriver CameraDriver = new CameraDriver();
        public static readonly RimWorld.Planet.WorldPawns WorldPawns = new RimWorld.Planet.WorldPawns();
    }
}
