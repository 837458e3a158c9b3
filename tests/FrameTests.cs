/*
 * Drives the mod's frame behaviour through the game's own entry points, so each assertion shows
 * what a Harmony patch did to the host method it wraps. Tests build pawns on a fresh map, start
 * jobs, tick the game or flip draft state, then read the frame's sync hediffs, its CompMechSuit
 * pilots, its reactor fuel or the captured log lines.
 */
using System.Linq;
using GundamIBO.HarmonyPatches;
using RimWorld;
using taranchuk_mechsuits;
using Verse;
using Verse.AI;
using Xunit;
using static GundamIBO.Tests.TestGame;

namespace GundamIBO.Tests
{
    /// <summary>Jobs 2 to 8: what the mod does to frames, through the patches that its startup applied.</summary>
    public class FrameTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, and NewMap empties Find.Maps, so each test starts
        /// on its own map.
        /// </summary>
        private readonly Map map = NewMap();
        private readonly Faction player = NewFaction("PlayerColony");

        /// <summary>
        /// Frame hediff defNames minus those starting with IBO_Alaya, so only sync-state hediffs
        /// are compared, in order.
        /// </summary>
        private static string[] SyncState(Pawn frame) =>
            frame.health.hediffSet.hediffs.Select(h => h.def.defName).Where(n => !n.StartsWith("IBO_Alaya")).ToArray();

