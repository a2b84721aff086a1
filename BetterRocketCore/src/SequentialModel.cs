/*
 * Models a vessel's captured flight phases as a linear system in the propellant mass burned in
 * each phase, so that start masses, dry masses, tank capacities and delta-v can be recomputed for
 * other fuel loads and payloads. The public constructor checks a VesselTrace and splits each
 * part's dry mass into a fixed share and a share that scales with tank capacity. From these it
 * builds matrices giving how each phase's start and dry mass change per kilogram of any phase's
 * propellant, and it confirms that the baseline reproduces the traced delta-v.
 * DescribeFixedContributions turns the matrices into per-stage parameters. ThroughAscentStage and
 * WithStageParameters derive new models through private constructors that truncate or rebase the
 * matrices, and both re-run Evaluate as a consistency check. Evaluate applies the rocket equation
 * to each phase and also returns delta-v gradients.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterRocket.Core;

public sealed class SequentialModel
{
    /// <summary>
    /// Entry [t, i] is the change in phase t's start mass per kilogram of change in phase i's
    /// propellant. It covers tank structure and, for i at or after t, the propellant still aboard.
    /// </summary>
    private readonly double[,] startCoefficients;
    /// <summary>
    /// Entry [t, i] is the change in dry mass carried during phase t per kilogram of phase i's
    /// propellant, through tank structure only.
    /// </summary>
    private readonly double[,] dryCoefficients;
    /// <summary>
    /// Entry [p, i] is the fraction of phase i's propellant that is drawn from part p.
    /// </summary>
    private readonly double[,] allocations;
    /// <summary>
    /// Dry mass carried at the start of each phase when every phase burns its Baseline propellant.
    /// </summary>
    private readonly double[] baselineDry;
    private readonly double[] baselineCapacities;
    private readonly double[] exhaustVelocities;
    /// <summary>
    /// Entry [earlier, beneficiary] is the fraction of stage beneficiary's fixed dry mass that is
    /// still aboard during phase earlier. It is filled by DescribeFixedContributions.
    /// </summary>
    private double[,] fixedCarryCoefficients;
    private IReadOnlyList<StageParameters> defaultStages;
    private readonly IReadOnlyList<StageParameters>? explicitStages;
    public VesselTrace Trace { get; }
    public double CurrentPayload { get; }
    public double RetainedFixedMass { get; }
    /// <summary>
    /// Holds one entry per traced phase. Every matrix and vector in the model is indexed by this
    /// count.
    /// </summary>
    public int Count => Trace.Phases.Count;
    public IReadOnlyList<double> Baseline { get; }
    public IReadOnlyList<double> LaunchCoefficients { get; }
    public IReadOnlyDictionary<uint, double> StructuralFactors { get; }

    /// <summary>
    /// Any of the validations below throws ArgumentException. A later phase may list only parts
    /// that were attached in phase 0.
    /// </summary>
    public SequentialModel(VesselTrace trace, double currentPayload = 0.0, IEnumerable<TankOverride>? overrides = null)
    {
        Trace = trace;
        CurrentPayload = currentPayload;
        if (trace.Phases.Count == 0)
            throw new ArgumentException("No simulated phases are available.");
        if (!Numbers.Finite(currentPayload) || currentPayload < 0.0)
            throw new ArgumentException("Current payload must be a finite nonnegative mass.");
        if (trace.Parts.Select(p => p.Id).Distinct().Count() != trace.Parts.Count)
            throw new ArgumentException("Duplicate part identifiers; refresh the vessel.");
        var initiallyAttached = new HashSet<uint>(trace.Phases[0].AttachedParts);
        if (trace.Phases.Any(p => p.AttachedParts.Any(id => !initiallyAttached.Contains(id))))
            throw new ArgumentException("Simulation staging inventory is incomplete: a later phase contains parts missing from the initial vessel. Refresh the vessel.");
        // The override dictionary is keyed by PartId, so two overrides for the same part throw.
        var ov = overrides?.ToDictionary(o => o.PartId) ?? new Dictionary<uint, TankOverride>();
        var baseline = trace.Phases.Select(p => p.Propellant).ToArray();
        Baseline = Array.AsReadOnly(baseline);
        exhaustVelocities = trace.Phases.Select(p => p.ExhaustVelocity).ToArray();
        allocations = new double[trace.Parts.Count, Count];
        var factors = new Dictionary<uint, double>();
        double retained = 0.0;
        for (int p = 0; p < trace.Parts.Count; p++)
        {
            var part = trace.Parts[p];
            if (!Numbers.Finite(part.DryMass) || part.DryMass < 0.0 || !Numbers.Finite(part.CapacityMass) || part.CapacityMass < 0.0)
                throw new ArgumentException("Invalid part mass or capacity: " + part.Name);
            // The scalable share defaults to the part's estimate, and an override replaces the
            // fixed share outright.
            double fixedDry = part.DryMass - part.EstimatedScalableMass;
            if (ov.TryGetValue(part.Id, out var edited)) fixedDry = edited.FixedDryMass;
            if (!Numbers.Finite(fixedDry) || fixedDry < 0.0 || fixedDry > part.DryMass)
                throw new ArgumentException("Fixed dry mass must be between zero and current dry mass: " + part.Name);
            // Scalable dry mass per kilogram of capacity. For example, dry 500 kg with 100 kg
            // fixed and a capacity of 4000 kg gives 0.1. A part with zero capacity gets factor 0.
            double factor = part.CapacityMass > 0.0 ? (part.DryMass - fixedDry) / part.CapacityMass : 0.0;
            factors.Add(part.Id, factor);
            // For example, 300 kg drawn from this part out of a phase total of 1200 kg gives 0.25.
            // Phases that burn nothing get 0.
            for (int i = 0; i < Count; i++)
                allocations[p, i] = baseline[i] > 0.0
                    ? trace.Phases[i].Consumption.Where(c => c.PartId == part.Id).Sum(c => c.Mass) / baseline[i]
                    : 0.0;
            double consumed = Enumerable.Range(0, Count).Sum(i => allocations[p, i] * baseline[i]);
            // This equals fixed dry mass plus the tank structure left over for capacity that is
            // never consumed. It is the mass that can stay aboard if the tank shrinks to what is
            // burned.
            if (part.Retained) retained += part.DryMass - factor * consumed;
            if (consumed > part.CapacityMass + Numbers.MassTolerance(part.CapacityMass))
                throw new ArgumentException("Consumed propellant exceeds captured capacity: " + part.Name);
        }
        // Each phase with observed dry masses caps the retained mass. The cap is the observed mass
        // of retained parts minus their consumed-scaled structure, floored at zero.
        foreach (var obs in trace.Phases.Where(p => p.DryMasses.Count > 0))
        {
            double residual = 0.0;
            for (int p = 0; p < trace.Parts.Count; p++)
            {
                var part = trace.Parts[p];
                if (!part.Retained || !obs.DryMasses.TryGetValue(part.Id, out var e)) continue;
                double consumed = factors[part.Id] * Enumerable.Range(0, Count).Sum(i => allocations[p, i] * baseline[i]);
                residual += e - consumed;
            }
            retained = Math.Min(retained, Math.Max(0.0, residual));
        }
        RetainedFixedMass = retained;
        StructuralFactors = new System.Collections.ObjectModel.ReadOnlyDictionary<uint, double>(factors);
        // Payload is taken to be part of the retained fixed mass, so it cannot be larger.
        if (currentPayload > retained + Numbers.MassTolerance(retained))
            throw new ArgumentException("Current payload exceeds retained fixed dry mass (" + retained.ToString("F3") + " kg).");
        startCoefficients = new double[Count, Count];
        dryCoefficients = new double[Count, Count];
        baselineDry = new double[Count];
        baselineCapacities = trace.Parts.Select(p => p.CapacityMass).ToArray();
        for (int t = 0; t < Count; t++)
        {
            var phase = trace.Phases[t];
            // Observed dry masses take precedence. Otherwise the nominal dry masses of the
            // attached parts are summed.
            baselineDry[t] = phase.DryMasses.Count > 0
                ? phase.DryMasses.Values.Sum()
                : trace.Parts.Where(p => phase.AttachedParts.Contains(p.Id)).Sum(p => p.DryMass);
            if (!Numbers.Finite(phase.StartMass) || !Numbers.Finite(phase.EndMass) || phase.StartMass <= 0.0 || phase.EndMass <= 0.0 || baseline[t] < -Numbers.MassTolerance(phase.StartMass))
                throw new ArgumentException("Invalid baseline phase masses.");
            if (!Numbers.Finite(phase.DeltaV) || phase.DeltaV < 0.0 || !Numbers.Finite(phase.ExhaustVelocity))
                throw new ArgumentException("Invalid baseline delta-v.");
            if (Math.Abs(phase.Consumption.Sum(c => c.Mass) - baseline[t]) > Numbers.MassTolerance(phase.StartMass))
                throw new ArgumentException("Resource trace does not reproduce phase " + (t + 1).ToString() + " mass loss.");
            if (phase.Consumption.Any(c => !Numbers.Finite(c.Mass) || c.Mass < 0.0 || !trace.Parts.Any(p => p.Id == c.PartId)))
                throw new ArgumentException("Invalid consumption trace.");
            // Only parts still attached in phase t add to row t. This is how staged-off tanks stop
            // counting.
            for (int i = 0; i < Count; i++)
                for (int p = 0; p < trace.Parts.Count; p++)
                    if (phase.AttachedParts.Contains(trace.Parts[p].Id))
                    {
                        double c = factors[trace.Parts[p].Id] * allocations[p, i];
                        dryCoefficients[t, i] += c;
                        // The allocation term is added only for i >= t, since propellant for the
                        // current and later phases is aboard at phase t's start while earlier
                        // phases' propellant is gone.
                        startCoefficients[t, i] += c + (i >= t ? allocations[p, i] : 0.0);
                    }
        }
        // Row 0 gives the launch-mass sensitivity to each phase's propellant.
        LaunchCoefficients = Array.AsReadOnly(Enumerable.Range(0, Count).Select(k => startCoefficients[0, k]).ToArray());
        DescribeFixedContributions();
        // The model must reproduce the traced total delta-v at the baseline vector and current
        // payload, or it is rejected.
        if (Math.Abs(Evaluate(baseline, currentPayload).DeltaV - trace.DeltaV) > Numbers.VelocityTolerance(trace.DeltaV))
            throw new ArgumentException("Baseline delta-v reconstruction failed.");
    }

    /// <summary>
    /// Edited parameters, when present, replace the derived defaults.
    /// </summary>
    public IReadOnlyList<StageParameters> DescribeStages()
        => explicitStages ?? defaultStages;

    /// <summary>
    /// Infers how much fixed (non-propellant-scaled) mass each stage contributes and how long it
    /// stays aboard. The results are the default StageParameters and fixedCarryCoefficients, and
    /// the method must run after the coefficient matrices exist.
    /// </summary>
    private void DescribeFixedContributions()
    {
        var phaseFixed = new double[Count];
        for (int t = 0; t < Count; t++)
        {
            // Fixed mass at phase t is the start mass with the payload and all propellant-scaled
            // terms removed.
            phaseFixed[t] = Trace.Phases[t].StartMass - CurrentPayload;
            for (int i = 0; i < Count; i++) phaseFixed[t] -= startCoefficients[t, i] * Baseline[i];
        }
        var stageFixed = new double[Count];
        fixedCarryCoefficients = new double[Count, Count];
        int lastBurn = -1;
        for (int t = 0; t < Count; t++)
        {
            if (Baseline[t] > 0.0) lastBurn = t;
            // Mass dropped after a coast phase that burns nothing is credited to the most recent
            // burning phase. Before any burn it stays with the coast phase itself.
            int beneficiary = Baseline[t] == 0.0 && lastBurn >= 0 ? lastBurn : t;
            // The drop in fixed mass between consecutive phases, clamped at zero. The last phase
            // counts all of its fixed mass as its drop.
            double decrease = Math.Max(0.0, phaseFixed[t] - (t + 1 < Count ? phaseFixed[t + 1] : 0.0));
            stageFixed[beneficiary] += decrease;
            // The dropped mass was aboard during every phase up to t, so each of those phases
            // records it for the beneficiary.
            for (int earlier = 0; earlier <= t; earlier++) fixedCarryCoefficients[earlier, beneficiary] += decrease;
        }
        // Normalizing turns the sums into fractions of each stage's fixed mass. Stages with no
        // fixed mass default to fully carried up to and including their own phase.
        for (int beneficiary = 0; beneficiary < Count; beneficiary++)
            for (int earlier = 0; earlier < Count; earlier++)
                fixedCarryCoefficients[earlier, beneficiary] = stageFixed[beneficiary] > 0.0
                    ? fixedCarryCoefficients[earlier, beneficiary] / stageFixed[beneficiary]
                    : earlier <= beneficiary ? 1.0 : 0.0;
        double total = stageFixed.Sum();
        // Rescales the stage totals so they add to the fixed mass at launch, since the zero clamp
        // above can make the sum differ.
        if (total > 0.0) for (int t = 0; t < Count; t++) stageFixed[t] *= Math.Max(0.0, phaseFixed[0]) / total;
        var stages = new StageParameters[Count];
        // Each stage's structural factor is its launch dry coefficient, clamped at zero.
        for (int t = 0; t < Count; t++)
            stages[t] = new StageParameters(Trace.Phases[t].KspStage, Trace.Phases[t].Thrust, Trace.Phases[t].Isp,
                stageFixed[t], Math.Max(0.0, dryCoefficients[0, t]), Baseline[t]);
        defaultStages = Array.AsReadOnly(stages);
    }

    public SequentialModel WithStageParameters(IReadOnlyList<StageParameters> stages)
        => new SequentialModel(this, stages);

    /// <summary>
    /// KspStage numbers are expected to fall over time. Phases are kept while their stage number is
    /// at least lastStage, and no later phase may return to such a number.
    /// </summary>
    public SequentialModel ThroughAscentStage(int lastStage)
    {
        if (lastStage < 0) throw new ArgumentException("Last ascent stage must be a nonnegative integer.");
        int count = Trace.Phases.TakeWhile(p => p.KspStage >= lastStage).Count();
        if (count == 0) throw new ArgumentException("Last ascent stage excludes every phase; select a stage number present in the ascent.");
        if (Trace.Phases.Skip(count).Any(p => p.KspStage >= lastStage))
            throw new ArgumentException("Ascent stages must form a chronological prefix of the simulation.");
        // The same instance is returned when nothing would be cut.
        return count == Count ? this : new SequentialModel(this, count);
    }

    /// <summary>
    /// Truncates the model to the first count phases. Propellant of the dropped phases is fixed at
    /// its baseline.
    /// </summary>
    private SequentialModel(SequentialModel source, int count)
    {
        CurrentPayload = source.CurrentPayload;
        RetainedFixedMass = source.RetainedFixedMass;
        StructuralFactors = source.StructuralFactors;
        Baseline = Array.AsReadOnly(source.Baseline.Take(count).ToArray());
        exhaustVelocities = source.exhaustVelocities.Take(count).ToArray();
        baselineCapacities = (double[])source.baselineCapacities.Clone();
        baselineDry = source.baselineDry.Take(count).ToArray();
        allocations = new double[source.Trace.Parts.Count, count];
        startCoefficients = new double[count, count];
        dryCoefficients = new double[count, count];
        for (int p = 0; p < source.Trace.Parts.Count; p++)
            for (int i = 0; i < count; i++) allocations[p, i] = source.allocations[p, i];
        for (int t = 0; t < count; t++)
        {
            for (int i = 0; i < count; i++)
            {
                startCoefficients[t, i] = source.startCoefficients[t, i];
                dryCoefficients[t, i] = source.dryCoefficients[t, i];
            }
            // Propellant still aboard at phase t for a dropped later phase is folded into
            // baselineDry, so it is carried as fixed mass.
            for (int i = count; i < source.Count; i++)
                baselineDry[t] += (source.startCoefficients[t, i] - source.dryCoefficients[t, i]) * source.Baseline[i];
        }
        LaunchCoefficients = Array.AsReadOnly(Enumerable.Range(0, count).Select(k => source.LaunchCoefficients[k]).ToArray());
        Trace = new VesselTrace(source.Trace.VesselName, source.Trace.Parts, source.Trace.Phases.Take(count));
        DescribeFixedContributions();
        // This call only validates the result, throwing if any kept phase becomes infeasible.
        Evaluate(Baseline, CurrentPayload);
    }

    /// <summary>
    /// Rebases the model on edited stage parameters. The new phase masses become the baseline,
    /// while allocations, carry fractions and default stages are shared with source.
    /// </summary>
    private SequentialModel(SequentialModel source, IReadOnlyList<StageParameters> edits)
    {
        if (edits.Count != source.Count) throw new ArgumentException("Stage parameter count does not match the captured phases.");
        foreach (var p in edits)
        {
            if (new[] { p.Thrust, p.Isp, p.FixedDryMass, p.StructuralFactor, p.FuelMass }.Any(v => !Numbers.Finite(v) || v < 0.0))
                throw new ArgumentException("Stage parameters must be finite nonnegative numbers.");
            if (p.FuelMass > 0.0 && (p.Isp <= 0.0 || p.Thrust <= 0.0))
                throw new ArgumentException("A phase consuming fuel needs positive vacuum thrust and Isp.");
        }
        CurrentPayload = source.CurrentPayload;
        allocations = source.allocations;
        StructuralFactors = source.StructuralFactors;
        explicitStages = Array.AsReadOnly(edits.ToArray());
        fixedCarryCoefficients = source.fixedCarryCoefficients;
        defaultStages = source.defaultStages;
        Baseline = Array.AsReadOnly(edits.Select(p => p.FuelMass).ToArray());
        int count = source.Count;
        exhaustVelocities = new double[count];
        startCoefficients = new double[count, count];
        dryCoefficients = new double[count, count];
        baselineDry = new double[count];
        baselineCapacities = (double[])source.baselineCapacities.Clone();
        var defaults = source.DescribeStages();
        var phases = new PhaseData[count];
        for (int t = 0; t < count; t++)
        {
            // The change in each stage's fixed mass is weighted by the fraction of that stage
            // still aboard during phase t.
            double extraFixed = Enumerable.Range(0, count).Sum(e => fixedCarryCoefficients[t, e] * (edits[e].FixedDryMass - defaults[e].FixedDryMass));
            double start = source.Trace.Phases[t].StartMass + extraFixed;
            double dryStart = source.baselineDry[t] + extraFixed;
            for (int i = 0; i < count; i++)
            {
                // Scales a structural-factor edit for phase t. For example, with a launch
                // coefficient of 0.1 and 0.05 at phase t, the ratio is 0.5, so raising the factor
                // from 0.1 to 0.12 adds 0.01. With no launch coefficient it falls back to the
                // attached allocation share, or to 1 through phase i.
                double dry = source.dryCoefficients[0, i] > 1e-12
                    ? source.dryCoefficients[t, i] / source.dryCoefficients[0, i]
                    : source.Baseline[i] > 0.0
                        ? Enumerable.Range(0, source.Trace.Parts.Count).Where(p => source.Trace.Phases[t].AttachedParts.Contains(source.Trace.Parts[p].Id)).Sum(p => allocations[p, i])
                        : t <= i ? 1.0 : 0.0;
                double penalty = source.startCoefficients[t, i] - source.dryCoefficients[t, i];
                // A phase with no captured fuel has no allocation, so new fuel in it is counted as
                // aboard for every phase up to its own.
                if (source.Baseline[i] == 0.0) penalty = t <= i ? 1.0 : 0.0;
                dryCoefficients[t, i] = source.dryCoefficients[t, i] + dry * (edits[i].StructuralFactor - defaults[i].StructuralFactor);
                startCoefficients[t, i] = penalty + dryCoefficients[t, i];
                // Swaps the old propellant contribution for the new one, so start is the edited
                // baseline start mass.
                start += startCoefficients[t, i] * edits[i].FuelMass - source.startCoefficients[t, i] * source.Baseline[i];
                dryStart += dryCoefficients[t, i] * edits[i].FuelMass - source.dryCoefficients[t, i] * source.Baseline[i];
            }
            double end = start - edits[t].FuelMass;
            if (!Numbers.Finite(start) || !Numbers.Finite(dryStart) || end <= 0.0 || dryStart < -Numbers.MassTolerance(start))
                throw new ArgumentException("Edited stage masses leave no positive end mass; revise dry mass, fuel, or payload.");
            // Exhaust velocity is scaled by the Isp ratio when both old values are positive.
            // Otherwise it is Isp times standard gravity, 9.80665.
            double ve = source.Trace.Phases[t].Isp > 0.0 && source.ExhaustVelocity(t) > 0.0
                ? source.ExhaustVelocity(t) * edits[t].Isp / source.Trace.Phases[t].Isp
                : 9.80665 * edits[t].Isp;
            exhaustVelocities[t] = ve;
            double dv = ve * Math.Log(start / end);
            // Burn time is propellant mass divided by mass flow, where mass flow is thrust over
            // exhaust velocity.
            double burn = edits[t].Thrust > 0.0 ? edits[t].FuelMass * ve / edits[t].Thrust : 0.0;
            var old = source.Trace.Phases[t];
            // Per-resource consumption is scaled in proportion to the new fuel, and is zeroed if
            // the old phase burned nothing.
            double scale = old.Propellant > 0.0 ? edits[t].FuelMass / old.Propellant : 0.0;
            phases[t] = new PhaseData(old.KspStage, old.OriginalIndex, start, end, dv, edits[t].Isp,
                edits[t].Thrust, burn, old.AttachedParts, old.EngineParts,
                old.Consumption.Select(c => new Consumption(c.PartId, c.ResourceId, c.Units * scale, c.Mass * scale)),
                null, old.PressureData);
            baselineDry[t] = dryStart;
        }
        for (int p = 0; p < baselineCapacities.Length; p++)
            for (int t = 0; t < count; t++) baselineCapacities[p] += allocations[p, t] * (Baseline[t] - source.Baseline[t]);
        Trace = new VesselTrace(source.Trace.VesselName, source.Trace.Parts, phases);
        // The retained mass shifts by the fixed-mass edits still aboard in the final phase,
        // floored at zero.
        RetainedFixedMass = Math.Max(0.0, source.RetainedFixedMass + Enumerable.Range(0, count).Sum(k => fixedCarryCoefficients[count - 1, k] * (edits[k].FixedDryMass - defaults[k].FixedDryMass)));
        LaunchCoefficients = Array.AsReadOnly(Enumerable.Range(0, count).Select(k => startCoefficients[0, k]).ToArray());
        var check = Evaluate(Baseline, CurrentPayload);
        // When no stage was changed, the rebuilt model must match source within tolerance, which
        // guards against drift in the round trip.
        if (Enumerable.Range(0, count).All(i => SameStage(edits[i], defaults[i])))
        {
            var original = source.Evaluate(source.Baseline, source.CurrentPayload);
            if (Math.Abs(check.LaunchMass - original.LaunchMass) > Numbers.MassTolerance(original.LaunchMass)
                || Math.Abs(check.DeltaV - original.DeltaV) > Numbers.VelocityTolerance(original.DeltaV)
                || Enumerable.Range(0, count).Any(i => Math.Abs(check.StartMasses[i] - original.StartMasses[i]) > Numbers.MassTolerance(original.StartMasses[i])
                    || Math.Abs(check.DryMasses[i] - original.DryMasses[i]) > Numbers.MassTolerance(original.StartMasses[i])))
                throw new ArgumentException("Unedited stage inputs do not reproduce captured masses and delta-v; refresh the vessel.");
        }
    }

    private static bool SameStage(StageParameters a, StageParameters b)
    {
        // Uses a relative tolerance of 1e-9 with a floor of 1, so 1000 and 1000.0000005 compare
        // equal while values near zero are compared absolutely.
        bool Same(double x, double y) => Math.Abs(x - y) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(x), Math.Abs(y)));
        return Same(a.FixedDryMass, b.FixedDryMass) && Same(a.StructuralFactor, b.StructuralFactor) && Same(a.FuelMass, b.FuelMass) && Same(a.Thrust, b.Thrust) && Same(a.Isp, b.Isp);
    }
    public double StartDerivative(int phase, int variable) => startCoefficients[phase, variable];
    public double ExhaustVelocity(int phase) => exhaustVelocities[phase];
    /// <summary>
    /// Linear in both arguments. Payload adds one kilogram per kilogram relative to CurrentPayload.
    /// </summary>
    public double LaunchMass(IReadOnlyList<double> x, double payload)
    {
        double mass = Trace.LaunchMass + payload - CurrentPayload;
        for (int i = 0; i < Count; i++) mass += LaunchCoefficients[i] * (x[i] - Baseline[i]);
        return mass;
    }

    /// <summary>
    /// Since LaunchMass has slope 1 in payload, the payload that hits totalMass is the gap left at
    /// zero payload. For example, 15000 − 12000 gives 3000.
    /// </summary>
    public double PayloadAtMass(IReadOnlyList<double> x, double totalMass)
        => totalMass - LaunchMass(x, 0.0);

    /// <summary>
    /// Throws on a wrong vector length, negative or nonfinite propellant, a nonpositive end mass,
    /// negative carried dry mass, or negative tank capacity.
    /// </summary>
    public Evaluation Evaluate(IReadOnlyList<double> x, double payload)
    {
        if (x.Count != Count || !Numbers.Finite(payload)) throw new ArgumentException("Invalid model vector.");
        var start = new double[Count]; var end = new double[Count]; var dry = new double[Count];
        var dv = new double[Count]; var derivative = new double[Count];
        for (int t = 0; t < Count; t++)
        {
            start[t] = Trace.Phases[t].StartMass + payload - CurrentPayload;
            dry[t] = baselineDry[t];
            // Payload is treated as dry mass carried through every phase.
            dry[t] += payload - CurrentPayload;
            for (int i = 0; i < Count; i++)
            {
                if (!Numbers.Finite(x[i]) || x[i] < 0.0) throw new ArgumentException("Negative or nonfinite propellant.");
                start[t] += startCoefficients[t, i] * (x[i] - Baseline[i]);
                dry[t] += dryCoefficients[t, i] * (x[i] - Baseline[i]);
            }
            end[t] = start[t] - x[t];
            if (end[t] <= 0.0 || !Numbers.Finite(start[t])) throw new ArgumentException("A phase has nonpositive end mass.");
            if (dry[t] < -Numbers.MassTolerance(start[t])) throw new ArgumentException("A phase has negative carried dry mass; revise the tank estimates or payload.");
            double ve = ExhaustVelocity(t);
            dv[t] = ve * Math.Log(start[t] / end[t]);
            // This is d(total delta-v)/dx[i]. For example, ve 3000, start 10000, end 6000 and a
            // coefficient of 1.1 for i = t give 3000 × (1.1/10000 − 0.1/6000) = 0.28 m/s per kg.
            for (int i = 0; i < Count; i++)
                derivative[i] += ve * (startCoefficients[t, i] / start[t]
                    - (startCoefficients[t, i] - (t == i ? 1.0 : 0.0)) / end[t]);
        }
        // Each tank's implied capacity must stay nonnegative under the new propellant vector.
        for (int p = 0; p < Trace.Parts.Count; p++)
        {
            double capacity = baselineCapacities[p];
            for (int i = 0; i < Count; i++) capacity += allocations[p, i] * (x[i] - Baseline[i]);
            if (capacity < -Numbers.MassTolerance(capacity)) throw new ArgumentException("A tank has negative capacity.");
        }
        return new Evaluation(LaunchMass(x, payload), payload, start, end, dry, dv, derivative);
    }

    /// <summary>
    /// Payload raises both start and end mass by one kilogram per kilogram, so each term is
    /// negative. For example, ve 3000, start 10000 and end 6000 give −0.2 m/s per kg.
    /// </summary>
    public double PayloadDeltaVDerivative(Evaluation evaluation)
    {
        double derivative = 0.0;
        for (int t = 0; t < Count; t++)
            derivative += ExhaustVelocity(t) * (1.0 / evaluation.StartMasses[t] - 1.0 / evaluation.EndMasses[t]);
        return derivative;
    }
}
