/*
 * Keeps the evaluation of the last feasible result and records which position each phase held in
 * the trace that produced it. Each phase is keyed by its KSP stage number plus how many earlier
 * phases shared that stage. When the phase list is later rebuilt, per-phase start mass and delta-v
 * can still be read for phases whose key still resolves. Remember must have stored a feasible
 * result before any lookup returns a value. Invalidate only clears IsCurrent, so the old numbers
 * stay readable as stale values.
 */
using System;
using System.Collections.Generic;

namespace BetterRocket.Core
{
    /// <summary>Results retained after the plan structure changes.</summary>
    public sealed class OptimizationHistory
    {
        /// <summary>
        /// Maps a (stage, occurrence) pair to that phase's index in the remembered trace and its
        /// Evaluation lists.
        /// </summary>
        readonly Dictionary<Tuple<int, int>, int> phases = new Dictionary<Tuple<int, int>, int>();
        public Evaluation Evaluation { get; private set; }
        public bool IsCurrent { get; private set; }
        public void Invalidate() { IsCurrent = false; }
        public void Remember(VesselTrace trace, OptimizationResult result)
        {
            // Results that are not feasible leave the previous mapping, Evaluation and IsCurrent
            // untouched.
            if (result.Status != ResultStatus.Feasible || result.Evaluation == null) return;
            if (result.Evaluation.StartMasses.Count != trace.Phases.Count) throw new ArgumentException("Result does not match its source phases.");
            // Clearing first keeps keys from an older trace from matching.
            phases.Clear(); var seen = new Dictionary<int, int>();
            for (int i = 0; i < trace.Phases.Count; i++)
            {
                // TryGetValue leaves occurrence at 0 for a stage not yet seen; stages [3, 2, 2]
                // become keys (3,0), (2,0), (2,1) for indices 0, 1, 2, so Add never sees a
                // duplicate.
                int stage = trace.Phases[i].KspStage, occurrence; seen.TryGetValue(stage, out occurrence);
                phases.Add(Tuple.Create(stage, occurrence), i); seen[stage] = occurrence + 1;
            }
            Evaluation = result.Evaluation; IsCurrent = true;
        }
        int? Match(IReadOnlyList<PhaseData> current, int index)
        {
            if (Evaluation == null) return null;
            int stage = current[index].KspStage, occurrence = 0;
            // Rebuilds the same key from the current list by counting earlier phases with this
            // stage, so inserting a same-stage phase ahead of it shifts the match.
            for (int j = 0; j < index; j++) if (current[j].KspStage == stage) occurrence++;
            int old;
            return phases.TryGetValue(Tuple.Create(stage, occurrence), out old) ? (int?)old : null;
        }
        public double? StartMass(IReadOnlyList<PhaseData> current, int index)
        {
            int? old = Match(current, index); return old.HasValue ? (double?)Evaluation.StartMasses[old.Value] : null;
        }
        public double? DeltaV(IReadOnlyList<PhaseData> current, int index)
        {
            int? old = Match(current, index); return old.HasValue ? (double?)Evaluation.PhaseDeltaV[old.Value] : null;
        }
        public double? DisplayedDeltaV(IReadOnlyList<PhaseData> current, IEnumerable<int> visible)
        {
            if (Evaluation == null) return null;
            double total = 0;
            foreach (int i in visible)
            {
                // One visible phase without a match makes the whole total null rather than a
                // partial sum; an empty visible set gives 0.
                double? value = DeltaV(current, i); if (!value.HasValue) return null; total += value.Value;
            }
            return total;
        }
    }
}
