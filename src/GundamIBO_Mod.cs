/*
 * Runs once at game startup to apply every Harmony patch the mod needs and then wire the pain
 * thought. Patch classes driven by attributes share one loop in which each class is patched inside
 * its own try block, so one failure is logged and the rest still apply. The two patches that
 * register themselves by hand get separate try blocks for the same reason.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Verse;
using RimWorld;
using GundamIBO.HarmonyPatches;

namespace GundamIBO
{
    [StaticConstructorOnStartup]
    public static class GundamIBO_Mod
    {
        static GundamIBO_Mod()
        {
            var harmony = new Harmony("Garbenor.GundamIBO");

            // Each listed class finds its own target through its HarmonyPatch attribute or its
            // TargetMethod.
            var patchClasses = new List<Type>
            {
                typeof(Patch_EnterMechSuit_ApplyState),
                typeof(Patch_CompMechSuit_CompTick),
                typeof(Patch_CompMechSuit_PostDeSpawn_RemoveState),
                typeof(Patch_UndockMech_RemoveState),
                typeof(Patch_PowerGateDraft),
                typeof(Patch_SuppressBioTab),
                typeof(Patch_GjallarhornLeader),
            };

            foreach (var patchClass in patchClasses)
            {
                try
                {
                    harmony.CreateClassProcessor(patchClass).Patch();
                    Log.Message($"[GundamIBO] Patched: {patchClass.Name}");
                }
                catch (Exception ex)
                {
                    Log.Error($"[GundamIBO] Failed to patch {patchClass.Name}: {ex}");
                }
            }

            try
            {
                Patch_HideToggledWeapon.Apply(harmony);
            }
            catch (Exception ex)
            {
                Log.Error($"[GundamIBO] Failed to apply Patch_HideToggledWeapon: {ex}");
            }

            try
            {
                Patch_SpawnFuel.Apply(harmony);
            }
            catch (Exception ex)
            {
                Log.Error($"[GundamIBO] Failed to apply Patch_SpawnFuel: {ex}");
            }

            // The ThoughtDef lookup inside needs the def database, which RimWorld fills before it
            // runs startup static constructors.
            IBO_ThoughtWorkerWiring.WireAVPainThought();

            Log.Message("[GundamIBO] Mobile Suit Gundam: Iron-Blooded Orphans — Ready. v0.1b");
        }
    }
}
