/*
 * Checks the log and the Harmony registry left by the one-time mod load in TestGame. Every patch
 * must report itself, the banner line must come last and no error or warning may be logged.
 * Exactly nine host methods must carry this mod's Harmony id, and the pain thought must point at
 * its worker class.
 */
using System.Linq;
using GundamIBO.HarmonyPatches;
using HarmonyLib;
using Verse;
using Xunit;

namespace GundamIBO.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Startup_PatchesEveryTargetAndWiresThePainThought()
        {
            var log = TestGame.StartupLog;
            foreach (string patch in new[] { "Patch_EnterMechSuit_ApplyState", "Patch_CompMechSuit_CompTick",
                         "Patch_CompMechSuit_PostDeSpawn_RemoveState", "Patch_UndockMech_RemoveState",
                         "Patch_PowerGateDraft", "Patch_SuppressBioTab", "Patch_GjallarhornLeader" })
                Assert.Contains("[GundamIBO] Patched: " + patch, log);
            Assert.Contains("[GundamIBO] Toggle-hide patch applied (1 method(s)).", log);
            Assert.Contains("[GundamIBO] Patch_SpawnFuel: registered on GenSpawn.Spawn.", log);
            Assert.Contains("[GundamIBO] IBO_AVChronicPain wired to IBO_ThoughtWorker_AVPain.", log);
            // The banner is the final line, after all patch messages.
            Assert.StartsWith("[GundamIBO] Mobile Suit Gundam: Iron-Blooded Orphans", log.Last());
            Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Warning"));

            // Filtering by owner id drops other mods' patches, and sorting makes the comparison
            // independent of patch order.
            var patched = Harmony.GetAllPatchedMethods()
                                 .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("Garbenor.GundamIBO"))
                                 .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            // Seven named patches plus the toggle-hide Draw patch and the GenSpawn.Spawn refuel
            // hook give these nine.
            Assert.Equal(new[] { "CharacterCardUtility.DrawCharacterCard", "CompMechSuit.CompTick",
                                 "CompMechSuit.PostDeSpawn", "Faction.FactionTick", "GenSpawn.Spawn",
                                 "JobDriver_EnterMechSuit.MakeNewToils", "JobDriver_UndockMech.MakeNewToils",
                                 "MechComponent.Draw", "Pawn_DraftController.set_Drafted" }, patched);
            Assert.Equal(typeof(IBO_ThoughtWorker_AVPain),
                         DefDatabase<ThoughtDef>.GetNamed("IBO_AVChronicPain").workerClass);
            Assert.NotNull(IBO_HediffDefOf.IBO_UnsyncedPilot);
        }
    }
}
