/*
 * Drives the game-facing layer against the example scene that Example.Example.Setup builds. The
 * tests capture an ascent environment from a launch site and its body. They turn the editor ship
 * into a simulated vessel trace that feeds the sequential model and both optimizers. They also map
 * localized diagnostic text back to its keys. Each test that reads the scene calls Setup first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BetterRocket.Core;
using BetterRocket.MJ.FuelFlowSimulation;
using Xunit;

namespace BetterRocket.Tests
{
    /// <summary>
    /// xUnit never runs tests of one named collection in parallel, and the first test rewrites the
    /// shared launch site, so these tests must not overlap.
    /// </summary>
    [Collection("Game")]
    public class ModTests
    {
        [Fact]
        public void TheEnvironmentIsCapturedFromTheLaunchSiteAndItsBody()
        {
            // Capture reads the global scene, so the scene must be built before any capture.
            Example.Example.Setup();
            var environment = AscentCapture.Capture();
            Assert.Equal("Kerbin", environment.BodyName);
            Assert.Equal(3.5316e12, environment.Mu);
            // Rotation is an angular rate: one turn of 2π radians over 21600 seconds, compared to
            // 12 decimal places.
            Assert.Equal(2 * Math.PI / 21600, environment.Rotation, 12);
            Assert.Equal(-.0972, environment.Latitude, 9);
            Assert.Equal(70, environment.PadAltitude, 6);
            Assert.True(environment.HasAtmosphere);
            // 1025 samples from the surface to the top of the atmosphere, linear in between.
            var home = FlightGlobals.GetHomeBody();
            // With 70000/1024 between samples, at = 100·spacing falls exactly on sample 100 and
            // must equal the body's own pressure. The point halfway to sample 101 must be the mean
            // of those two samples.
            double spacing = 70000.0 / 1024, at = 100 * spacing;
            Assert.Equal(home.GetPressureAtm(at), environment.PressureAtAltitude(at), 12);
            Assert.Equal((home.GetPressureAtm(at) + home.GetPressureAtm(at + spacing)) / 2, environment.PressureAtAltitude(at + spacing / 2), 12);
            // The top sample is exactly zero rather than an interpolated small value.
            Assert.Equal(0, environment.PressureAtAltitude(70000));

            // Capturing another body by name must give zero latitude and pad altitude. With no
            // atmosphere, pressure is zero even at the surface.
            var moon = AscentCapture.Capture("Mun");
            Assert.Equal(200000, moon.Radius);
            Assert.Equal(0, moon.Latitude);
            Assert.Equal(0, moon.PadAltitude);
            Assert.False(moon.HasAtmosphere);
            Assert.Equal(0, moon.PressureAtAltitude(0));
            // Capturing "Eeloo" in this scene must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => AscentCapture.Capture("Eeloo"));

            // A site with no place in the world takes the space centre's latitude at sea level.
            PSystemSetup.Instance.GetLaunchSite("LaunchPad").worldPos = null;
            // The -.5 must differ from the -.0972 read above, so the latitude comes from the
            // fallback and not from the pad.
            environment = AscentCapture.Capture("Kerbin");
            Assert.Equal(-.5, environment.Latitude);
            Assert.Equal(0, environment.PadAltitude);
        }

        [Fact]
        public void ASimulatedVesselFeedsTheModelAndTheOptimizers()
        {
            Example.Example.Setup();
            // FromShip also returns the engine modules by key. Each module becomes a pressure
            // curve built from its atmosphereCurve keys and values.
            var vessel = SimVessel.FromShip(EditorLogic.fetch.ship, out var modules);
            var curves = modules.ToDictionary(m => m.Key, m => new EngineCurveData("engine", new PerformanceCurve(m.Value.atmosphereCurve.keys, m.Value.atmosphereCurve.values)));
            // Resource mass is the sum of capacity × density. A part counts its dry mass as
            // scalable only when it holds resources, and the flag is set for parts whose
            // DecoupledInStage is negative.
            var parts = vessel.Parts.Select(p => new PartData(p.Id, "part" + p.Id, p.DryMass, p.Resources.Sum(r => r.Capacity * r.Density),
                p.Resources.Count > 0 ? p.DryMass : 0, p.DecoupledInStage < 0, "", p.Resources.Select(r => new ResourceData(r.Id, r.Name, r.Amount, r.Capacity, r.Density))));
            var captured = new CapturedVessel("Test", vessel, parts, curves);
            var trace = captured.Simulate(CancellationToken.None);

            // The lower engine burns in stage 2, the lower half drops in stage 1, the upper engine burns in stage 0.
            Assert.Equal(new[] { 2, 0 }, trace.Phases.Select(p => p.KspStage));
            // Mass trace: 16000 kg burns in stage 2 (25500→9500). Staging drops 4200 kg
            // (9500→5300). Stage 0 then burns 3600 kg (5300→1700).
            Assert.Equal(new[] { 25500.0, 5300 }, trace.Phases.Select(p => p.StartMass));
            Assert.Equal(new[] { 9500.0, 1700 }, trace.Phases.Select(p => p.EndMass), new Traces.Close(1e-6));
            // This is the rocket equation with a 300 s Isp over the first phase's mass ratio
            // 25500/9500.
            Assert.Equal(300 * Traces.G0 * Math.Log(25500 / 9500.0), trace.Phases[0].DeltaV, 6);
            Assert.Equal(117.68, trace.Phases[0].Duration, 2);
            // Part 3 is the only engine, and part 2 supplies all 3600 kg that the phase burns.
            Assert.Equal(new uint[] { 1, 2, 3 }, trace.Phases[1].AttachedParts);
            Assert.Equal(new uint[] { 3 }, trace.Phases[1].EngineParts);
            Assert.Equal(3600, trace.Phases[1].Consumption.Where(c => c.PartId == 2).Sum(c => c.Mass), 6);
            Assert.NotNull(trace.Phases[0].PressureData);

            var model = new SequentialModel(trace);
            Assert.Equal(ResultStatus.Feasible, Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.Payload, trace.LaunchMass, trace.DeltaV, 0)).Status);
            // The inclination .0972 equals the magnitude of the captured latitude -.0972. The
            // array holds one zero per phase.
            var orbit = OrbitOptimizer.Optimize(new OrbitRequest(model, AscentCapture.Capture(), new AscentSettings(), trace.LaunchMass, 80000, 80000, 80000, .0972, new double[2]));
            Assert.Equal(ResultStatus.Feasible, orbit.Optimization.Status);

            // The same vessel simulates the same way again; without a snapshot a phase has no pressure data.
            curves.Remove(curves.Keys.Single(e => e.Part.Id == 3));
            var again = captured.Simulate(CancellationToken.None);
            Assert.Equal(trace.DeltaV, again.DeltaV);
            Assert.Null(again.Phases[1].PressureData);
            // Here a pre-cancelled token throws, whereas Optimizer reports cancellation as a
            // status.
            Assert.Throws<OperationCanceledException>(() => captured.Simulate(new CancellationToken(true)));
            // Dispose must leave the test's curves dictionary empty, and any later simulation must
            // throw ObjectDisposedException.
            captured.Dispose();
            Assert.Empty(curves);
            Assert.Throws<ObjectDisposedException>(() => captured.Simulate(CancellationToken.None));
        }

        /// <summary>
        /// Maps keys to templates whose &lt;&lt;1&gt;&gt; marks the argument. Translate reverses
        /// this, turning displayed text back into a key and its arguments.
        /// </summary>
        static readonly DiagnosticCatalog Catalog = new DiagnosticCatalog(new Dictionary<string, string>
        {
            ["#BetterRocket_diag_sqp"] = "SQP stopped: <<1>>",
            ["#BetterRocket_diag_stopped"] = "SQP stopped: <<1>>. Returning the best validated candidate.",
            ["#BetterRocket_diag_search"] = "Mode C: no independently feasible solution found (<<1>>). This is not proof that the target is unreachable.",
            ["#BetterRocket_diag_restore"] = "initial ascent search failed: <<1>>",
            ["#Other_diag"] = "Optimization cancelled."
        });

        /// <summary>
        /// Renders key(arg1|arg2), so an assertion shows which template matched and what it
        /// captured.
        /// </summary>
        static string Format(string key, string[] arguments) => key + "(" + string.Join("|", arguments) + ")";

        [Fact]
        public void DiagnosticsAreTranslatedBackToTheirKeys()
        {
            // "SQP stopped: <<1>>" also matches this text, with the whole tail as its argument.
            // The expected result therefore requires the longer, more specific template to win.
            Assert.Equal("#BetterRocket_diag_stopped(bad input)", Catalog.Translate("SQP stopped: bad input. Returning the best validated candidate.", Format));
            // The captured argument is itself translated, which gives nested keys. The two leading
            // spaces are kept, and the trailing spaces are dropped.
            Assert.Equal("  #BetterRocket_diag_search(#BetterRocket_diag_restore(unconverged guidance))",
                Catalog.Translate("  Mode C: no independently feasible solution found (initial ascent search failed: unconverged guidance). This is not proof that the target is unreachable.  ", Format));
            Assert.Equal("#BetterRocket_diag_sqp(singular)", Catalog.Translate("SQP stopped: singular", Format));
            // Text matching the template under #Other_diag comes back unchanged, not as that key.
            Assert.Equal("Optimization cancelled.", Catalog.Translate("Optimization cancelled.", Format));
            Assert.Equal("", Catalog.Translate("", Format));
        }
    }
}
