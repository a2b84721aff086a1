/*
 * Flies the sequential model to an 80 km orbit with OrbitOptimizer, in the atmospheric and airless
 * test environments. Outcomes are judged by status, margin, flight time, terminal residuals and
 * payload. Unreachable targets, absent pressure curves, a thrust-to-weight floor and cancellation
 * are also covered. One low-level open-loop check builds a Vehicle directly.
 */
using System;
using System.Linq;
using BetterRocket.Core;
using BetterRocket.Core.AscentInternal;
using Xunit;

namespace BetterRocket.Tests
{
    public class OrbitOptimizerTests
    {
        /// <summary>
        /// Targets 80 km for all three altitude arguments, at an inclination equal to the launch
        /// latitude's magnitude, the lowest the request accepts. It passes one zero per phase and
        /// defaults to a one-second time limit.
        /// </summary>
        static OrbitResult Reach(VesselTrace trace, AscentEnvironment environment, double seconds = 1)
        {
            var model = new SequentialModel(trace);
            return OrbitOptimizer.Optimize(new OrbitRequest(model, environment, new AscentSettings(), trace.LaunchMass, 80000, 80000, 80000,
                Math.Abs(environment.Latitude), new double[model.Count], timeLimit: TimeSpan.FromSeconds(seconds)));
        }

        /// <summary>
        /// Residual components 0, 1, 2 and 4 are bounded (10 for the first, .1 for the others), and
        /// component 3 is not checked. The margin may be slightly negative, down to -.1.
        /// </summary>
        static void AssertReached(OrbitResult result)
        {
            Assert.Equal(ResultStatus.Feasible, result.Optimization.Status);
            Assert.True(result.Margin >= -.1, "margin " + result.Margin);
            Assert.InRange(result.FlightTime, 60, 1000);
            Assert.Equal(5, result.TerminalResidual.Count);
            Assert.True(Math.Abs(result.TerminalResidual[0]) <= 10 && new[] { 1, 2, 4 }.All(i => Math.Abs(result.TerminalResidual[i]) <= .1));
            Assert.True(result.Optimization.Evaluation.Payload > 0);
        }

        [Fact]
        public void ATwoStageVesselReachesLowOrbitThroughAnAtmosphere()
        {
            var result = Reach(Traces.TwoStage(), Traces.Kerbin());
            AssertReached(result);
            // The whole atmospheric ascent must solve within one second of wall time.
            Assert.True(result.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void ATwoStageVesselReachesLowOrbitOfAnAirlessBody() => AssertReached(Reach(Traces.TwoStage(), Traces.Kerbin(false)));

        [Fact]
        public void FourPhasesGoThroughTheDenseQuadraticSolver()
        {
            // With four phases, the time limit is raised to five seconds.
            var four = Traces.Build(800, (1500, 10000, 1800, 300, 400000), (200, 1000, 300, 310, 200000), (100, 500, 100, 330, 100000), (400, 3600, 500, 345, 60000));
            AssertReached(Reach(four, Traces.Kerbin(), 5));
        }

        [Fact]
        public void TheOpenLoopClimbReportsItsLowestAltitudeFromThePad()
        {
            // A single phase with a 70 m pad altitude and no rotation.
            var vehicle = new Vehicle { mu = 3.5316e12, radius = 600000, rotation = 0, latitude = 0, inclination = 0, padAltitude = 70,
                phases = new[] { new Phase { mass = 20000, propellant = 16000, thrust = 400000, isp = 300 } } };
            // The climb's lowest point must be the pad itself, so the vehicle never sinks below
            // its start.
            Assert.Equal(70, OpenLoop.Prepare(vehicle, new OpenLoopSettings()).minimumAltitude, 3);
        }

        [Fact]
        public void AVesselShortOfDeltaVGetsNoSolution()
        {
            var weak = Traces.Build(800, (2000, 4000, 2200, 300, 300000), (400, 800, 500, 345, 60000));
            var result = Reach(weak, Traces.Kerbin());
            Assert.Equal(ResultStatus.NoFeasibleSolution, result.Optimization.Status);
            // With no solution there is no margin, so it is NaN rather than a number.
            Assert.True(double.IsNaN(result.Margin));
        }

        [Fact]
        public void RequestsThatCannotFlyAreRefused()
        {
            var model = new SequentialModel(Traces.TwoStage());
            var settings = new AscentSettings();
            // Below the launch latitude no direct launch plane exists.
            Assert.Throws<ArgumentException>(() => new OrbitRequest(model, Traces.Kerbin(), settings, 25500, 80000, 80000, 80000, 0, new double[2]));
            // Without engine pressure curves an atmospheric ascent cannot be flown.
            var bare = new VesselTrace("bare", model.Trace.Parts, model.Trace.Phases.Select(p => new PhaseData(p.KspStage, p.OriginalIndex, p.StartMass, p.EndMass,
                p.DeltaV, p.Isp, p.Thrust, p.Duration, p.AttachedParts, p.EngineParts, p.Consumption)));
            var missing = OrbitOptimizer.Optimize(new OrbitRequest(new SequentialModel(bare), Traces.Kerbin(), settings, 25500, 80000, 80000, 80000, .097, new double[2]));
            Assert.Equal(ResultStatus.InvalidInput, missing.Optimization.Status);
            // Requiring a thrust-to-weight of 2 is more than this vessel gives, so the request is
            // invalid rather than infeasible.
            var heavy = OrbitOptimizer.Optimize(new OrbitRequest(model, Traces.Kerbin(), new AscentSettings { MinimumTwr = 2 }, 25500, 80000, 80000, 80000, .097, new double[2]));
            Assert.Equal(ResultStatus.InvalidInput, heavy.Optimization.Status);
            var cancelled = OrbitOptimizer.Optimize(new OrbitRequest(model, Traces.Kerbin(), settings, 25500, 80000, 80000, 80000, .097, new double[2]), new System.Threading.CancellationToken(true));
            Assert.Equal(ResultStatus.Cancelled, cancelled.Optimization.Status);
        }
    }
}
