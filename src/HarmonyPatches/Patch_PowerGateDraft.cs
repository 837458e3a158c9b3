/*
 * Refuses to draft a player-owned IBO frame whose stored charge is under 5% of its capacity, and
 * shows a rejection message instead. The prefix on the Drafted setter finds the comp whose type is
 * named CompMechSuit and reads charge and capacity by reflection under several names. When the
 * comp or the capacity can't be found, it lets the setter run.
 */
using Verse;
using RimWorld;
using HarmonyLib;

namespace GundamIBO.HarmonyPatches
{
    // Power-Gate — pre-flight minimum charge threshold.
    // Blocks setting Drafted = true on an IBO frame whose reactor charge
    // is below 5% of its maximum capacity.
    //
    // CompMechSuit is accessed by type-name string so it can be absent
    // without causing a hard dependency load failure.
    [HarmonyPatch(typeof(Pawn_DraftController), "set_Drafted")]
    public static class Patch_PowerGateDraft
    {
        /// <summary>
        /// With capacity 200, a charge below 10 blocks the draft; exactly 10 gives 0.05, which is
        /// allowed.
        /// </summary>
        private const float MinChargeFraction = 0.05f;

        // Tries each candidate name as a field, then as a property, and
        // returns the first float found.
        private static float TryGetFloat(ThingComp comp, params string[] names)
        {
            // Names are tried in the order given, field before property for each name; if none
            // yields a float, the result is 0.
            foreach (var name in names)
            {
                object fieldVal = Traverse.Create(comp).Field(name).GetValue();
                if (fieldVal is float ff) return ff;

                object propVal = Traverse.Create(comp).Property(name).GetValue();
                if (propVal is float pf) return pf;
            }
            return 0f;
        }

        private static bool Prefix(Pawn_DraftController __instance, bool value)
        {
            if (!value) return true; // going undrafted — always allow

            Pawn pawn = __instance.pawn;
            if (pawn == null) return true;
            if (!IBOPatchUtils.IsIBOFrame(pawn)) return true;
            // Frames not owned by the player are never gated.
            if (pawn.Faction == null || !pawn.Faction.IsPlayer) return true;

            // Find CompMechSuit on this IBO frame
            ThingComp mechSuitComp = null;
            foreach (ThingComp comp in pawn.AllComps)
            {
                if (comp.GetType().Name == "CompMechSuit")
                {
                    mechSuitComp = comp;
                    break;
                }
            }

            if (mechSuitComp == null) return true; // no suit comp — cannot check, allow

            // Read charge values by reflection, trying several candidate names.
            float charge   = TryGetFloat(mechSuitComp, "StoredPower", "storedPower", "currentBattery");
            float capacity = TryGetFloat(mechSuitComp, "TotalCapacity", "totalCapacity", "maxBattery");

            // A capacity that can't be read comes back as 0, so this guard also avoids dividing by
            // zero.
            if (capacity <= 0f) return true; // cannot determine — allow

            float fraction = charge / capacity;
            if (fraction < MinChargeFraction)
            {
                Messages.Message(
                    $"{pawn.LabelShort}: Ahab reactor charge critically low — cannot draft. Recharge before deploying.",
                    MessageTypeDefOf.RejectInput,
                    historical: false);
                // Returning false skips the setter, so the pawn stays undrafted.
                return false; // block the draft call
            }

            return true;
        }
    }
}
