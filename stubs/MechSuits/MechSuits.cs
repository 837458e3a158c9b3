/*
 * Small working replacement for the mech-suit library mod, which can't be had here: a frame's suit
 * comp with its pilots and components, reactor fuel as its power, and the jobs that board and leave
 * a frame. Only the members that the mod names, and what they need to do their work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace taranchuk_mechsuits
{
    public class CompProperties_MechSuit : CompProperties
    {
        public List<MechComponentDef> components = new List<MechComponentDef>();

        public CompProperties_MechSuit() { compClass = typeof(CompMechSuit); }
    }

    public class MechComponentDef : Def
    {
        public int layer;
        /// <summary>Set on reactors only.</summary>
        public FuelType fuelType;
    }

    public class FuelType
    {
        public float capacity;
    }

    public class MechComponent
    {
        public MechComponentDef def;
        public float currentFuel;
        public bool fueled;
        public bool allowUse = true;
        public float health = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw() => Log.Message($"[Draw] {def.label ?? def.defName} drawn.");
    }

    public class CompMechSuit : ThingComp
    {
        public List<Pawn> pilots = new List<Pawn>();
        private readonly List<MechComponent> components = new List<MechComponent>();

        public CompProperties_MechSuit Props => (CompProperties_MechSuit)props;

        public IEnumerable<MechComponent> MechComponentsByLayerAndHealthOrder =>
            components.OrderBy(c => c.def.layer).ThenBy(c => c.health);

        private IEnumerable<MechComponent> Reactors => components.Where(c => c.def.fuelType?.capacity > 0f);

        public float StoredPower => Reactors.Sum(c => c.currentFuel);

        public float TotalCapacity => Reactors.Sum(c => c.def.fuelType.capacity);

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            foreach (MechComponentDef def in Props.components)
                components.Add(new MechComponent { def = def });
        }

        /// <summary>The library's own per-tick upkeep is not part of this replacement.</summary>
        public override void CompTick() { }

        /// <summary>A frame that leaves the map carries no pilots.</summary>
        public override void PostDeSpawn(Map map)
        {
            base.PostDeSpawn(map);
            pilots.Clear();
        }
    }

    /// <summary>The job's pawn boards the frame in target A, staying on the map.</summary>
    public class JobDriver_EnterMechSuit : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil
            {
                initAction = () => ((ThingWithComps)job.targetA.Thing).GetComp<CompMechSuit>().pilots.Add(pawn)
            };
        }
    }

    public class JobDriver_EnterMechSuitAsPilot : JobDriver_EnterMechSuit { }

    /// <summary>The job's pawn leaves whichever frame on its map holds it.</summary>
    public class JobDriver_UndockMech : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil
            {
                initAction = () =>
                {
                    foreach (Pawn frame in pawn.Map.mapPawns.AllPawnsSpawned)
                        frame.GetComp<CompMechSuit>()?.pilots.Remove(pawn);
                }
            };
        }
    }
}
