/*
 * Gives the faction whose def is IBO_Gjallarhorn a leader whenever it has none, generated as an
 * IBO_GjallarhornSoldier pawn of that faction and kept among the world pawns. The check runs
 * before every FactionTick, so a missing leader is replaced on a later tick. Generation errors are
 * caught and logged as warnings.
 */
using HarmonyLib;
using Verse;
using RimWorld;
using RimWorld.Planet;

namespace GundamIBO.HarmonyPatches
{
    // Generates a leader for the Gjallarhorn faction if none is assigned,
    // checked on every Faction.FactionTick.
    [HarmonyPatch(typeof(Faction), "FactionTick")]
    public static class Patch_GjallarhornLeader
    {
        private static void Prefix(Faction __instance)
        {
            if (__instance.def?.defName != "IBO_Gjallarhorn") return;
            if (__instance.leader != null) return;

            PawnKindDef leaderKind = DefDatabase<PawnKindDef>.GetNamedSilentFail(
                "IBO_GjallarhornSoldier");

            if (leaderKind == null) return;

            try
            {
                Pawn leader = PawnGenerator.GeneratePawn(leaderKind, __instance);
                __instance.leader = leader;
                Find.WorldPawns.PassToWorld(leader, PawnDiscardDecision.KeepForever);
            }
            catch (System.Exception ex)
            {
                Log.Warning($"[GundamIBO] Patch_GjallarhornLeader: could not generate faction leader — {ex.Message}");
            }
        }
    }
}
