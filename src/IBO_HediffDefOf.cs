/*
 * Names the mod's health-condition defs so RimWorld's DefOf loader fills each field from the def
 * of the same name; the static constructor calls the standard DefOfHelper guard for this class.
 */
using RimWorld;
using Verse;

namespace GundamIBO
{
    [DefOf]
    public static class IBO_HediffDefOf
    {
        // Alaya-Vijnana tiers
        public static HediffDef IBO_AlayaVijnana;
        public static HediffDef IBO_AlayaVijnana_T2;
        public static HediffDef IBO_AlayaVijnana_T3;

        // Combat sync system
        public static HediffDef IBO_AVSyncBurst;
        public static HediffDef IBO_AVSyncBurst_T2;
        public static HediffDef IBO_AVSyncBurst_T3;
        public static HediffDef IBO_UnsyncedPilot;

        static IBO_HediffDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(IBO_HediffDefOf));
        }
    }
}
