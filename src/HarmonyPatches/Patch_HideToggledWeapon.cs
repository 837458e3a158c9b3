/*
 * Stops MechComponent instances from the mech-suit library from drawing while their allowUse field
 * is false, which hides switched-off weapons. Apply finds the type and field by name, then
 * attaches the same prefix to every non-abstract, non-generic method named Draw declared on that
 * type, and counts them for the log. Prefix_Draw reads the cached field on each draw call, so
 * Apply must already have run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace GundamIBO.HarmonyPatches
{
    public static class Patch_HideToggledWeapon
    {
        // Cached reflection result — resolved once in Apply.
        private static FieldInfo _allowUseField;

        // ------------------------------------------------------------------
        // Apply — looks up MechComponent at runtime and patches each
        // Draw method declared on it.
        // ------------------------------------------------------------------
        public static void Apply(Harmony harmony)
        {
            Type mechComponentType = AccessTools.TypeByName(
                "taranchuk_mechsuits.MechComponent");

            if (mechComponentType == null)
            {
                Log.Warning("[GundamIBO] MechComponent type not found — toggle-hide patch skipped.");
                return;
            }

            // Resolve allowUse once — it lives on MechComponent.
            _allowUseField = AccessTools.Field(mechComponentType, "allowUse");
            // Both lookups must succeed before any patch is attached; if either fails, the method
            // returns and no Draw is patched.
            if (_allowUseField == null)
            {
                Log.Warning("[GundamIBO] allowUse field not found — toggle-hide patch skipped.");
                return;
            }

            // Find every Draw method declared directly on MechComponent and
            // patch them all with the same prefix.
            const BindingFlags bindingFlags =
                BindingFlags.Public     |
                BindingFlags.NonPublic  |
                BindingFlags.Instance   |
                BindingFlags.DeclaredOnly;

            // DeclaredOnly leaves out inherited methods, so only Draw overloads declared on
            // MechComponent itself are found.
            MethodInfo[] allMethods = mechComponentType.GetMethods(bindingFlags);

            int patched = 0;
            foreach (MethodInfo method in allMethods)
            {
                if (method.Name != "Draw") continue;
                // Abstract methods have no body to patch, and generic ones would need closed type
                // arguments.
                if (method.IsAbstract || method.IsGenericMethod) continue;

                harmony.Patch(
                    original: method,
                    prefix: new HarmonyMethod(typeof(Patch_HideToggledWeapon),
                                             nameof(Prefix_Draw)));
                patched++;
            }

            if (patched == 0)
                Log.Warning("[GundamIBO] No Draw methods found on MechComponent — toggle-hide patch skipped.");
            else
                Log.Message($"[GundamIBO] Toggle-hide patch applied ({patched} method(s)).");
        }

        // ------------------------------------------------------------------
        // Prefix_Draw — returns false to skip the original Draw when allowUse
        // is false. Uses the cached FieldInfo.
        // ------------------------------------------------------------------
        private static bool Prefix_Draw(object __instance)
        {
            if (_allowUseField == null) return true;
            // Harmony skips the original when a prefix returns false, so the value of allowUse
            // decides whether this Draw runs.
            return (bool)_allowUseField.GetValue(__instance);
        }
    }
}
