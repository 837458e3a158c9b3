/*
 * Gives each non-player IBO frame a melee attack job against the nearest reachable hostile within
 * 65 cells. When it finds none it returns no job, so the think tree moves on to its next node.
 * Candidates come from the map's attack-target cache and must be spawned, not allied, in range and
 * reachable; the closest by squared distance wins.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using RimWorld;

namespace GundamIBO
{
    public class JobGiver_IBOEnemyCombat : ThinkNode_JobGiver
    {
        /// <summary>
        /// Kept squared so candidates can be compared without square roots: 65 times 65 is 4225.
        /// </summary>
        private const float SearchRadiusSq = 65f * 65f; // 65 cells radius

        protected override Job TryGiveJob(Pawn pawn)
        {
            if (pawn == null)
                return null;

            // Only for enemy-faction (non-player) IBO frames.
            if (pawn.Faction == null || pawn.Faction.IsPlayer)
                return null;

            if (!HarmonyPatches.IBOPatchUtils.IsIBOFrame(pawn))
                return null;

            if (!pawn.Spawned || pawn.Dead || pawn.Downed)
                return null;

            if (pawn.Map == null)
                return null;

            List<IAttackTarget> potentialTargets = pawn.Map.attackTargetsCache.GetPotentialTargetsFor(pawn);
            if (potentialTargets == null || potentialTargets.Count == 0)
                return null;

            IAttackTarget bestTarget = null;
            float bestDistSq = float.MaxValue;
            IntVec3 pawnPos = pawn.Position;

            foreach (IAttackTarget target in potentialTargets)
            {
                Thing targetThing = target?.Thing;
                if (targetThing == null || !targetThing.Spawned || targetThing.Destroyed)
                    continue;

                // Skip allies.
                if (targetThing.Faction != null && !targetThing.Faction.HostileTo(pawn.Faction))
                    continue;

                // A target 30 cells east and 40 north gives 2500, which is inside 4225; one at 50
                // and 50 gives 5000 and is dropped.
                float distSq = pawnPos.DistanceToSquared(targetThing.Position);
                if (distSq > SearchRadiusSq)
                    continue;

                // Placed after the distance test, so path checks run only for things already in
                // range.
                if (!pawn.CanReach(targetThing, PathEndMode.Touch, Danger.Deadly))
                    continue;

                // Strict less-than keeps the first of several equally distant targets.
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    bestTarget = target;
                }
            }

            if (bestTarget == null)
                return null;

            Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, bestTarget.Thing);
            // One swing and a 240-tick expiry with an override check keep the frame from staying
            // committed to one target for long.
            job.maxNumMeleeAttacks = 1;
            job.expiryInterval = 240;
            job.checkOverrideOnExpire = true;
            return job;
        }
    }
}
