/*
 * Checks SequentialModel, StageTable and OptimizationHistory against the two-stage fixture and a
 * few traces from Traces.Build. At its baseline propellant, the model must reproduce the trace.
 * Edited stage parameters and tank overrides must change launch mass and per-phase delta-v by the
 * rocket equation. Inconsistent input must throw ArgumentException. The table and history tests
 * check how optimizer results are matched back onto visible or repeated phases. The static Trace
 * is shared, and each test builds its own model from it.
 */
using System;
using System.Linq;
using BetterRocket.Core;
using Xunit;

namespace BetterRocket.Tests
{
    public class ModelTests
    {
        static readonly VesselTrace Trace = Traces.TwoStage();

        [Fact]
        public void TheModelReproducesTheTraceAndDescribesItsStages()
        {
            var model = new SequentialModel(Trace);
            var evaluation = model.Evaluate(model.Baseline, 0);
            Assert.Equal(Trace.LaunchMass, evaluation.LaunchMass, 6);
            Assert.Equal(Trace.Phases.Select(p => p.DeltaV), evaluation.PhaseDeltaV, new Traces.Close(1e-6));
            // The probe and the engine of the top stage stay; its tank is all scalable structure.
            Assert.Equal(1300, model.RetainedFixedMass, 6);
            var stages = model.DescribeStages();
            // Stage numbers come out in phase order, lower stage first.
            Assert.Equal(new[] { 1, 0 }, stages.Select(s => s.StageNumber));
            // Structural factor is tank dry mass per unit of fuel: 2000/16000 = .125 for the lower
            // stage.
            Assert.Equal(2000.0 / 16000, stages[0].StructuralFactor, 9);
            Assert.Equal(Trace.LaunchMass, stages.Sum(s => s.WetMass), 6);
        }

        [Fact]
        public void EditedStagesFollowTheRocketEquationAndUneditedOnesReproduceTheTrace()
        {
            var model = new SequentialModel(Trace);
            var stages = model.DescribeStages();
            // Passing the unchanged description back must reproduce the trace's delta-v.
            var same = model.WithStageParameters(stages).Evaluate(model.Baseline, 0);
            Assert.Equal(Trace.DeltaV, same.DeltaV, 6);
            var upper = stages[1];
            var edited = model.WithStageParameters(new[] { stages[0], new StageParameters(upper.StageNumber, upper.Thrust, upper.Isp, upper.FixedDryMass + 100, upper.StructuralFactor, upper.FuelMass + 1000) });
            var evaluation = edited.Evaluate(edited.Baseline, 0);
            // Fuel added to a stage brings tank mass in proportion to its structural factor, plus
            // the extra fixed dry mass: added = 100 + 1000·(1 + factor).
            double added = 100 + 1000 * (1 + upper.StructuralFactor);
            Assert.Equal(Trace.LaunchMass + added, evaluation.LaunchMass, 6);
            double start = Trace.Phases[1].StartMass + added;
            // The upper phase is checked as a 4600 kg burn at 345 s Isp from a start mass raised
            // by the added mass. The lower phase is checked as a 16000 kg burn at 300 s Isp from
            // the raised launch mass.
            Assert.Equal(345 * Traces.G0 * Math.Log(start / (start - 4600)), evaluation.PhaseDeltaV[1], 6);
            Assert.Equal(300 * Traces.G0 * Math.Log((Trace.LaunchMass + added) / (Trace.LaunchMass + added - 16000)), evaluation.PhaseDeltaV[0], 6);
            Assert.Equal(model.RetainedFixedMass + 100, edited.RetainedFixedMass, 6);
            // A list with fewer stages than the model is refused.
            Assert.Throws<ArgumentException>(() => model.WithStageParameters(stages.Take(1).ToArray()));
            // A replacement that keeps the stage number but has zero thrust and other changed
            // values is refused too.
            Assert.Throws<ArgumentException>(() => model.WithStageParameters(new[] { stages[0], new StageParameters(0, 0, 345, 1300, .1, 3600) }));
        }

        [Fact]
        public void TheAscentPrefixCarriesTheLaterFuelAsDeadWeight()
        {
            var model = new SequentialModel(Trace);
            // Cutting after the first ascent stage keeps one phase. Its dry mass equals the
            // trace's end mass for that phase, so the upper stage, fuel and all, rides as fixed
            // weight.
            var prefix = model.ThroughAscentStage(1);
            Assert.Equal(1, prefix.Count);
            Assert.Equal(Trace.Phases[0].DeltaV, prefix.Evaluate(prefix.Baseline, 0).DeltaV, 6);
            Assert.Equal(Trace.Phases[0].EndMass, prefix.Evaluate(prefix.Baseline, 0).DryMasses[0], 6);
            // A cut at 0 returns the same model instance. Cuts at 2 and -1 fall outside the two
            // stages and throw.
            Assert.Same(model, model.ThroughAscentStage(0));
            Assert.Throws<ArgumentException>(() => model.ThroughAscentStage(2));
            Assert.Throws<ArgumentException>(() => model.ThroughAscentStage(-1));
        }

        [Fact]
        public void ATankOverrideFixesPartOfItsDryMass()
        {
            // Fixing 1000 kg of part 10's dry mass leaves 1000 of its 2000 kg scaling with fuel:
            // the factor drops from .125 to .0625.
            var model = new SequentialModel(Trace, 0, new[] { new TankOverride(10, 1000) });
            Assert.Equal(1000.0 / 16000, model.StructuralFactors[10], 9);
            Assert.Equal(2000.0 / 16000, new SequentialModel(Trace).StructuralFactors[10], 9);
            // Half the lower tank no longer grows with its fuel.
            Assert.Equal(1 + 1000.0 / 16000, model.LaunchCoefficients[0], 9);
            // Fixing 3000 kg is more than the 2000 kg that scales by default, so it is refused.
            Assert.Throws<ArgumentException>(() => new SequentialModel(Trace, 0, new[] { new TankOverride(10, 3000) }));
        }

