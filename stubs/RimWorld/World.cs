/*
 * Plain stand-in for the game (RimWorld): factions, drafting, pawn generation, thoughts, abilities,
 * explosions, messages, sound and the character card. The UI parts only write a log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;

namespace Verse
{
    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker workerInt;

        public ThoughtWorker Worker
        {
            get
            {
                // The worker gets no def here, while the game sets the worker's def when it makes
                // it.
                if (workerInt == null) workerInt = (ThoughtWorker)Activator.CreateInstance(workerClass);
                return workerInt;
            }
        }
    }

    public class ThoughtStage
    {
        public string label;
        public float baseMoodEffect;
    }

    public abstract class ThoughtWorker
    {
        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }

    public readonly record struct ThoughtState(bool Active, int StageIndex)
    {
        public static readonly ThoughtState Inactive = new ThoughtState(false, -1);

        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState(true, stageIndex);
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) =>
            Log.Message($"[Sound] {soundDef.defName} played at {info.Cell}.");
    }
}

namespace RimWorld.Planet
{
    public readonly record struct TargetInfo(IntVec3 Cell, Map Map);

    public enum PawnDiscardDecision { KeepForever }

    /// <summary>The pawns the world keeps and saves while they are on no map.</summary>
    public class WorldPawns
    {
        private readonly HashSet<Pawn> pawns = new HashSet<Pawn>();

        public void PassToWorld(Pawn pawn, PawnDiscardDecision discardMode) => pawns.Add(pawn);

        public bool Contains(Pawn pawn) => pawns.Contains(pawn);
    }
}

namespace RimWorld
{
    /// <summary>
    /// Hostility comes only from permanentEnemy here, with none of the relations and goodwill that
    /// the game keeps between factions.
    /// </summary>
    public class Faction
    {
        public FactionDef def;
        public Pawn leader;

        public bool IsPlayer => def.isPlayer;

        /// <summary>Two different factions are hostile when either one's def is a permanent enemy.</summary>
        public bool HostileTo(Faction other) =>
            other != null && other != this && (def.permanentEnemy || other.def.permanentEnemy);

        /// <summary>The game's own faction upkeep is not part of this stand-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FactionTick() { }
    }

    public class Pawn_DraftController
    {
        public readonly Pawn pawn;
        private bool draftedInt;

        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Setting this only stores the flag, while the game's setter also does more, such as
        /// ending the pawn's current job.
        /// </summary>
        public bool Drafted
        {
            get => draftedInt;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => draftedInt = value;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.SetFaction(faction);
            return pawn;
        }
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            Log.Message($"[Message {def.defName}] {text}");
    }

    public static class CharacterCardUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawCharacterCard(Pawn pawn) => Log.Message($"[Card] character card of {pawn.LabelShort} drawn.");
    }

    public class Ability
    {
        public readonly Pawn pawn;
        public readonly List<CompAbilityEffect> comps = new List<CompAbilityEffect>();

        public Ability(Pawn pawn, AbilityDef def)
        {
            this.pawn = pawn;
            foreach (CompProperties_AbilityEffect props in def.comps)
            {
                var comp = (CompAbilityEffect)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
            }
        }

        /// <summary>Applies every comp to a target that all of them accept; false when one refuses it.</summary>
        public bool Activate(LocalTargetInfo target, LocalTargetInfo dest)
        {
            if (!comps.TrueForAll(c => c.Valid(target, true))) return false;
            foreach (CompAbilityEffect comp in comps) comp.Apply(target, dest);
            return true;
        }
    }

    public abstract class CompAbilityEffect
    {
        public Ability parent;
        public CompProperties_AbilityEffect props;

        public CompProperties_AbilityEffect Props => props;

        public virtual void Apply(LocalTargetInfo target, LocalTargetInfo dest) { }

        public virtual bool Valid(LocalTargetInfo target, bool throwMessages = false) => true;
    }

    public static class GenExplosion
    {
        /// <summary>Damages every spawned thing within the radius of the center.</summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
                                       int damAmount = -1, float armorPenetration = -1f, SoundDef explosionSound = null,
                                       ThingDef weapon = null, ThingDef projectile = null, Thing intendedTarget = null,
                                       List<Thing> ignoredThings = null)
        {
            Log.Message($"[Explosion] {damType.defName} of radius {radius} at {center}.");
            // A damAmount left at -1 is dealt as -1 here, so hit points rise by one, while the
            // game then uses the damage def's default amount and spreads the blast over ticks.
            foreach (Thing thing in map.spawnedThings.Where(t => t.Position.InHorDistOf(center, radius)
                                                                && ignoredThings?.Contains(t) != true).ToList())
                thing.TakeDamage(new DamageInfo(damType, damAmount, armorPenetration, -1f, instigator));
        }
    }
}
