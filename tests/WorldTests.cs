/*
 * Checks world-side behaviour: the Bio card patch, the Gjallarhorn leader made on faction tick,
 * the pain thought, the rush strike ability and the enemy frame combat think tree. Each test calls
 * the host method directly on a fresh map and checks pawns, jobs and log lines.
 */
using System.Linq;
using GundamIBO.Abilities;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static GundamIBO.Tests.TestGame;

namespace GundamIBO.Tests
{
    /// <summary>Jobs 9 to 13: the Bio card, the Gjallarhorn leader, the pain thought, the rush strike, enemy combat.</summary>
    public class WorldTests
    {
        private readonly Map map = NewMap();
        private readonly Faction player = NewFaction("PlayerColony");
        private readonly Faction gjallarhorn = NewFaction("IBO_Gjallarhorn");

        [Fact]
        public void BioCard_IsNotDrawnForFrames()
        {
            // A frame's card draws nothing, while a human's writes one log line.
            Assert.Empty(LogOf(() => CharacterCardUtility.DrawCharacterCard(Spawn("IBO_Graze", player, map, 10, 10))));
            Pawn human = Spawn("IBO_GjallarhornSoldier", player, map, 12, 10);
            Assert.Single(LogOf(() => CharacterCardUtility.DrawCharacterCard(human)));
        }

        [Fact]
        public void GjallarhornLeader_IsGeneratedWhenMissingAndKeptOtherwise()
        {
            // The first tick of a leaderless Gjallarhorn faction makes a human soldier its leader
            // and registers it as a world pawn.
            gjallarhorn.FactionTick();
            Pawn leader = gjallarhorn.leader;
            Assert.Equal("IBO_GjallarhornSoldier", leader.kindDef.defName);
            Assert.Equal("Human", leader.def.defName);
            Assert.Same(gjallarhorn, leader.Faction);
            Assert.True(Find.WorldPawns.Contains(leader));

            // A second tick keeps the same leader, and the player faction gets none.
            gjallarhorn.FactionTick();
            Assert.Same(leader, gjallarhorn.leader);
            player.FactionTick();
            Assert.Null(player.leader);
        }

        [Fact]
        public void PainThought_IsActiveAtStageZeroOnlyWithAlayaVijnana()
        {
            ThoughtWorker worker = DefDatabase<ThoughtDef>.GetNamed("IBO_AVChronicPain").Worker;
            Pawn pawn = Spawn("IBO_GjallarhornSoldier", player, map, 10, 10);
            // Without the implant the thought is inactive; adding IBO_AlayaVijnana turns on stage
            // 0.
            Assert.Equal(ThoughtState.Inactive, worker.CurrentState(pawn));
            pawn.health.AddHediff(IBO_HediffDefOf.IBO_AlayaVijnana);
            Assert.Equal(ThoughtState.ActiveAtStage(0), worker.CurrentState(pawn));
        }

        [Fact]
        public void RushStrike_DashesBesideTheTargetAndExplodes()
        {
            // The bystander, about 2.2 cells from the target, dies, while far, 5 cells off, keeps
            // 100 HP, so the blast reaches between those distances.
            Pawn caster = Spawn("IBO_Graze", player, map, 10, 10);
            Pawn target = Spawn("IBO_Graze", gjallarhorn, map, 20, 10);
            Pawn bystander = Spawn("IBO_GjallarhornSoldier", gjallarhorn, map, 21, 12);
            Pawn far = Spawn("IBO_GjallarhornSoldier", gjallarhorn, map, 25, 10);
            var ability = new Ability(caster, DefDatabase<AbilityDef>.GetNamed("IBO_RushStrike"));

            var log = LogOf(() => Assert.True(ability.Activate(target, target)));
            Assert.True(caster.Position.InHorDistOf(target.Position, 1f) && caster.Position != target.Position);
            Assert.Contains("[Sound] IBO_RushStrikeImpact played at (20, 0, 10).", log);
            // Target falls to 700 and the caster stays at 1000, so the blast spares the caster.
            Assert.Equal(700, target.HitPoints);
            Assert.Equal(1000, caster.HitPoints);
            Assert.True(bystander.Dead);
            Assert.Equal(100, far.HitPoints);
            Assert.DoesNotContain(log, l => l.StartsWith("[Camera]"));
        }

