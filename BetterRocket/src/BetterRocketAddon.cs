/*
 * Runs when the game calls Start. It captures the launch environment and the editor's ship, turns
 * the ship into a simulated vessel with per-part data and per-engine Isp curves, and simulates it
 * into a trace. One SequentialModel built from that trace is shared by all three optimizations and
 * by every stage table. Each result goes through the local Report function, which logs its status
 * and translated message, its payload and delta-v when it has an evaluation, and one line per
 * visible stage. An ArgumentException from any step ends the run with one translated log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BetterRocket.Core;
using BetterRocket.MJ.FuelFlowSimulation;
using KSP.Localization;
using UnityEngine;

namespace BetterRocket
{
    /// <summary>
    /// The mod's start in the editor: captures the launch environment and the ship, simulates the
    /// ship, and logs what Modes A, B and C find for it.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class BetterRocketAddon : MonoBehaviour
    {
        /// <summary>Altitude of the circular orbit that Mode C aims for, in metres.</summary>
        public double OrbitAltitude = 80000;

        public void Start()
        {
            var catalog = new DiagnosticCatalog(Localizer.Tags);
            // Declared before the try so that the catch can use it too; the catalog gets a
            // formatter that sends each key and its arguments to Localizer.Format.
            string Translate(string message) => catalog.Translate(message, (key, arguments) => Localizer.Format(key, arguments));
            try
            {
                var environment = AscentCapture.Capture();
                var ship = EditorLogic.fetch.ship;
                // The out map ties each simulated engine to the game module it came from, and the
                // pressure curves below are read from those modules.
                var vessel = SimVessel.FromShip(ship, out var modules);
                // A part holding what an engine burns, with no engine of its own, is a tank whose
                // whole dry mass scales with its capacity.
                var propellants = new HashSet<int>(ship.parts.SelectMany(p => p.engines).SelectMany(e => e.propellants).Select(p => p.id));
                var parts = ship.parts.Select(p =>
                {
                    // A tank is a part with no engine that holds any resource some engine on the
                    // ship burns. Only a tank passes its mass as the scaling dry mass; any other
                    // part passes 0. Capacity mass is maxAmount times density, summed over the
                    // part's resources.
                    bool tank = p.engines.Count == 0 && p.resources.Any(r => propellants.Contains(r.id));
                    return new PartData(p.persistentId, p.partName, p.mass, p.resources.Sum(r => r.maxAmount * r.density), tank ? p.mass : 0,
                        p.separatedInStage < 0, tank ? "Propellant tank: its dry mass scales with its capacity." : "Fixed dry mass.",
                        p.resources.Select(r => new ResourceData(r.id, r.resourceName, r.amount, r.maxAmount, r.density)));
                });
                var curves = modules.ToDictionary(m => m.Key, m => new EngineCurveData(ship.parts.First(p => p.persistentId == m.Key.Part.Id).partName,
                    new PerformanceCurve(m.Value.atmosphereCurve.keys, m.Value.atmosphereCurve.values, m.Value.atmosphereCurve.inTangents, m.Value.atmosphereCurve.outTangents)));
                VesselTrace trace;
                // The captured vessel is disposed right after Simulate returns, so the trace is
                // declared outside the using to outlive it.
                using (var captured = new CapturedVessel(ship.shipName, vessel, parts, curves))
                    trace = captured.Simulate(CancellationToken.None);
                var model = new SequentialModel(trace);
                // This table is used only to make the fixed-phase flags for Mode C.
                var table = new StageTable(model, 20);
                Debug.Log(string.Format(CultureInfo.InvariantCulture, "BetterRocket: {0}, {1:F1} kg, {2:F1} m/s in {3} phases", trace.VesselName, trace.LaunchMass, trace.DeltaV, model.Count));

                void Report(string mode, OptimizationResult result, string extra = "")
                {
                    Debug.Log("BetterRocket Mode " + mode + ": " + result.Status + ". " + Translate(result.Message));
                    if (result.Evaluation != null)
                        Debug.Log(string.Format(CultureInfo.InvariantCulture, "BetterRocket Mode {0}: payload {1:F1} kg, delta-v {2:F1} m/s{3}", mode, result.Evaluation.Payload, result.Evaluation.DeltaV, extra));
                    // A new table is built with each result. When its Optimized row is null, every
                    // stage is logged as not optimized.
                    var rows = new StageTable(model, 20, result);
                    foreach (int i in rows.VisiblePhaseIndices)
                        Debug.Log(string.Format(CultureInfo.InvariantCulture, "BetterRocket Mode {0}:   stage {1}: {2:F1} m/s now, {3}", mode, trace.Phases[i].KspStage, rows.Current.PhaseDeltaV[i],
                            rows.Optimized == null ? "not optimized" : rows.Optimized.PhaseDeltaV[i].ToString("F1", CultureInfo.InvariantCulture) + " m/s optimized"));
                }
                Report("A", Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.Payload, trace.LaunchMass, trace.DeltaV, 0)));
                Report("B", Optimizer.Optimize(new OptimizationRequest(model, OptimizationMode.DeltaV, trace.LaunchMass, 0, 0)));
                // OrbitAltitude fills all three altitude arguments and the latitude goes in as its
                // absolute value. The request also gets one zero per phase and fixed-phase flags
                // derived from all-null choices.
                var orbit = OrbitOptimizer.Optimize(new OrbitRequest(model, environment, new AscentSettings(), trace.LaunchMass, OrbitAltitude, OrbitAltitude, OrbitAltitude,
                    Math.Abs(environment.Latitude), new double[model.Count], table.FixedPhases(new bool?[model.Count])));
                // The margin and flight time are added only to the payload line, so they show only
                // when the orbit result has an evaluation.
                Report("C", orbit.Optimization, string.Format(CultureInfo.InvariantCulture, ", margin {0:F2} m/s, flight time {1:F0} s", orbit.Margin, orbit.FlightTime));
            }
            catch (ArgumentException e)
            {
                Debug.Log("BetterRocket: " + Translate(e.Message));
            }
        }
    }
}
