/*
 * Holds one captured vessel and runs the fuel flow simulation on it, returning a VesselTrace
 * labelled with the vessel's name and part data. Once disposed, it cannot simulate again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BetterRocket.Core;
using BetterRocket.MJ.FuelFlowSimulation;
using BetterRocket.MJ.FuelFlowSimulation.PartModules;

namespace BetterRocket
{
    /// <summary>
    /// Facade over the vendored fuel flow simulation.
    /// </summary>
    public sealed class CapturedVessel : IDisposable
    {
        SimVessel vessel;
        readonly string name;
        readonly PartData[] parts;
        /// <summary>
        /// This is the caller's dictionary, so Dispose clears it for them too.
        /// </summary>
        readonly Dictionary<SimModuleEngines, EngineCurveData> engineData;

        public CapturedVessel(string name, SimVessel vessel, IEnumerable<PartData> parts,
            Dictionary<SimModuleEngines, EngineCurveData> engineData)
        {
            this.name = name;
            this.vessel = vessel;
            // The parts are copied into an array, so later changes to the source do not reach
            // traces.
            this.parts = parts.ToArray();
            this.engineData = engineData;
        }

        public VesselTrace Simulate(CancellationToken token)
        {
            // A null vessel marks this object as disposed.
            if (vessel == null) throw new ObjectDisposedException(nameof(CapturedVessel));
            var simulation = new FuelFlowSimulation { Cancellation = token, EngineSnapshots = engineData };
            // Runs on the calling thread, and the token can stop it.
            simulation.RunSync(vessel);
            return new VesselTrace(name, parts, simulation.Trace);
        }

        public void Dispose()
        {
            vessel?.Dispose();
            vessel = null;
            // Dispose can run twice, because of the null check above.
            engineData.Clear();
        }
    }
}