        private static void RunJob(Pawn pawn, string jobDef, LocalTargetInfo a = default, LocalTargetInfo b = default) =>
            pawn.jobs.StartJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed(jobDef), a, b));

        /// <summary>
        /// The first component with a fuel type counts as the reactor; First throws if there is
        /// none.
        /// </summary>
        private static MechComponent Reactor(Pawn frame) =>
            frame.GetComp<CompMechSuit>().MechComponentsByLayerAndHealthOrder.First(c => c.def.fuelType != null);

        /// <summary>
        /// Pilots go straight into the comp's list without a boarding job, and one IBO_AVSyncBurst
        /// makes SyncState start with exactly one entry.
        /// </summary>
        private Pawn FrameWithState(int x, params Pawn[] pilots)
        {
            Pawn frame = Spawn("IBO_Graze", player, map, x, 10);
            frame.GetComp<CompMechSuit>().pilots.AddRange(pilots);
            frame.health.AddHediff(IBO_HediffDefOf.IBO_AVSyncBurst);
            return frame;
        }

        /// <summary>
        /// The frame starts as IBO_UnsyncedPilot, so one expected entry proves the old state was
        /// replaced; with T3 and T2 both fitted, T3 wins, and the empty row, filtered to no
        /// implants, keeps IBO_UnsyncedPilot.
        /// </summary>
        [Theory]
        [InlineData("IBO_AlayaVijnana_T3,IBO_AlayaVijnana_T2", "IBO_AVSyncBurst_T3")]
        [InlineData("IBO_AlayaVijnana_T2,IBO_AlayaVijnana", "IBO_AVSyncBurst_T2")]
        [InlineData("IBO_AlayaVijnana", "IBO_AVSyncBurst")]
        [InlineData("", "IBO_UnsyncedPilot")]
        public void BoardingAsPilot_ReplacesEarlierStateWithTheTiersSyncState(string implants, string expected)
        {
            Pawn frame = Spawn("IBO_Graze", player, map, 10, 10);
            frame.health.AddHediff(IBO_HediffDefOf.IBO_UnsyncedPilot);
            Pawn pilot = Spawn("IBO_GjallarhornSoldier", player, map, 11, 10);
            foreach (string implant in implants.Split(',').Where(s => s != ""))
                pilot.health.AddHediff(DefDatabase<HediffDef>.GetNamed(implant));

            RunJob(pilot, "EnterMechSuitAsPilot", frame);

            Assert.Contains(pilot, frame.GetComp<CompMechSuit>().pilots);
            Assert.Equal(new[] { expected }, SyncState(frame));
        }

        [Fact]
        public void Boarding_OtherDriverGetsNoToilAndAnUnknownFrameIsWarnedOf()
        {
            Pawn frame = Spawn("IBO_Graze", player, map, 10, 10);
            Pawn pilot = Spawn("IBO_GjallarhornSoldier", player, map, 11, 10);
            RunJob(pilot, "EnterMechSuit", frame);
            Assert.Contains(pilot, frame.GetComp<CompMechSuit>().pilots);
            Assert.Empty(SyncState(frame));

            // Sharing Graze's comps under another defName gives a working mech suit that the pilot
            // patch does not recognise, so it warns and sets no state.
            var otherDef = new ThingDef { defName = "OtherFrame", thingClass = typeof(Pawn), comps = frame.def.comps };
            var otherFrame = (Pawn)GenSpawn.Spawn(ThingMaker.MakeThing(otherDef), new IntVec3(20, 0, 20), map);
            Pawn otherPilot = Spawn("IBO_GjallarhornSoldier", player, map, 21, 20);
            var log = LogOf(() => RunJob(otherPilot, "EnterMechSuitAsPilot", otherFrame));
            Assert.Contains(log, l => l.StartsWith("Warning: [GundamIBO] Patch_EnterMechSuit_ApplyState: Could not find IBO mech"));
            Assert.Empty(SyncState(otherFrame));
        }

        [Fact]
        public void Undocking_ClearsTheTargetFrameOrElseStatefulFramesWithinFiveCells()
        {
            Pawn pilot = Spawn("IBO_GjallarhornSoldier", player, map, 10, 10);
            Pawn near = FrameWithState(15, pilot);
            Pawn targeted = FrameWithState(40);
            // Given a target in B, only that frame is cleared, even at x=40; near keeps its hediff
            // but loses the pilot.
            RunJob(pilot, "UndockMech", new IntVec3(12, 0, 10), targeted);
            Assert.Empty(SyncState(targeted));
            Assert.Single(SyncState(near));
            Assert.Empty(near.GetComp<CompMechSuit>().pilots);

            // Untargeted, near at x=15 is cleared but far at x=16 keeps its state, pinning where
            // the nearby search stops.
            Pawn far = FrameWithState(16);
            RunJob(pilot, "UndockMech", new IntVec3(12, 0, 10));
            Assert.Empty(SyncState(near));
            Assert.Single(SyncState(far));
        }

        [Fact]
        public void SelfHeal_ClearsPilotlessFramesOnlyOnEvery600thTick()
        {
            Pawn pilot = Spawn("IBO_GjallarhornSoldier", player, map, 10, 12);
            Pawn piloted = FrameWithState(10, pilot);
            Pawn pilotless = FrameWithState(20);
            while (Find.TickManager.TicksGame % 600 != 599) Find.TickManager.DoSingleTick();
            // Looping to one tick short of a multiple of 600, the pilotless frame still holds its
            // state.
            Assert.Single(SyncState(pilotless));

            // The next tick clears only the pilotless frame.
            var log = LogOf(Find.TickManager.DoSingleTick);
            Assert.Empty(SyncState(pilotless));
            Assert.Contains("[GundamIBO] CompTick cleanup: removed stale sync hediff from Graze.", log);
            Assert.Single(SyncState(piloted));
        }

        [Fact]
        public void Despawn_ClearsState()
        {
            // Despawning clears state even with a pilot aboard.
            Pawn frame = FrameWithState(10, Spawn("IBO_GjallarhornSoldier", player, map, 10, 12));
            frame.DeSpawn();
            Assert.Empty(SyncState(frame));
        }

        [Fact]
        public void SpawnRefuel_FillsEmptyReactorsOnFirstTickAndLeavesPartlyFilledOnes()
        {
            Pawn empty = Spawn("IBO_Graze", player, map, 10, 10);
            Pawn partly = Spawn("IBO_Graze", player, map, 20, 10);
            Reactor(partly).currentFuel = 50f;
            Pawn human = Spawn("IBO_GjallarhornSoldier", player, map, 30, 10);
            // A spawned human is not queued for refuel.
            Assert.DoesNotContain(human, PendingFuelQueue.Pending);

            // Filling waits for the first tick: the empty reactor reaches 200 and is fueled, while
            // the one at 50 is untouched.
            var log = LogOf(Find.TickManager.DoSingleTick);
            Assert.Equal(200f, Reactor(empty).currentFuel);
            Assert.True(Reactor(empty).fueled);
            Assert.Equal(50f, Reactor(partly).currentFuel);
            Assert.Contains("[GundamIBO] Graze: filled 1 reactor(s) to capacity.", log);

            // With only the rifle as a component there is no fuel-typed part, so the refuel warns
            // instead.
            var noReactor = new ThingDef { defName = "IBO_NoReactor", thingClass = typeof(Pawn), comps =
                { new CompProperties_MechSuit { components = { DefDatabase<MechComponentDef>.GetNamed("IBO_GrazeRifle") } } } };
            GenSpawn.Spawn(ThingMaker.MakeThing(noReactor), new IntVec3(40, 0, 10), map);
            log = LogOf(Find.TickManager.DoSingleTick);
            Assert.Contains("Warning: [GundamIBO] IBO_NoReactor: no reactor found to fill on spawn.", log);
        }

        [Fact]
        public void HideSwitchedOffWeapons_DrawsOnlyWhileAllowed()
        {
            MechComponent rifle = Spawn("IBO_Graze", player, map, 10, 10).GetComp<CompMechSuit>()
                .MechComponentsByLayerAndHealthOrder.Single(c => c.def.defName == "IBO_GrazeRifle");
            // Switched off, Draw logs nothing; switched on, it draws as normal.
            rifle.allowUse = false;
            Assert.Empty(LogOf(rifle.Draw));
            rifle.allowUse = true;
            Assert.Equal(new[] { "[Draw] Graze rifle drawn." }, LogOf(rifle.Draw));
        }

        /// <summary>
        /// 10 is five percent of the 200 a full reactor holds, so 9.9 is refused with a message
        /// while 10 drafts.
        /// </summary>
        [Theory]
        [InlineData(9.9f, false)]
        [InlineData(10f, true)]
        public void PowerGate_RefusesPlayerFramesUnderFivePercent(float fuel, bool drafts)
        {
            Pawn frame = Spawn("IBO_Graze", player, map, 10, 10);
            Reactor(frame).currentFuel = fuel;
            var log = LogOf(() => frame.drafter.Drafted = true);
            Assert.Equal(drafts, frame.drafter.Drafted);
            Assert.Equal(!drafts, log.Any(l => l.StartsWith("[Message RejectInput] Graze: Ahab reactor charge critically low")));
        }

        [Fact]
        public void PowerGate_NeverGatesUndraftingOtherFactionsOrNonFrames()
        {
            Pawn frame = Spawn("IBO_Graze", player, map, 10, 10);
            Reactor(frame).currentFuel = 200f;
            frame.drafter.Drafted = true;
            // Undrafting at zero fuel still works; only drafting on is gated.
            Reactor(frame).currentFuel = 0f;
            frame.drafter.Drafted = false;
            Assert.False(frame.drafter.Drafted);

            // No tick has refueled these pawns, yet both draft: an enemy frame and a non-frame
            // pass the gate.
            Pawn enemyFrame = Spawn("IBO_Graze", NewFaction("IBO_Gjallarhorn"), map, 20, 10);
            Pawn human = Spawn("IBO_GjallarhornSoldier", player, map, 30, 10);
            enemyFrame.drafter.Drafted = true;
            human.drafter.Drafted = true;
            Assert.True(enemyFrame.drafter.Drafted && human.drafter.Drafted);
        }
    }
}
