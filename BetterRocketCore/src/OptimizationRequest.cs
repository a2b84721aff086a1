/*
 * Carries the solver's input and output as immutable objects. The request holds the model, mode,
 * mass and delta-v targets, limits and optional per-phase fixed flags, with the time limit
 * defaulting to five seconds. The result holds the status, message, per-phase propellant,
 * evaluation, convergence and timeout flags, the evaluation count and the residuals. Both copy
 * incoming sequences into read-only arrays, so later edits to the caller's collections do not show
 * through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterRocket.Core
{

    /// <summary>Immutable input for the solver.</summary>
    public sealed class OptimizationRequest
    {
        public OptimizationRequest(SequentialModel model, OptimizationMode mode, double targetMass, double targetDeltaV,
            double fixedPayload, double phaseCutoff = 20, int maxIterations = 500, TimeSpan? timeLimit = null, IEnumerable<bool> fixedPhases = null)
        {
            Model = model; Mode = mode; TargetMass = targetMass; TargetDeltaV = targetDeltaV; FixedPayload = fixedPayload;
            PhaseCutoff = phaseCutoff; MaxIterations = maxIterations; TimeLimit = timeLimit ?? TimeSpan.FromSeconds(5);
            // ToArray snapshots the flags; a null argument stays null rather than becoming an
            // empty list, so readers must handle both.
            FixedPhases = fixedPhases == null ? null : Array.AsReadOnly(fixedPhases.ToArray());
        }
        public SequentialModel Model { get; }
        public OptimizationMode Mode { get; }
        public double TargetMass { get; }
        public double TargetDeltaV { get; }
        public double FixedPayload { get; }
        public double PhaseCutoff { get; }
        public int MaxIterations { get; }
        public TimeSpan TimeLimit { get; }
        public IReadOnlyList<bool> FixedPhases { get; }
    }

    /// <summary>A structured result that keeps computational failures separate from ordinary no-solution cases.</summary>
    public sealed class OptimizationResult
    {
        /// <summary>
        /// Status separates InvalidInput and Cancelled from NoFeasibleSolution; Evaluation and Propellant
        /// may be null when there is no solution.
        /// </summary>
        internal OptimizationResult(ResultStatus status, string message, double[] propellant = null,
            Evaluation evaluation = null, bool converged = false, bool timedOut = false, int evaluations = 0,
            double massResidual = 0, double deltaVResidual = 0)
        {
            // The array is cloned because Array.AsReadOnly wraps without copying, and a caller
            // still holding the original could otherwise change the stored propellant.
            Status = status; Message = message; Propellant = propellant == null ? null : Array.AsReadOnly((double[])propellant.Clone());
            Evaluation = evaluation; Converged = converged; TimedOut = timedOut; Evaluations = evaluations;
            MassResidual = massResidual; DeltaVResidual = deltaVResidual;
        }
        public ResultStatus Status { get; }
        public string Message { get; }
        public IReadOnlyList<double> Propellant { get; }
        public Evaluation Evaluation { get; }
        public bool Converged { get; }
        public bool TimedOut { get; }
        public int Evaluations { get; }
        public double MassResidual { get; }
        public double DeltaVResidual { get; }
    }
}
