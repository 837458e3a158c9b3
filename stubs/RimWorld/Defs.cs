/*
 * Plain stand-in for the game (RimWorld): the def classes that the mod and its Defs name, the def
 * database and the DefOf binding. Only the fields that the code or the Defs XML use are here.
 */
using System;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        /// <summary>
        /// A second def with the same defName silently replaces the first here, while the game logs
        /// a duplicate-name error instead.
        /// </summary>
        public static void Add(T def) => defsByName[def.defName] = def;

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && defsByName.TryGetValue(defName, out T def) ? def : null;
    }

    /// <summary>Reaches DefDatabase&lt;T&gt; for a def type known only at run time.</summary>
    public static class GenDefDatabase
    {
        public static Def GetDef(Type defType, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamed").Invoke(null, new object[] { defName });

        public static void AddDef(Def def) =>
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
    }

    public class HediffDef : Def { }

    public enum Traversability { Standable, Impassable }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public int maxHitPoints = 100;
        public Traversability passability;
        public List<CompProperties> comps = new List<CompProperties>();
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public ThinkTreeDef thinkTreeMain;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class ThinkTreeDef : Def
    {
        public ThinkNode thinkRoot;
    }

    public class DamageDef : Def { }

    public class SoundDef : Def { }

    public class MessageTypeDef : Def { }

    public class EffecterDef : Def
    {
        public Effecter Spawn(IntVec3 targetA, IntVec3 targetB, Map map)
        {
            Log.Message($"[Effecter] {defName} from {targetA} to {targetB}.");
            return new Effecter();
        }
    }

    public class Effecter
    {
        public void Cleanup() { }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        private static bool bindingDefs;

        /// <summary>Warns when a DefOf class is touched before the loader binds it.</summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingDefs) Log.Warning($"Tried to use an uninitialized DefOf of type {defOf.Name}.");
        }

        public static void BindDefsFor(Type defOf)
        {
            // The flag is set here and never cleared, so no warning follows any binding, while the
            // game clears its flag once binding ends.
            bindingDefs = true;
            foreach (var field in defOf.GetFields())
                field.SetValue(null, GenDefDatabase.GetDef(field.FieldType, field.Name));
        }
    }

    /// <summary>
    /// No static constructor calls EnsureInitializedInCtor here, so an early read gives null with
    /// no warning, unlike the game's DefOf classes.
    /// </summary>
    [DefOf]
    public static class JobDefOf
    {
        public static JobDef AttackMelee;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput;
    }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool permanentEnemy;
    }

    public class AbilityDef : Def
    {
        public List<CompProperties_AbilityEffect> comps = new List<CompProperties_AbilityEffect>();
    }

    public class CompProperties_AbilityEffect
    {
        public Type compClass;
    }
}
