/*
 * Refills empty reactors on IBO frames just after they spawn, in two stages joined by a shared
 * set. A postfix on the seven-parameter GenSpawn.Spawn adds each spawned IBO frame to
 * PendingFuelQueue.Pending. On that frame's next CompMechSuit tick, reached through
 * Patch_CompMechSuit_CompTick, ProcessPendingFuel takes it out of the set and fills its reactors
 * by reflection.
 */
using System.Collections;
using System.Collections.Generic;
using Verse;
using HarmonyLib;

namespace GundamIBO.HarmonyPatches
{
    public static class PendingFuelQueue
    {
        /// <summary>
        /// As a HashSet, it holds a pawn only once, even if that pawn is spawned again before it
        /// ticks.
        /// </summary>
        public static readonly HashSet<Pawn> Pending = new HashSet<Pawn>();
    }

    public static class Patch_SpawnFuel
    {
        /// <summary>
        /// Matching the full parameter list selects one overload among several methods named Spawn;
        /// if that overload isn't found, an error is logged and nothing is patched.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // Patch the full GenSpawn.Spawn overload via reflection
            var spawnMethod = AccessTools.Method(typeof(GenSpawn), "Spawn",
                new[] { typeof(Thing), typeof(IntVec3), typeof(Map),
                        typeof(Rot4), typeof(WipeMode), typeof(bool), typeof(bool) });

            if (spawnMethod == null)
            {
                Log.Error("[GundamIBO] Patch_SpawnFuel: GenSpawn.Spawn overload not found.");
                return;
            }

            harmony.Patch(spawnMethod,
                postfix: new HarmonyMethod(typeof(Patch_SpawnFuel),
                    nameof(SpawnPostfix)));

            Log.Message("[GundamIBO] Patch_SpawnFuel: registered on GenSpawn.Spawn.");
        }

        // Postfix — __0 binds to the first parameter (the spawned Thing).
        // Spawned IBO frames are queued for refuelling.
        public static void SpawnPostfix(Thing __0)
        {
            // __0 binds by position, so this works whatever the parameter is called.
            if (__0 is Pawn pawn && IBOPatchUtils.IsIBOFrame(pawn))
                PendingFuelQueue.Pending.Add(pawn);
        }

        // Called from CompMechSuit.CompTick on first viable tick after spawn
        public static void ProcessPendingFuel(ThingComp mechSuitComp, Pawn mech)
        {
            if (!PendingFuelQueue.Pending.Contains(mech)) return;
            // Removal comes before filling, so each queued spawn is handled once, even when no
            // reactor is found.
            PendingFuelQueue.Pending.Remove(mech);

            int filled = FillAllReactors(mechSuitComp, mech.LabelShort);

            if (filled > 0)
                Log.Message($"[GundamIBO] {mech.LabelShort}: filled {filled} reactor(s) to capacity.");
            else
                Log.Warning($"[GundamIBO] {mech.LabelShort}: no reactor found to fill on spawn.");
        }

        /// <summary>
        /// Returns how many reactors were filled. The ordered components property is tried first,
        /// and componentTrackers is walked only when that property is missing or fills nothing.
        /// </summary>
        private static int FillAllReactors(ThingComp mechSuitComp, string label)
        {
            // Try MechComponentsByLayerAndHealthOrder first
            System.Collections.IEnumerable components =
                Traverse.Create(mechSuitComp)
                        .Property("MechComponentsByLayerAndHealthOrder")
                        .GetValue() as System.Collections.IEnumerable;

            if (components != null)
            {
                int count = TryFillFromEnumerable(components);
                if (count > 0) return count;
            }

            // Fallback: scan componentTrackers dictionary
            object trackersObj = Traverse.Create(mechSuitComp)
                                         .Field("componentTrackers")
                                         .GetValue();
            // Anything other than a dictionary here ends the fallback with 0.
            if (!(trackersObj is IDictionary trackers)) return 0;

            int total = 0;
            foreach (object tracker in trackers.Values)
            {
                if (tracker == null) continue;
                object installedObj = Traverse.Create(tracker)
                                              .Field("installedComponents")
                                              .GetValue();
                if (installedObj == null) continue;
                if (installedObj is IDictionary installed)
                {
                    // Tries both the dictionary's values and, where a value is itself a
                    // dictionary, that dictionary's values, so components are found one or two
                    // levels deep.
                    total += TryFillFromEnumerable(installed.Values);
                    foreach (object layer in installed.Values)
                    {
                        if (layer is IDictionary layerDict)
                            total += TryFillFromEnumerable(layerDict.Values);
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Counts a component as an empty reactor when def.fuelType.capacity is above 0 and
        /// currentFuel is 0 or less. For example, capacity 100 with currentFuel 0 sets currentFuel
        /// to 100 and fueled to true, and adds 1 to the count.
        /// </summary>
        private static int TryFillFromEnumerable(System.Collections.IEnumerable source)
        {
            int count = 0;
            foreach (object comp in source)
            {
                if (comp == null) continue;

                // Check if this is a reactor: def.fuelType.capacity > 0
                object def = Traverse.Create(comp).Field("def").GetValue();
                if (def == null) continue;

                object fuelType = Traverse.Create(def).Field("fuelType").GetValue();
                if (fuelType == null) continue;

                float capacity = Traverse.Create(fuelType).Field("capacity").GetValue<float>();
                if (capacity <= 0f) continue; // not a reactor

                float current = Traverse.Create(comp).Field("currentFuel").GetValue<float>();
                // Any reactor that holds some fuel is left alone, so a partly drained reactor is
                // not topped up.
                if (current > 0f) continue; // already has fuel

                // Fill directly
                Traverse.Create(comp).Field("currentFuel").SetValue(capacity);
                Traverse.Create(comp).Field("fueled").SetValue(true);
                count++;
            }
            return count;
        }
    }
}
