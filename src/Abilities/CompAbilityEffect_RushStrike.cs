/*
 * Ability effect that moves the caster beside a targeted thing and then strikes. Its position is
 * set straight to a free adjacent cell, a sound plays at the hit cell, and damage is either an
 * explosion or a single hit on the target. Valid rejects the caster as its own target. The
 * properties class holds the damage numbers, flags and optional visuals, and its constructor binds
 * itself to this comp class.
 */
using System.Collections.Generic;
using Verse;
using Verse.Sound;
using RimWorld;
using RimWorld.Planet;

namespace GundamIBO.Abilities
{
    public class CompAbilityEffect_RushStrike : CompAbilityEffect
    {
        /// <summary>
        /// Hides the base Props with a cast to the typed properties, so the fields below can be
        /// read directly.
        /// </summary>
        new private CompProperties_AbilityEffect_RushStrike Props => (CompProperties_AbilityEffect_RushStrike)props;

        public override void Apply(LocalTargetInfo target, LocalTargetInfo dest)
        {
            Pawn caster = parent.pawn;
            // A map is needed for the dash, the sound and the explosion, so an unspawned caster
            // does nothing.
            if (caster == null || caster.Map == null) return;

            // The properties constructor leaves damageDef null, so the XML must supply it or the
            // ability has no effect.
            if (Props.damageDef == null)
            {
                Log.Error("[GundamIBO] CompAbilityEffect_RushStrike: damageDef is null. Set <damageDef> in the AbilityDef XML.");
                return;
            }

            // Dash
            IntVec3 hitCell = target.Cell;
            IntVec3 originCell = caster.Position;

            // Only thing targets trigger a dash. A cell target is struck from where the caster
            // stands.
            if (Props.dashToTarget && target.HasThing)
            {
                IntVec3 dashCell = FindAdjacentDashCell(caster, target.Thing);
                // If no free cell is found, the caster stays put and the strike still lands at the
                // target.
                if (dashCell.IsValid)
                {
                    // Spawn the dash effecter from origin to dash cell for the visual effect.
                    Props.dashEffecter?.Spawn(originCell, dashCell, caster.Map)?.Cleanup();
                    caster.Position = dashCell;
                    caster.Notify_Teleported(false, true);
                    // HasThing is always true inside this branch, so hitCell takes the target
                    // thing's current position.
                    hitCell = target.HasThing ? target.Thing.Position : target.Cell;
                }
            }

            // Impact sound
            Props.impactSound?.PlayOneShot(new TargetInfo(hitCell, caster.Map));

            // Apply damage
            if (Props.explosionRadius > 0f)
            {
                GenExplosion.DoExplosion(hitCell, caster.Map, Props.explosionRadius, Props.damageDef, caster, Props.damageAmount, Props.armorPenetration, null, null, null, target.Thing,
                    ignoredThings: new List<Thing> { caster });
            }
            else
            {
                Thing victim = target.Thing;
                // A single-target strike on a bare cell does nothing beyond the sound.
                if (victim == null) return;
                DamageInfo dinfo = new DamageInfo(Props.damageDef, Props.damageAmount, Props.armorPenetration, -1f, caster);
                victim.TakeDamage(dinfo);
                // The camera shake happens only on the single-target path.
                Find.CameraDriver.shaker.DoShake(3f);
            }
        }

        /// <summary>
        /// The first pass prefers edge-sharing cells that are standable, free of pawns and not the
        /// caster's own cell. The fallback pass checks only standability and the caster's cell, so
        /// it can return a diagonal cell or one a pawn already stands on. Returns Invalid when
        /// neither pass finds a cell.
        /// </summary>
        private IntVec3 FindAdjacentDashCell(Pawn caster, Thing target)
        {
            foreach (IntVec3 adj in GenAdj.CellsAdjacentCardinal(target))
            {
                if (adj == caster.Position) { continue; }
                if (!adj.Standable(caster.Map)) { continue; }
                if (adj.GetFirstPawn(caster.Map) != null) { continue; }
                return adj;
            }
            foreach (IntVec3 adj in GenAdj.CellsAdjacent8Way(target))
            {
                if (adj.Standable(caster.Map) && adj != caster.Position)
                    return adj;
            }
            return IntVec3.Invalid;
        }

        public override bool Valid(LocalTargetInfo target, bool throwMessages = false)
        {
            if (!base.Valid(target, throwMessages)) return false;
            if (target.Thing == parent.pawn)
            {
                if (throwMessages) Messages.Message("Cannot target self.", MessageTypeDefOf.RejectInput, false);
                return false;
            }
            return true;
        }
    }   // end class CompAbilityEffect_RushStrike

    // ------------------------------------------------------------------
    // Properties
    // ------------------------------------------------------------------

    public class CompProperties_AbilityEffect_RushStrike : CompProperties_AbilityEffect
    {
        /// <summary>
        /// The defaults are 300 damage and 0.9 armor penetration.
        /// </summary>
        public int damageAmount;
        public float armorPenetration;
        public DamageDef damageDef;

        /// <summary>
        /// A value above 0 selects the area explosion; 0 or less hits only the target thing.
        /// </summary>
        public float explosionRadius;

        /// <summary>Whether the mech dashes to a cell next to the target before striking.</summary>
        public bool dashToTarget;

        /// <summary>Optional effecter spawned from the origin cell to the dash cell for visual effect.</summary>
        public EffecterDef dashEffecter;

        /// <summary>Sound played at the impact cell.</summary>
        public SoundDef impactSound;

        public CompProperties_AbilityEffect_RushStrike()
        {
            damageAmount = 300;
            armorPenetration = 0.9f;
            damageDef = null;
            explosionRadius = 3.5f;
            dashToTarget = true;
            dashEffecter = null;
            impactSound = null;
            // Sets compClass so that these properties create the RushStrike comp.
            this.compClass = typeof(CompAbilityEffect_RushStrike);
        }
    }
}
