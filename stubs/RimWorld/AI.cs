/*
 * Plain stand-in for the game (RimWorld): jobs run as the game runs them, think trees, the
 * attack-target list and reachability over standable cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B, C }

    public enum PathEndMode { OnCell, Touch }

    public enum Danger { None, Some, Deadly }

    public interface IAttackTarget
    {
        Thing Thing { get; }
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public int maxNumMeleeAttacks;
        public int expiryInterval = -1;
        public bool checkOverrideOnExpire;

        public LocalTargetInfo GetTarget(TargetIndex ind) =>
            ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : ind == TargetIndex.C ? targetC : default;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA = default, LocalTargetInfo targetB = default,
                                  LocalTargetInfo targetC = default) =>
            new Job { def = def, targetA = targetA, targetB = targetB, targetC = targetC };
    }

    public class Toil
    {
        public Action initAction;
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;

        protected abstract IEnumerable<Toil> MakeNewToils();

        public IEnumerable<Toil> SetupToils() => MakeNewToils();
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Makes the job's driver and runs its toils in order; each ends once its init action has run.</summary>
        public void StartJob(Job newJob)
        {
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            foreach (Toil toil in driver.SetupToils()) toil.initAction?.Invoke();
        }

        /// <summary>Asks the pawn's think tree for its next job; null when it has none.</summary>
        public Job DetermineNextJob() => pawn.def.race?.thinkTreeMain?.thinkRoot.TryIssueJobPackage(pawn);
    }

    public abstract class ThinkNode
    {
        public abstract Job TryIssueJobPackage(Pawn pawn);
    }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);

        public override Job TryIssueJobPackage(Pawn pawn) => TryGiveJob(pawn);
    }

    public class AttackTargetsCache
    {
        private readonly Map map;

        public AttackTargetsCache(Map map) { this.map = map; }

        /// <summary>The spawned pawns whose faction is hostile to the searcher's.</summary>
        public List<IAttackTarget> GetPotentialTargetsFor(Pawn searcher) =>
            map.mapPawns.AllPawnsSpawned.Where(p => p.Faction != null && p.Faction.HostileTo(searcher.Faction))
                                        .Cast<IAttackTarget>().ToList();
    }

    public static class ReachabilityUtility
    {
        /// <summary>Searches the standable cells from the pawn's cell, stepping to all eight neighbours.</summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
        {
            IntVec3 goal = dest.Cell;
            var seen = new HashSet<IntVec3> { pawn.Position };
            var open = new Queue<IntVec3>(seen);
            while (open.Count > 0)
            {
                IntVec3 cell = open.Dequeue();
                bool touching = Math.Max(Math.Abs(cell.x - goal.x), Math.Abs(cell.z - goal.z)) <= 1;
                if (peMode == PathEndMode.Touch ? touching : cell == goal) return true;
                foreach (IntVec3 next in GenAdj.CellsAdjacent8Way(cell))
                    if (next.Standable(pawn.Map) && seen.Add(next)) open.Enqueue(next);
            }
            return false;
        }
    }
}
