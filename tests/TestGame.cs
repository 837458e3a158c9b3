using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

// Harmony patches and the def database are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GundamIBO.Tests
{
    /// <summary>Loads the mod once through the host's start, as the game does, and sets up maps.</summary>
    public static class TestGame
    {
        public static readonly List<string> StartupLog;

        static TestGame()
        {
            PlayDataLoader.LoadAllPlayData("MechSuits", "GundamIBO");
            StartupLog = Log.Lines.ToList();
        }

        public static Map NewMap()
        {
            Find.Maps.Clear();
            var map = new Map(100, 100);
            Find.Maps.Add(map);
            return map;
        }

        public static Faction NewFaction(string factionDef) =>
            new Faction { def = DefDatabase<FactionDef>.GetNamed(factionDef) };

        public static Pawn Spawn(string kind, Faction faction, Map map, int x, int z) =>
            (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction),
                                 new IntVec3(x, 0, z), map);

        /// <summary>The log lines written while the action ran.</summary>
        public static List<string> LogOf(System.Action action)
        {
            int mark = Log.Lines.Count;
            action();
            return Log.Lines.Skip(mark).ToList();
        }
    }
}