        [Fact]
        public void RushStrike_RadiusZeroHitsTheTargetAloneAndBadUseIsRefused()
        {
            Pawn caster = Spawn("IBO_Graze", player, map, 10, 10);
            Pawn target = Spawn("IBO_Graze", gjallarhorn, map, 20, 10);
            // Radius zero still leaves the target at 700, hits only it, and logs a camera shake.
            var single = new CompProperties_AbilityEffect_RushStrike
                { damageDef = DefDatabase<DamageDef>.GetNamed("Blunt"), explosionRadius = 0f };
            var log = LogOf(() => new Ability(caster, new AbilityDef { comps = { single } }).Activate(target, target));
            Assert.Equal(700, target.HitPoints);
            Assert.Equal(1000, caster.HitPoints);
            Assert.Contains("[Camera] shake of 3.", log);

            var ability = new Ability(caster, DefDatabase<AbilityDef>.GetNamed("IBO_RushStrike"));
            // Targeting oneself fails with one reject message and nothing else.
            log = LogOf(() => Assert.False(ability.Activate(caster, caster)));
            Assert.Equal(new[] { "[Message RejectInput] Cannot target self." }, log);

            // With a null damageDef the ability logs one error and does nothing: the caster stays
            // put and the already hit target keeps 700.
            IntVec3 before = caster.Position;
            var noDamage = new Ability(caster, new AbilityDef { comps = { new CompProperties_AbilityEffect_RushStrike() } });
            log = LogOf(() => noDamage.Activate(target, target));
            Assert.Single(log, l => l.StartsWith("Error: [GundamIBO] CompAbilityEffect_RushStrike: damageDef is null."));
            Assert.Equal(before, caster.Position);
            Assert.Equal(700, target.HitPoints);
        }

        [Fact]
        public void EnemyCombat_AttacksTheNearestReachableHostileOnce()
        {
            Pawn frame = Spawn("IBO_Graze", gjallarhorn, map, 10, 10);
            Pawn walledIn = Spawn("IBO_GjallarhornSoldier", player, map, 30, 10);
            // Walls on all eight neighbours make walledIn unreachable, though at 20 cells it is
            // nearer than reachable at 40.
            foreach (IntVec3 cell in GenAdj.CellsAdjacent8Way(walledIn))
                GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Wall")), cell, map);
            Pawn reachable = Spawn("IBO_GjallarhornSoldier", player, map, 50, 10);
            // A nearby soldier of the frame's own faction is not a target.
            Spawn("IBO_GjallarhornSoldier", gjallarhorn, map, 12, 10);

            Job job = frame.jobs.DetermineNextJob();
            Assert.Same(JobDefOf.AttackMelee, job.def);
            Assert.Same(reachable, job.targetA.Thing);
            // The job is one melee attack, expiring after 240 ticks and then rechecking for an
            // override.
            Assert.Equal((1, 240, true), (job.maxNumMeleeAttacks, job.expiryInterval, job.checkOverrideOnExpire));
        }

        [Fact]
        public void EnemyCombat_GivesNoJobOutOfRangeOrToPlayerFramesAndNonFrames()
        {
            Pawn frame = Spawn("IBO_Graze", gjallarhorn, map, 10, 10);
            // At x=75 the target is 65 cells away and attacked; at 76, 66 cells away, no job is
            // given, so reach ends between them.
            Pawn atEdge = Spawn("IBO_GjallarhornSoldier", player, map, 75, 10);
            Assert.Same(atEdge, frame.jobs.DetermineNextJob().targetA.Thing);
            atEdge.Position = new IntVec3(76, 0, 10);
            Assert.Null(frame.jobs.DetermineNextJob());

            // Called on the tree root directly with a target close by, a Gjallarhorn soldier and a
            // player frame both get no job.
            ThinkNode giver = DefDatabase<ThinkTreeDef>.GetNamed("IBO_FrameCombat").thinkRoot;
            atEdge.Position = new IntVec3(12, 0, 10);
            Assert.Null(giver.TryIssueJobPackage(Spawn("IBO_GjallarhornSoldier", gjallarhorn, map, 11, 11)));
            Assert.Null(giver.TryIssueJobPackage(Spawn("IBO_Graze", player, map, 13, 10)));
        }
    }
}
