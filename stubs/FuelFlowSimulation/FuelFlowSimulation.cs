// Stand-in for the fuel-flow simulation that the mod vendors, which cannot be had here. Written from
// CapturedVessel's calls: a vessel of parts and engines is burnt stage by stage, and each burn
// becomes one PhaseData of the trace that the core models.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BetterRocket.Core;
using BetterRocket.MJ.FuelFlowSimulation.PartModules;

namespace BetterRocket.MJ.FuelFlowSimulation
{
    public sealed class SimResource
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public double Amount { get; set; }
        public double Capacity { get; set; }
        /// <summary>Mass of one unit.</summary>
        public double Density { get; set; }
    }

    public sealed class SimPart
    {
        public uint Id { get; set; }
        public double DryMass { get; set; }
        public List<SimResource> Resources { get; } = new List<SimResource>();
        /// <summary>The stage whose activation drops this part; -1 for a part that is never separated.</summary>
        public int DecoupledInStage { get; set; } = -1;
    }

    public sealed class SimVessel : IDisposable
    {
        public List<SimPart> Parts { get; } = new List<SimPart>();
        public List<SimModuleEngines> Engines { get; } = new List<SimModuleEngines>();

        public void Dispose()
        {
            Parts.Clear();
            Engines.Clear();
        }

        /// <summary>
        /// Builds the vessel from the game's ship; modules tells which engine module each
        /// simulated engine came from. An engine's vacuum Isp is its curve at 0 atm.
        /// </summary>
        public static SimVessel FromShip(ShipConstruct ship, out Dictionary<SimModuleEngines, ModuleEngines> modules)
        {
            var vessel = new SimVessel();
            modules = new Dictionary<SimModuleEngines, ModuleEngines>();
            foreach (var part in ship.parts)
            {
                var simPart = new SimPart { Id = part.persistentId, DryMass = part.mass, DecoupledInStage = part.separatedInStage };
                simPart.Resources.AddRange(part.resources.Select(r => new SimResource { Id = r.id, Name = r.resourceName, Amount = r.amount, Capacity = r.maxAmount, Density = r.density }));
                vessel.Parts.Add(simPart);
                foreach (var module in part.engines)
                {
                    var curve = module.atmosphereCurve;
                    var engine = new SimModuleEngines
                    {
                        Part = simPart, Thrust = module.maxThrust, ActivatedInStage = part.stage,
                        Isp = new PerformanceCurve(curve.keys, curve.values, curve.inTangents, curve.outTangents).Evaluate(0)
                    };
                    engine.Propellants.AddRange(module.propellants.Select(p => new SimPropellant { ResourceId = p.id, Ratio = p.ratio }));
                    vessel.Engines.Add(engine);
                    modules.Add(engine, module);
                }
            }
            return vessel;
        }
    }

    public sealed class FuelFlowSimulation
    {
        const double G0 = 9.80665;
        public CancellationToken Cancellation { get; set; }
        /// <summary>Pressure curves of the engines; a burn gets PressureData only when each of its engines has one.</summary>
        public IDictionary<SimModuleEngines, EngineCurveData> EngineSnapshots { get; set; }
        public List<PhaseData> Trace { get; } = new List<PhaseData>();

        /// <summary>
        /// Runs the stages from the highest number down. When a stage activates, the parts it
        /// separates drop off; then every engine activated by then whose tanks (the parts separated
        /// together with it) hold all its propellants burns until the first of those runs dry. The
        /// vessel's own amounts are left as they were.
        /// </summary>
        public void RunSync(SimVessel vessel)
        {
            Trace.Clear();
            var amounts = vessel.Parts.SelectMany(p => p.Resources).ToDictionary(r => r, r => r.Amount);
            var attached = new List<SimPart>(vessel.Parts);
            int top = vessel.Parts.Select(p => p.DecoupledInStage).Concat(vessel.Engines.Select(e => e.ActivatedInStage)).DefaultIfEmpty(-1).Max();
            for (int stage = top; stage >= 0; stage--)
            {
                Cancellation.ThrowIfCancellationRequested();
                attached.RemoveAll(p => p.DecoupledInStage == stage);
                // Each burning engine takes its share of a propellant from every tank of its group
                // that holds it, in proportion to what the tank holds, so they run dry together.
                var draws = new List<(SimModuleEngines engine, SimResource resource, double rate)>();
                foreach (var engine in vessel.Engines.Where(e => e.ActivatedInStage >= stage && attached.Contains(e.Part)))
                {
                    var tanks = attached.Where(p => p.DecoupledInStage == engine.Part.DecoupledInStage).SelectMany(p => p.Resources).ToList();
                    var sources = engine.Propellants.Select(pr => (pr, held: tanks.Where(r => r.Id == pr.ResourceId && amounts[r] > 0).ToList())).ToList();
                    if (engine.Thrust <= 0 || engine.Isp <= 0 || sources.Count == 0 || sources.Any(s => s.held.Count == 0)) continue;
                    // Units per second of the mix, so that its mass flow is thrust / (Isp g0).
                    double mix = engine.Thrust / (engine.Isp * G0) / sources.Sum(s => s.pr.Ratio * s.held[0].Density);
                    foreach (var (propellant, held) in sources)
                    {
                        double total = held.Sum(r => amounts[r]);
                        foreach (var r in held) draws.Add((engine, r, mix * propellant.Ratio * amounts[r] / total));
                    }
                }
                if (draws.Count == 0) continue;
                var rates = draws.GroupBy(d => d.resource).ToDictionary(g => g.Key, g => g.Sum(d => d.rate));
                double duration = rates.Min(r => amounts[r.Key] / r.Value);
                var owners = attached.SelectMany(p => p.Resources.Select(r => (p, r))).ToDictionary(x => x.r, x => x.p);
                double start = attached.Sum(p => p.DryMass + p.Resources.Sum(r => amounts[r] * r.Density));
                var consumption = rates.Select(r => new Consumption(owners[r.Key].Id, r.Key.Id, r.Value * duration, r.Value * duration * r.Key.Density)).ToList();
                foreach (var r in rates) amounts[r.Key] = Math.Max(0, amounts[r.Key] - r.Value * duration);
                double end = start - consumption.Sum(c => c.Mass);
                var engines = draws.Select(d => d.engine).Distinct().ToList();
                double thrust = engines.Sum(e => e.Thrust), isp = thrust / (engines.Sum(e => e.Thrust / e.Isp));
                PhasePressureData pressure = EngineSnapshots != null && engines.All(EngineSnapshots.ContainsKey)
                    ? new PhasePressureData(engines.Select(e => new PressureEngine(EngineSnapshots[e], e.Thrust * e.ThrustDirection.x, e.Thrust * e.ThrustDirection.y, e.Thrust * e.ThrustDirection.z, 1)))
                    : null;
                Trace.Add(new PhaseData(stage, Trace.Count, start, end, isp * G0 * Math.Log(start / end), isp, thrust, duration,
                    attached.Select(p => p.Id), engines.Select(e => e.Part.Id), consumption,
                    attached.ToDictionary(p => p.Id, p => p.DryMass), pressure));
            }
        }
    }
}

namespace BetterRocket.MJ.FuelFlowSimulation.PartModules
{
    public sealed class SimPropellant
    {
        public int ResourceId { get; set; }
        /// <summary>Units of this resource in one unit of the engine's mix.</summary>
        public double Ratio { get; set; }
    }

    public sealed class SimModuleEngines
    {
        public SimPart Part { get; set; }
        /// <summary>Vacuum thrust in newtons and vacuum Isp in seconds.</summary>
        public double Thrust { get; set; }
        public double Isp { get; set; }
        public List<SimPropellant> Propellants { get; } = new List<SimPropellant>();
        public int ActivatedInStage { get; set; }
        /// <summary>Unit vector along the thrust.</summary>
        public Vector3d ThrustDirection { get; set; } = new Vector3d(0, 0, 1);
    }
}
