using System;
using System.Collections.Generic;
using System.Linq;
using BetterRocket.Core;

namespace BetterRocket.Tests
{
    /// <summary>Hand-made vessel traces: a probe on top of stacked stages, each a tank and an engine.</summary>
    internal static class Traces
    {
        public const double G0 = 9.80665;

        /// <summary>
        /// Stages are listed from the bottom. Lower stages are dropped after their burn; the top
        /// one stays with the probe. Each burn empties its own tank.
        /// </summary>
        public static VesselTrace Build(double probe, params (double tank, double fuel, double engine, double isp, double thrust)[] stages)
        {
            var parts = new List<PartData> { new PartData(1, "probe", probe, 0, 0, true, "fixed") };
            int n = stages.Length;
            for (int s = 0; s < n; s++)
            {
                bool top = s == n - 1;
                parts.Add(new PartData((uint)(10 + s), "tank" + s, stages[s].tank, stages[s].fuel, stages[s].tank, top, "scalable tank",
                    new[] { new ResourceData(1, "LiquidFuel", stages[s].fuel / 5, stages[s].fuel / 5, 5) }));
                parts.Add(new PartData((uint)(20 + s), "engine" + s, stages[s].engine, 0, 0, top, "fixed engine"));
            }
            var phases = new List<PhaseData>();
            for (int s = 0; s < n; s++)
            {
                uint[] attached = parts.Where(p => p.Id == 1 || p.Id % 10 >= s).Select(p => p.Id).ToArray();
                double start = parts.Where(p => attached.Contains(p.Id)).Sum(p => p.DryMass + p.CapacityMass), end = start - stages[s].fuel;
                var curve = new EngineCurveData("engine" + s, new PerformanceCurve(new double[] { 0, 1 }, new[] { stages[s].isp, stages[s].isp * (s == 0 ? .88 : .4) }));
                phases.Add(new PhaseData(n - 1 - s, s, start, end, stages[s].isp * G0 * Math.Log(start / end), stages[s].isp, stages[s].thrust,
                    stages[s].fuel * stages[s].isp * G0 / stages[s].thrust, attached, new[] { (uint)(20 + s) },
                    new[] { new Consumption((uint)(10 + s), 1, stages[s].fuel / 5, stages[s].fuel) }, null,
                    new PhasePressureData(new[] { new PressureEngine(curve, 0, 0, stages[s].thrust, 1) })));
            }
            return new VesselTrace("test", parts, phases);
        }

        /// <summary>25.5 t and about 6.75 km/s: enough for an 80 km orbit of a Kerbin-like body.</summary>
        public static VesselTrace TwoStage() => Build(800, (2000, 16000, 2200, 300, 400000), (400, 3600, 500, 345, 60000));

        public static AscentEnvironment Kerbin(bool atmosphere = true)
        {
            double[] altitudes = atmosphere ? Enumerable.Range(0, 1025).Select(i => 70000.0 * i / 1024).ToArray() : null;
            return new AscentEnvironment("Kerbin", 3.5316e12, 600000, 2 * Math.PI / 21549.425, atmosphere ? -.097 : 0, atmosphere ? 70 : 0,
                altitudes, altitudes?.Select(h => h >= 70000 ? 0 : Math.Exp(-h / 5600)));
        }

        /// <summary>Compares numbers to within a tolerance.</summary>
        public sealed class Close : IEqualityComparer<double>
        {
            readonly double tolerance;
            public Close(double tolerance) { this.tolerance = tolerance; }
            public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;
            public int GetHashCode(double value) => 0;
        }
    }
}
