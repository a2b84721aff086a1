/*
 * Stage mass arithmetic and a comparison table of the current and optimized evaluations for each
 * phase. Phases whose current delta-v falls below a cutoff are hidden and left out of the
 * displayed totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterRocket.Core {
    public sealed class StageParameters {
        public int StageNumber { get; }
        public double Thrust { get; }
        public double Isp { get; }
        public double FixedDryMass { get; }
        public double StructuralFactor { get; }
        public double FuelMass { get; }
        public double WetMass => WetMassAt(FuelMass);

        /// <summary>
        /// Tank structure grows with fuel; e.g. fixed 500, factor 0.1 and fuel 2000 give
        /// 500+1.1*2000=2700.
        /// </summary>
        public double WetMassAt(double fuel) => FixedDryMass + (1.0 + StructuralFactor) * fuel;

        public StageParameters(int stageNumber, double thrust, double isp,
                               double fixedDryMass, double structuralFactor, double fuelMass) {
            StageNumber = stageNumber;
            Thrust = thrust;
            Isp = isp;
            FixedDryMass = fixedDryMass;
            StructuralFactor = structuralFactor;
            FuelMass = fuelMass;
        }
    }

    public sealed class StageTable {
        public Evaluation Current { get; }
        public Evaluation Optimized { get; }
        public IReadOnlyList<bool> HiddenPhases { get; }
        public IReadOnlyList<int> VisiblePhaseIndices { get; }
        public double CurrentDisplayedDeltaV => VisiblePhaseIndices.Sum(i => Current.PhaseDeltaV[i]);
        public double? OptimizedDisplayedDeltaV =>
            Optimized == null ? (double?)null
            : VisiblePhaseIndices.Sum(i => Optimized.PhaseDeltaV[i]);

        public StageTable(SequentialModel model, double cutoff, OptimizationResult result = null) {
            if (!Numbers.Finite(cutoff) || cutoff < 0)
                throw new ArgumentException("Phase cutoff must be finite and nonnegative.");
            // The current evaluation uses the model's baseline and current payload and decides
            // which phases are hidden.
            Current = model.Evaluate(model.Baseline, model.CurrentPayload);
            HiddenPhases = Array.AsReadOnly(
                Current.PhaseDeltaV.Select(dv => dv < cutoff).ToArray());
            // Visible indices run from the highest phase index down, and later sums use only them.
            VisiblePhaseIndices = Array.AsReadOnly(
                Enumerable.Range(0, model.Count).Reverse()
                    .Where(i => !HiddenPhases[i]).ToArray());
            // An optimized evaluation exists only for a feasible result with both propellant and
            // evaluation set; otherwise Optimized and its displayed delta-v stay null.
            if (result != null && result.Status == ResultStatus.Feasible
                && result.Propellant != null && result.Evaluation != null) {
                Optimized = model.Evaluate(result.Propellant, result.Evaluation.Payload);
            }
        }

        /// <summary>
        /// Hidden phases are always fixed; a visible phase is fixed only when its selection is
        /// true, so null and false leave it free.
        /// </summary>
        public IReadOnlyList<bool> FixedPhases(IReadOnlyList<bool?> selections) {
            if (selections.Count != HiddenPhases.Count)
                throw new ArgumentException("Phase selections do not match the model.");
            return Array.AsReadOnly(
                Enumerable.Range(0, selections.Count)
                    .Select(i => HiddenPhases[i] || selections[i] == true).ToArray());
        }
    }
}
