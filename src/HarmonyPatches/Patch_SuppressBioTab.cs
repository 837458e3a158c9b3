/*
 * The prefix returns false for IBO frames, which skips DrawCharacterCard entirely; other pawns
 * draw normally.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace GundamIBO.HarmonyPatches
{
    // Skips drawing the character card (Bio) for IBO combat frames.
    [HarmonyPatch(typeof(CharacterCardUtility), "DrawCharacterCard")]
    public static class Patch_SuppressBioTab
    {
        private static bool Prefix(Pawn pawn)
        {
            return !IBOPatchUtils.IsIBOFrame(pawn);
        }
    }
}
