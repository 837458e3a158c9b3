/*
 * Keeps a frame's sync-state health conditions in step with whether it has a pilot, through hooks
 * into the mech-suit library, whose types are found by name at runtime. Boarding as pilot appends
 * a toil that clears old state and applies the sync state for the pilot, and undocking appends a
 * toil that clears it. The comp tick sweeps every 600 ticks for pilotless frames that still carry
 * state, and it also drains the spawn refuel queue. Despawn clears state without checking for a
 * pilot. The pain thought worker also lives here, along with the helper that points its ThoughtDef
 * at it during startup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Verse;
using Verse.AI;

namespace GundamIBO.HarmonyPatches
{
    // ===================================================================
    // JobDriver_EnterMechSuit(AsPilot).MakeNewToils
    // After a pilot mounts their frame, clear any stale state hediffs on
    // the frame and apply the sync state for the pilot. Only AsPilot is
    // handled here.
    // ===================================================================

    [HarmonyPatch]
    public static class Patch_EnterMechSuit_ApplyState
    {
        /// <summary>
        /// Kept across calls and passed by ref to FindMechWithPilot; it is separate from the
        /// same-named cache in the tick patch.
        /// </summary>
        private static FieldInfo _pilotsField;

        /// <summary>
        /// Resolves the target by type name, so the library needs no compile-time reference; a
        /// missing type logs a warning and yields null.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type driverType =
                AccessTools.TypeByName("taranchuk_mechsuits.JobDriver_EnterMechSuit");
            if (driverType == null)
            {
                Log.Warning("[GundamIBO] Patch_EnterMechSuit_ApplyState: Could not find JobDriver_EnterMechSuit type.");
                return null;
            }
            return AccessTools.Method(driverType, "MakeNewToils");
        }

        private static void Postfix(JobDriver __instance, ref IEnumerable<Toil> __result)
        {
            // The check uses the runtime type name, so only the AsPilot driver gets the extra toil
            // even though the patched MakeNewToils comes from the shared driver type.
            if (__instance.GetType().Name != "JobDriver_EnterMechSuitAsPilot") return;
            // Replaces the result with a wrapping iterator, so nothing below runs until the job
            // driver enumerates its toils.
            __result = InjectAVStateToil(__instance, __result);
        }

        private static IEnumerable<Toil> InjectAVStateToil(
            JobDriver driver,
            IEnumerable<Toil> toils)
        {
            // The original toils come first, so the state toil runs only after every mounting
            // toil.
            foreach (var t in toils) yield return t;

            // A new Toil completes instantly by default, so this adds only the one initAction and
            // does not delay the job.
            var applyState = new Toil();
            applyState.initAction = delegate
            {
                Pawn pilot = driver.pawn;
                if (pilot?.Map == null) return;

                // Looks the frame up from the pilot, because the frame is not among the arguments
                // the postfix receives.
                Pawn mech = IBOPatchUtils.FindMechWithPilot(pilot, ref _pilotsField);
                if (mech == null)
                {
                    Log.Warning("[GundamIBO] Patch_EnterMechSuit_ApplyState: Could not find IBO mech for pilot " + pilot.LabelShort + ".");
                    return;
                }

                // Clears first, so leftover state from an earlier flight does not sit alongside
                // the new state.
                IBOPatchUtils.RemoveFlightStateHediffs(mech);
                IBOPatchUtils.ApplySyncState(mech, pilot);
            };
            yield return applyState;
        }
    }

    // ===================================================================
    // CompMechSuit.CompTick (postfix)
    // Self-heal: any mech with state hediffs but no pilots gets cleaned up.
    // Also fires a queued refuel on the first tick after spawn.
    // ===================================================================

    [HarmonyPatch]
    public static class Patch_CompMechSuit_CompTick
    {
        /// <summary>
        /// Filled on first use from the comp's runtime type and then reused for every frame.
        /// </summary>
        private static FieldInfo _pilotsField;

        private static MethodBase TargetMethod()
        {
            Type compType =
                AccessTools.TypeByName("taranchuk_mechsuits.CompMechSuit");
            if (compType == null) return null;
            return AccessTools.Method(compType, "CompTick");
        }

        private static void Postfix(ThingComp __instance)
        {
            Pawn mech = __instance.parent as Pawn;
            // Refuelling runs on every tick before the 600-tick gate below, so a queued frame is
            // filled on its first tick instead of waiting for the next multiple of 600.
            if (mech == null || !IBOPatchUtils.IsIBOFrame(mech)) return;

            // Refuel — process any queued job on first viable tick
            Patch_SpawnFuel.ProcessPendingFuel(__instance, mech);

            // Self-heal check — every 600 ticks
            if (Find.TickManager.TicksGame % 600 != 0) return;

            if (_pilotsField == null)
                _pilotsField = AccessTools.Field(__instance.GetType(), "pilots");
            if (_pilotsField == null) return;

            // Reads the field as a non-generic IList, so its element type never needs to be known;
            // a null or empty list counts as no pilots.
            System.Collections.IList pilotList = _pilotsField.GetValue(__instance) as System.Collections.IList;
            bool hasPilots = pilotList != null && pilotList.Count > 0;

            // Only frames that both lack pilots and still carry sync state are cleared, so piloted
            // frames are left alone.
            if (!hasPilots && IBOPatchUtils.MechHasSyncState(mech))
            {
                IBOPatchUtils.RemoveFlightStateHediffs(mech);
                Log.Message($"[GundamIBO] CompTick cleanup: removed stale sync hediff from {mech.LabelShort}.");
            }
        }
    }

    // ===================================================================
    // CompMechSuit.PostDeSpawn (postfix)
    // Safety net for mech destruction/despawn regardless of cause.
    // ===================================================================

    [HarmonyPatch]
    public static class Patch_CompMechSuit_PostDeSpawn_RemoveState
    {
        /// <summary>
        /// Uses the same name-based lookup as the other hooks, with ThingComp's own PostDeSpawn as
        /// the fallback target.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type compType =
                AccessTools.TypeByName("taranchuk_mechsuits.CompMechSuit");

            // Prefer CompMechSuit's own override; fall back to the base class
            // method so the patch still fires if CompMechSuit doesn't override
            // PostDeSpawn directly.
            if (compType != null)
            {
                var ownMethod = AccessTools.Method(compType, "PostDeSpawn");
                if (ownMethod != null) return ownMethod;
            }
            return AccessTools.Method(typeof(ThingComp), "PostDeSpawn");
        }

        private static void Postfix(ThingComp __instance)
        {
            if (__instance?.parent == null) return;

            Pawn mech = __instance.parent as Pawn;
            if (!IBOPatchUtils.IsIBOFrame(mech)) return;

            // Clears state on every despawn of an IBO frame, with no pilot check.
            IBOPatchUtils.RemoveFlightStateHediffs(mech);
        }
    }

    // ===================================================================
    // JobDriver_UndockMech.MakeNewToils (toil injection)
    // When the pilot is removed from the mech, clear the mech's state
    // hediffs.
    // ===================================================================

    [HarmonyPatch]
    public static class Patch_UndockMech_RemoveState
    {
        private static MethodBase TargetMethod()
        {
            Type driverType =
                AccessTools.TypeByName("taranchuk_mechsuits.JobDriver_UndockMech");
            if (driverType == null)
            {
                Log.Warning("[GundamIBO] Patch_UndockMech_RemoveState: Could not find JobDriver_UndockMech type.");
                return null;
            }
            return AccessTools.Method(driverType, "MakeNewToils");
        }

        private static void Postfix(JobDriver __instance, ref IEnumerable<Toil> __result)
        {
            // Unlike the boarding patch, this one has no driver-type filter, so every undock job
            // gets the extra toil.
            __result = InjectRemoveStateToil(__instance, __result);
        }

        private static IEnumerable<Toil> InjectRemoveStateToil(JobDriver driver, IEnumerable<Toil> toils)
        {
            foreach (var t in toils) yield return t;

            var removeState = new Toil();
            removeState.initAction = delegate
            {
                Pawn actor = driver.pawn;
                if (actor == null) return;

                // Look for any IBO mech involved in the job
                var mechTargets = new TargetIndex[]
                {
                    TargetIndex.A,
                    TargetIndex.B,
                    TargetIndex.C
                };
                // Targets A, B and C are checked in that order; the first that is an IBO frame is
                // cleared, and the return skips the fallback scan.
                foreach (var ti in mechTargets)
                {
                    Pawn candidate = driver.job?.GetTarget(ti).Thing as Pawn;
                    if (candidate != null && IBOPatchUtils.IsIBOFrame(candidate))
                    {
                        IBOPatchUtils.RemoveFlightStateHediffs(candidate);
                        return;
                    }
                }

                // Fallback — scan nearby IBO frames with sync state
                if (actor.Map == null) return;
                // Reached only when no job target was an IBO frame. Every spawned IBO frame within
                // 5 cells of the actor that still has sync state is cleared, so more than one
                // frame can be cleared.
                foreach (Pawn p in actor.Map.mapPawns.AllPawnsSpawned)
                {
                    if (IBOPatchUtils.IsIBOFrame(p) &&
                        p.Position.InHorDistOf(actor.Position, 5f) &&
                        IBOPatchUtils.MechHasSyncState(p))
                    {
                        IBOPatchUtils.RemoveFlightStateHediffs(p);
                    }
                }
            };
            yield return removeState;
        }
    }

    // ===================================================================
    // IBO_ThoughtWorker_AVPain
    // Applies a mood penalty to pawns who have Alaya-Vijnana installed
    // (IBO_AlayaVijnana hediff present).
    // ===================================================================

    public class IBO_ThoughtWorker_AVPain : ThoughtWorker
    {
        /// <summary>
        /// Becomes active at stage 0 only for pawns that carry IBO_AlayaVijnana itself; the T2 and
        /// T3 defs are not checked here.
        /// </summary>
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            // The field stays null when no def of that name was loaded, and then the thought never
            // activates.
            if (IBO_HediffDefOf.IBO_AlayaVijnana == null) return ThoughtState.Inactive;

            if (p?.health?.hediffSet == null) return ThoughtState.Inactive;

            bool hasAV = p.health.hediffSet.HasHediff(
                IBO_HediffDefOf.IBO_AlayaVijnana);

            return hasAV ? ThoughtState.ActiveAtStage(0) : ThoughtState.Inactive;
        }
    }

    // ===================================================================
    // Wires IBO_ThoughtWorker_AVPain to the ThoughtDef
    // (called from GundamIBO_Mod).
    // ===================================================================

    public static class IBO_ThoughtWorkerWiring
    {
        /// <summary>
        /// Looks the ThoughtDef up without an error when it is missing, then points its workerClass
        /// at IBO_ThoughtWorker_AVPain so that class decides when the thought applies.
        /// </summary>
        public static void WireAVPainThought()
        {
            ThoughtDef def = DefDatabase<ThoughtDef>.GetNamedSilentFail(
                "IBO_AVChronicPain");
            if (def == null)
            {
                Log.Warning("[GundamIBO] IBO_ThoughtWorkerWiring: Could not find ThoughtDef 'IBO_AVChronicPain'. AV pain thought not wired.");
                return;
            }
            def.workerClass = typeof(IBO_ThoughtWorker_AVPain);
            Log.Message("[GundamIBO] IBO_AVChronicPain wired to IBO_ThoughtWorker_AVPain.");
        }
    }
}