        [Fact]
        public void InconsistentTracesAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new SequentialModel(new VesselTrace("empty", Trace.Parts, new PhaseData[0])));
            // For this trace, a second constructor argument of 2000 is refused.
            Assert.Throws<ArgumentException>(() => new SequentialModel(Trace, 2000));
            // Part 10 is shrunk to 8000 kg of resource mass, below the 16000 kg its structural
            // factor is measured against.
            var small = Trace.Parts.Select(p => p.Id == 10 ? new PartData(10, p.Name, p.DryMass, 8000, p.EstimatedScalableMass, false, "", p.Resources) : p);
            Assert.Throws<ArgumentException>(() => new SequentialModel(new VesselTrace("stale", small, Trace.Phases)));
            // Reversing the phases makes the mass grow from one phase to the next.
            var grown = Trace.Phases.Reverse();
            Assert.Throws<ArgumentException>(() => new SequentialModel(new VesselTrace("grown", Trace.Parts, grown)));
            // Negative propellant is refused at evaluation, not only at construction.
            Assert.Throws<ArgumentException>(() => new SequentialModel(Trace).Evaluate(new[] { 16000.0, -1 }, 0));
        }

        [Fact]
        public void TheStageTableHidesSmallPhasesAndShowsAnOptimizedRowOnlyForAFeasibleResult()
        {
            // The middle phase has a tiny burn, so with a threshold of 20 the table hides it.
            // Visible indices are listed from the last phase to the first.
            var trace = Traces.Build(800, (2000, 16000, 2200, 300, 400000), (50, 10, 50, 300, 1000), (400, 3600, 500, 345, 60000));
            var model = new SequentialModel(trace);
            var table = new StageTable(model, 20);
            Assert.Equal(new[] { false, true, false }, table.HiddenPhases);
            Assert.Equal(new[] { 2, 0 }, table.VisiblePhaseIndices);
            // Displayed delta-v sums only the visible phases, here 0 and 2.
            Assert.Equal(trace.Phases[0].DeltaV + trace.Phases[2].DeltaV, table.CurrentDisplayedDeltaV, 6);
            Assert.Null(table.OptimizedDisplayedDeltaV);
            // A hidden phase is always fixed, even when the caller passes false. A null choice
            // becomes false.
            Assert.Equal(new[] { true, true, false }, table.FixedPhases(new bool?[] { true, false, null }));
            Assert.Throws<ArgumentException>(() => table.FixedPhases(new bool?[2]));
            Assert.Equal(new[] { false, false, false }, new StageTable(model, 0).HiddenPhases);
            Assert.Throws<ArgumentException>(() => new StageTable(model, -1));

            // Fixing phases through the table keeps the hidden phase's allocation out of the
            // search.
            var feasible = Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.DeltaV, trace.LaunchMass, 0, 0, fixedPhases: table.FixedPhases(new bool?[3])));
            var optimized = new StageTable(model, 20, feasible);
            Assert.Equal(feasible.Evaluation.PhaseDeltaV[0] + feasible.Evaluation.PhaseDeltaV[2], optimized.OptimizedDisplayedDeltaV.Value, 6);
            // A launch mass of -1 cannot give a feasible result, so the table has no optimized
            // row.
            var failed = Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.DeltaV, -1, 0, 0));
            Assert.Null(new StageTable(model, 20, failed).Optimized);
        }

        [Fact]
        public void TheHistoryMatchesPhasesByStageAndOccurrenceAndKeepsItsLastFeasibleResult()
        {
            // The history pairs a remembered trace with its result. It later looks up phases of a
            // possibly changed trace by KSP stage and by occurrence within that stage.
            var model = new SequentialModel(Trace);
            var history = new OptimizationHistory();
            var feasible = Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.DeltaV, Trace.LaunchMass, 0, 0));
            history.Remember(Trace, feasible);
            Assert.True(history.IsCurrent);
            // The lower stage now burns in two phases and the upper stage follows them.
            var current = new[] { Trace.Phases[0], Trace.Phases[0], Trace.Phases[1] };
            // The first of the two stage-2 phases matches the remembered phase 0.
            Assert.Equal(feasible.Evaluation.StartMasses[0], history.StartMass(current, 0));
            // The second occurrence of stage 2 has no counterpart in the remembered trace, so it
            // gets no value.
            Assert.Null(history.DeltaV(current, 1));
            Assert.Equal(feasible.Evaluation.PhaseDeltaV[1], history.DeltaV(current, 2));
            // A sum that includes the unmatched phase is withheld entirely rather than partly
            // summed.
            Assert.Null(history.DisplayedDeltaV(current, new[] { 2, 1, 0 }));
            Assert.Equal(feasible.Evaluation.DeltaV, history.DisplayedDeltaV(current, new[] { 2, 0 }).Value, 6);

            // After Invalidate, a failed result leaves the history stale but keeps the last
            // feasible evaluation.
            history.Invalidate();
            history.Remember(Trace, Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.DeltaV, -1, 0, 0)));
            Assert.False(history.IsCurrent);
            Assert.Same(feasible.Evaluation, history.Evaluation);
            var other = new SequentialModel(Traces.Build(800, (400, 3600, 500, 345, 60000)));
            // A result from the two-phase trace cannot be remembered against a one-phase trace.
            Assert.Throws<ArgumentException>(() => history.Remember(other.Trace, feasible));
        }
    }
}
