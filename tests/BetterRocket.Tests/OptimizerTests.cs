/*
 * Runs Optimizer.Optimize on a shared model of the two-stage fixture. Mode A (Payload) holds
 * launch mass and a target delta-v and maximises payload. Mode B (DeltaV) holds payload and
 * maximises delta-v. Successful results are checked by evaluating the returned propellant again.
 * Bad requests, cancellation and a time limit must come back as statuses or flags, not exceptions.
 */
using System;
using System.Linq;
using System.Threading;
using BetterRocket.Core;
using Xunit;

namespace BetterRocket.Tests
{
    public class OptimizerTests
    {
        static readonly SequentialModel Model = new SequentialModel(Traces.TwoStage());

        [Fact]
        public void ModeAFindsMorePayloadThanTheBaselineAtTheTargetDeltaV()
        {
            double mass = Model.Trace.LaunchMass, deltaV = Model.Trace.DeltaV;
            var result = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.Payload, mass, deltaV, 0));
            Assert.Equal(ResultStatus.Feasible, result.Status);
            // Re-evaluating the returned propellant must give the requested launch mass. Delta-v
            // may fall short only by VelocityTolerance.
            var check = Model.Evaluate(result.Propellant, result.Evaluation.Payload);
            Assert.Equal(mass, check.LaunchMass, 3);
            Assert.True(check.DeltaV >= deltaV - Numbers.VelocityTolerance(deltaV));
            // At the same launch mass, the redistributed propellant must carry over 100 kg more
            // than the baseline allocation.
            Assert.True(result.Evaluation.Payload > Model.PayloadAtMass(Model.Baseline, mass) + 100, "payload " + result.Evaluation.Payload);
        }

        [Fact]
        public void ModeBFindsMoreDeltaVThanTheBaselineForAFixedPayload()
        {
            var result = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, Model.Trace.LaunchMass, 0, 0));
            Assert.Equal(ResultStatus.Feasible, result.Status);
            Assert.Equal(0, result.Evaluation.Payload, 3);
            Assert.Equal(Model.Trace.LaunchMass, Model.Evaluate(result.Propellant, 0).LaunchMass, 3);
            Assert.True(result.Evaluation.DeltaV > Model.Trace.DeltaV + 100, "delta-v " + result.Evaluation.DeltaV);
        }

        [Fact]
        public void ModeBWithAllPhasesFixedChecksTheFixedAllocationOnly()
        {
            // With every phase fixed, nothing is searched and the baseline allocation is returned.
            var fixedPhases = new[] { true, true };
            var result = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, Model.Trace.LaunchMass, 0, 0, fixedPhases: fixedPhases));
            Assert.Equal(ResultStatus.Feasible, result.Status);
            Assert.Equal(Model.Baseline, result.Propellant);
            // Holding payload at zero and the allocation fixed, 500 kg of extra launch mass cannot
            // be reached.
            var heavier = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, Model.Trace.LaunchMass + 500, 0, 0, fixedPhases: fixedPhases));
            Assert.Equal(ResultStatus.NoFeasibleSolution, heavier.Status);
        }

        [Fact]
        public void ModeAReportsNoSolutionForAnUnreachableDeltaV()
        {
            // Twenty km/s is far beyond this vessel, and a failed result carries no evaluation.
            var result = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.Payload, Model.Trace.LaunchMass, 20000, 0));
            Assert.Equal(ResultStatus.NoFeasibleSolution, result.Status);
            Assert.Null(result.Evaluation);
        }

        [Fact]
        public void BadRequestsAreInvalidInputAndACancelledTokenIsCancelled()
        {
            double mass = Model.Trace.LaunchMass;
            // Four refused requests follow: negative launch mass, a fixed-phase list of the wrong
            // length, Orbit mode through this entry point, and a 1000 kg launch mass for this
            // vessel.
            Assert.Equal(ResultStatus.InvalidInput, Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.Payload, -1, 1000, 0)).Status);
            Assert.Equal(ResultStatus.InvalidInput, Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, mass, 0, 0, fixedPhases: new[] { false })).Status);
            Assert.Equal(ResultStatus.InvalidInput, Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.Orbit, mass, 0, 0)).Status);
            Assert.Equal(ResultStatus.InvalidInput, Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, 1000, 0, 0)).Status);
            var cancelled = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, mass, 0, 0), new CancellationToken(true));
            Assert.Equal(ResultStatus.Cancelled, cancelled.Status);
        }

        [Fact]
        public void AnExpiredTimeLimitStopsTheSearch()
        {
            // A one-tick limit expires at once, so the result is timed out and unconverged.
            var result = Optimizer.Optimize(new OptimizationRequest(Model, OptimizationMode.DeltaV, Model.Trace.LaunchMass, 0, 0, timeLimit: TimeSpan.FromTicks(1)));
            Assert.True(result.TimedOut);
            Assert.False(result.Converged);
        }
    }
}
