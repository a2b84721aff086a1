/*
 * Immutable snapshot records describing a vessel: parts with their resources, resource consumption
 * entries, per-phase mass and performance data, and a trace combining parts and phases. Each
 * constructor copies its input sequences into arrays wrapped read-only, so later changes to the
 * caller's collections are not seen. Vessel totals are derived from the phases on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterRocket.Core {
    public sealed class ResourceData {
        public int Id { get; }
        public string Name { get; }
        public double Amount { get; }
        public double Capacity { get; }
        public double Density { get; }

        public ResourceData(int id, string name, double amount, double capacity, double density) {
            Id = id;
            Name = name;
            Amount = amount;
            Capacity = capacity;
            Density = density;
        }
    }

    public sealed class PartData {
        public uint Id { get; }
        public string Name { get; }
        public double DryMass { get; }
        /// <summary>
        /// Set as given by the constructor; nothing here relates capacity, scalable mass and dry
        /// mass.
        /// </summary>
        public double CapacityMass { get; }
        public double EstimatedScalableMass { get; }
        public bool Retained { get; }
        public string Assumption { get; }
        public IReadOnlyList<ResourceData> Resources { get; }

        public PartData(uint id, string name, double dryMass, double capacityMass,
                        double estimatedScalableMass, bool retained,
                        string assumption,
                        IEnumerable<ResourceData> resources = null) {
            Id = id;
            Name = name;
            DryMass = dryMass;
            CapacityMass = capacityMass;
            EstimatedScalableMass = estimatedScalableMass;
            Retained = retained;
            Assumption = assumption;
            // A null resource list becomes an empty list.
            Resources = Array.AsReadOnly((resources ?? Enumerable.Empty<ResourceData>()).ToArray());
        }
    }

    /// <summary>
    /// One part's draw on one resource, given both in units and as mass.
    /// </summary>
    public sealed class Consumption {
        public uint PartId { get; }
        public int ResourceId { get; }
        public double Units { get; }
        public double Mass { get; }

        public Consumption(uint partId, int resourceId, double units, double mass) {
            PartId = partId;
            ResourceId = resourceId;
            Units = units;
            Mass = mass;
        }
    }

    public sealed class PhaseData {
        public int KspStage { get; }
        public int OriginalIndex { get; }
        public double StartMass { get; }
        public double EndMass { get; }
        /// <summary>
        /// Propellant mass is derived from the mass drop, so no separate value can disagree with
        /// it.
        /// </summary>
        public double Propellant => StartMass - EndMass;
        public double DeltaV { get; }
        public double Isp { get; }
        public double Thrust { get; }
        public double Duration { get; }
        /// <summary>
        /// Recovers exhaust velocity from the phase delta-v; e.g. start 10, end 5 and delta-v 2000
        /// give 2000/ln2 ≈ 2885. It is 0 when nothing burns or the end mass is not positive.
        /// </summary>
        public double ExhaustVelocity =>
            Propellant > 0 && EndMass > 0
            ? DeltaV / Math.Log(StartMass / EndMass)
            : 0;
        public IReadOnlyList<uint> AttachedParts { get; }
        public IReadOnlyList<uint> EngineParts { get; }
        public IReadOnlyList<Consumption> Consumption { get; }
        public IReadOnlyDictionary<uint, double> DryMasses { get; }
        public PhasePressureData PressureData { get; }

        public PhaseData(int kspStage, int originalIndex,
                         double startMass, double endMass, double deltaV,
                         double isp, double thrust, double duration,
                         IEnumerable<uint> attached, IEnumerable<uint> engines,
                         IEnumerable<Consumption> consumption,
                         IDictionary<uint, double> dryMasses = null,
                         PhasePressureData pressureData = null) {
            KspStage = kspStage;
            OriginalIndex = originalIndex;
            StartMass = startMass;
            EndMass = endMass;
            DeltaV = deltaV;
            Isp = isp;
            Thrust = thrust;
            Duration = duration;
            // attached, engines and consumption must be non-null, since they are enumerated
            // directly.
            AttachedParts = Array.AsReadOnly(attached.ToArray());
            // Engine ids are de-duplicated; attached parts keep duplicates and order.
            EngineParts = Array.AsReadOnly(engines.Distinct().ToArray());
            Consumption = Array.AsReadOnly(consumption.ToArray());
            // Dry masses are copied into a new dictionary, and null gives an empty one.
            DryMasses = new System.Collections.ObjectModel.ReadOnlyDictionary<uint, double>(
                new Dictionary<uint, double>(dryMasses ?? new Dictionary<uint, double>()));
            // Pressure data is stored as given and may be null.
            PressureData = pressureData;
        }
    }

    public sealed class VesselTrace {
        public string VesselName { get; }
        public IReadOnlyList<PartData> Parts { get; }
        public IReadOnlyList<PhaseData> Phases { get; }
        /// <summary>
        /// Launch mass is the first phase's start mass, or 0 with no phases.
        /// </summary>
        public double LaunchMass => Phases.Count == 0 ? 0.0 : Phases[0].StartMass;
        /// <summary>
        /// Total delta-v is the plain sum over phases, 0 when there are none.
        /// </summary>
        public double DeltaV => Phases.Sum(p => p.DeltaV);

        public VesselTrace(string name, IEnumerable<PartData> parts,
                           IEnumerable<PhaseData> phases) {
            VesselName = name;
            Parts = Array.AsReadOnly(parts.ToArray());
            Phases = Array.AsReadOnly(phases.ToArray());
        }
    }
}
