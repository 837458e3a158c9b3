/*
 * Helpers for piloted frames. ApplySyncState puts one condition on a mech based on the pilot's
 * implant tier. MechHasSyncState reports whether any of those four conditions is present, and
 * RemoveFlightStateHediffs takes them off again. FindMechWithPilot scans the spawned pawns on the
 * pilot's map for the frame whose suit comp lists that pilot. The only shared state is the
 * reflected pilots field, which the caller holds and passes in by ref.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Verse;
using Verse.AI;
using RimWorld;

namespace GundamIBO.HarmonyPatches
{
    public static class IBOPatchUtils
    {
        /// <summary>
        /// Only the first instance of each def is removed, so a duplicate condition of the same def
        /// would remain.
        /// </summary>
        public static void RemoveFlightStateHediffs(Pawn mech)
        {
            if (mech?.health?.hediffSet == null) return;
            RemoveHediffIfPresent(mech, IBO_HediffDefOf.IBO_AVSyncBurst);
            RemoveHediffIfPresent(mech, IBO_HediffDefOf.IBO_AVSyncBurst_T2);
            RemoveHediffIfPresent(mech, IBO_HediffDefOf.IBO_AVSyncBurst_T3);
            RemoveHediffIfPresent(mech, IBO_HediffDefOf.IBO_UnsyncedPilot);
        }

        private static void RemoveHediffIfPresent(Pawn pawn, HediffDef def)
        {
            // A null def is skipped instead of being looked up.
            if (def == null) return;
            Hediff h = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (h != null) pawn.health.RemoveHediff(h);
        }

        public static bool IsIBOFrame(Pawn pawn)
        {
            // Frames are recognised only by the def name prefix. For example, "IBO_X" matches and
            // any def without that prefix does not.
            return pawn?.def?.defName?.StartsWith("IBO_") == true;
        }

        /// <summary>
        /// The field is resolved from the first suit comp found and reused on later calls. All suit
        /// comps are therefore read through that one field. Returns null when the pilot has no map
        /// or no frame lists them.
        /// </summary>
        public static Pawn FindMechWithPilot(Pawn pilot, ref FieldInfo pilotsField)
        {
            if (pilot?.Map == null) return null;
            foreach (Pawn candidate in pilot.Map.mapPawns.AllPawnsSpawned)
            {
                if (!IsIBOFrame(candidate)) continue;
                // The comp is matched by its type name as a string, not by a type reference.
                ThingComp comp = candidate.AllComps?.Find(c => c.GetType().Name == "CompMechSuit");
                if (comp == null) continue;
                if (pilotsField == null) pilotsField = AccessTools.Field(comp.GetType(), "pilots");
                if (pilotsField == null) continue;
                // A pilots value that is not an IList becomes null, and that frame is skipped.
                IList pilots = pilotsField.GetValue(comp) as IList;
                if (pilots != null && pilots.Contains(pilot))
                    return candidate;
            }
            return null;
        }

        public static bool MechHasSyncState(Pawn mech)
        {
            if (mech?.health?.hediffSet == null) return false;
            return mech.health.hediffSet.HasHediff(IBO_HediffDefOf.IBO_AVSyncBurst) ||
                   mech.health.hediffSet.HasHediff(IBO_HediffDefOf.IBO_AVSyncBurst_T2) ||
                   mech.health.hediffSet.HasHediff(IBO_HediffDefOf.IBO_AVSyncBurst_T3) ||
                   mech.health.hediffSet.HasHediff(IBO_HediffDefOf.IBO_UnsyncedPilot);
        }

        /// <summary>
        /// Tiers are checked from highest down, so a pilot with both T3 and T2 gets only the T3
        /// burst. A pilot with no health set counts as having no implant and gets the desync
        /// condition. Nothing is removed here, so an earlier state stays alongside the new one
        /// unless RemoveFlightStateHediffs runs first.
        /// </summary>
        public static void ApplySyncState(Pawn mech, Pawn pilot)
        {
            if (mech == null || pilot == null) return;
            HediffSet hs   = pilot.health?.hediffSet;
            bool      isT3 = hs?.HasHediff(IBO_HediffDefOf.IBO_AlayaVijnana_T3) ?? false;
            bool      isT2 = hs?.HasHediff(IBO_HediffDefOf.IBO_AlayaVijnana_T2) ?? false;
            bool      isT1 = hs?.HasHediff(IBO_HediffDefOf.IBO_AlayaVijnana)    ?? false;
            if (isT3)
            {
                mech.health.AddHediff(IBO_HediffDefOf.IBO_AVSyncBurst_T3);
                Log.Message("[GundamIBO] " + pilot.LabelShort + " (T3 AV) -> Type III sync burst applied to " + mech.LabelShort + ".");
            }
            else if (isT2)
            {
                mech.health.AddHediff(IBO_HediffDefOf.IBO_AVSyncBurst_T2);
                Log.Message("[GundamIBO] " + pilot.LabelShort + " (T2 AV) -> Type II sync burst applied to " + mech.LabelShort + ".");
            }
            else if (isT1)
            {
                mech.health.AddHediff(IBO_HediffDefOf.IBO_AVSyncBurst);
                Log.Message("[GundamIBO] " + pilot.LabelShort + " (T1 AV) -> AV sync burst applied to " + mech.LabelShort + ".");
            }
            else
            {
                mech.health.AddHediff(IBO_HediffDefOf.IBO_UnsyncedPilot);
                Log.Message("[GundamIBO] " + pilot.LabelShort + " (no AV) -> neural desync applied to " + mech.LabelShort + ".");
            }
        }
    }
}
