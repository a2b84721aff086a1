/*
 * Searches for the per-phase propellant split that gives the most payload at a fixed target launch
 * mass, while the delta-v left after a guided ascent stays above a safety margin. The constructor
 * encodes propellant as fractions y of the target mass, checks the budget and liftoff TWR, and
 * builds the starting vector baseY. Each trial point goes through At: it builds a vehicle, runs
 * the open-loop prefix, then solves the five guidance unknowns with Engine. Run repeats gradient,
 * QP step, merit line search and a damped BFGS update. CheckTime and VerifyTime watch the shared
 * clock, and the best points are verified independently at the end.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BetterRocket.Numerics;

namespace BetterRocket.Core.AscentInternal
{
    /// <summary>
    /// Holds search state for a single Run call; the counters, best point and candidate list are
    /// never reset, so an instance is meant to run once.
    /// </summary>
    internal sealed class OrbitSearch
    {
        /// <summary>
        /// Vehicle built from baseY; the constructor reads its first powered phase for the liftoff
        /// TWR check.
        /// </summary>
        readonly Vehicle baseline;
        /// <summary>
        /// Restarted by Run and read by both time checks, so deadlines are measured from the start
        /// of Run, not from construction.
        /// </summary>
        readonly Stopwatch clock = new Stopwatch();
        readonly SequentialModel source;
        readonly OrbitRequest request;
        readonly System.Threading.CancellationToken token;
        readonly System.Action<string> progress;
        readonly OpenLoopSettings open;
        readonly Settings settings;
        readonly CoupledSettings config;
        /// <summary>
        /// mass is the target launch mass; budget is the share of it left for propellant once
        /// hardware and reserves are counted (40 t fixed at 100 t target gives 0.6).
        /// </summary>
        readonly double mass, budget;
        /// <summary>
        /// coefficient turns one unit of phase propellant into its launch-mass contribution; baseY
        /// is the starting point in y units.
        /// </summary>
        readonly double[] coefficient, baseY;
        /// <summary>
        /// One snapshot per SQP iteration, holding iteration, elapsed time, payload, margin and
        /// allocation.
        /// </summary>
        readonly System.Collections.Generic.List<object> history = new System.Collections.Generic.List<object>();
        /// <summary>
        /// Gets a point only when it beats the previous best payload, so entries are in ascending
        /// payload order.
        /// </summary>
        readonly System.Collections.Generic.List<CoupledPoint> candidates = new System.Collections.Generic.List<CoupledPoint>();
        /// <summary>
        /// Switches CheckTime's early deadline on during the search and off for final verification.
        /// </summary>
        bool running;
        CoupledPoint best;
        int rootCalls, failedRoots, fixedEvaluations, restorations, gradientCalls;
        double prefixMs, rootMs, gradientMs;
        /// <summary>
        /// Stops the search 30 ms before the budget so verification still has time; with a 5000 ms
        /// budget it throws at 4970 ms, and any budget under 30 ms throws at once. While not
        /// running, only cancellation is checked.
        /// </summary>
        void CheckTime()
        {
            token.ThrowIfCancellationRequested();
            if (running && clock.Elapsed.TotalMilliseconds >= System.Math.Max(0, config.budgetMs - 30)) throw new Deadline();
        }
        /// <summary>
        /// Uses the full budget whether or not the search is running; it is passed to
        /// CoupledVerification.Check as its time check.
        /// </summary>
        void VerifyTime()
        {
            token.ThrowIfCancellationRequested();
            if (clock.Elapsed.TotalMilliseconds >= config.budgetMs) throw new Deadline();
        }
        public OrbitSearch(OrbitRequest r, System.Threading.CancellationToken cancellation, System.Action<string> progress = null)
        {
            request = r; source = r.Model; token = cancellation; this.progress = progress; mass = r.TargetMass;
            config = new CoupledSettings { budgetMs = r.TimeLimit.TotalMilliseconds, drag = r.Ascent.DragAllowance, minimumTwr = r.Ascent.MinimumTwr };
            open = new OpenLoopSettings { verticalSpeed = r.Ascent.VerticalSpeed, turnRate = r.Ascent.TurnRate, altitude = r.Ascent.TurnAltitude, minimumPitch = r.Ascent.MinimumPitch, step = .5 };
            settings = new Settings();
            coefficient = source.LaunchCoefficients.ToArray();
            // An unused, fixed phase with a zero coefficient gets 1, so the positivity check below
            // passes and Decode never divides by zero.
            for (int i = 0; i < coefficient.Length; i++) if (coefficient[i] == 0 && source.Baseline[i] == 0 && r.FixedPhases[i]) coefficient[i] = 1;
            if (coefficient.Any(v => !Numbers.Finite(v) || v <= 0)) throw new System.ArgumentException("Invalid phase launch-mass coefficients.");
            // Launch mass with no propellant and zero payload, divided by target mass, gives the
            // hardware share; the rest is the propellant budget.
            budget = 1 - source.LaunchMass(new double[source.Count], 0) / mass; if (budget < 0) throw new System.ArgumentException("Target launch mass is below fixed hardware and preserved reserves.");
            baseY = source.Baseline.Select((v, i) => v * coefficient[i] / mass).ToArray();
            // If the baseline overshoots, only free phases shrink, to 98% of the room left. With
            // budget 0.6, fixed 0.1 and free 0.6, factor = 0.5*0.98/0.6 ≈ 0.817 and the total
            // becomes 0.59.
            if (baseY.Sum() > budget)
            {
                double free = baseY.Where((v, i) => !r.FixedPhases[i]).Sum();
                double fixedFuel = baseY.Sum() - free;
                if (fixedFuel > budget || free <= 0) throw new System.ArgumentException("Target mass is below frozen fuel and fixed hardware.");
                double factor = (budget - fixedFuel) * .98 / free;
                for (int i = 0; i < baseY.Length; i++) if (!r.FixedPhases[i]) baseY[i] *= factor;
            }
            // Only phases that burn propellant need pressure data, and only when the environment
            // has an atmosphere.
            foreach (PhaseData phase in source.Trace.Phases.Where(p => p.Propellant > 0))
            {
                if (phase.PressureData?.UnsupportedReason.Length > 0) throw new System.ArgumentException(phase.PressureData.UnsupportedReason);
                if (r.Environment.HasAtmosphere && phase.PressureData == null) throw new System.ArgumentException("Engine pressure curves missing; refresh the vessel before Mode C.");
            }
            baseline = Build(baseY);
            Phase first = baseline.phases.First(p => p.propellant > 0);
            // Vacuum thrust scaled by the thrust ratio at pad pressure (1 without atmosphere),
            // over the weight of the first powered phase using mu/(R+h)² at the pad.
            double liftoffTwr = first.thrust * (r.Environment.HasAtmosphere ? first.performance.ThrustRatio(r.Environment.PressureAtAltitude(r.Environment.PadAltitude)) : 1) / (first.mass * r.Environment.Mu / System.Math.Pow(r.Environment.Radius + r.Environment.PadAltitude, 2));
            if (liftoffTwr < r.Ascent.MinimumTwr) throw new System.ArgumentException("Liftoff TWR is below the configured minimum.");
        }
        /// <summary>
        /// Inverse of Encode: y * mass / coefficient gives propellant mass per phase.
        /// </summary>
        double[] Decode(double[] y)
        {
            return y.Select((v, i) => v * mass / coefficient[i]).ToArray();
        }
        double[] Encode(double[] x)
        {
            return x.Select((v, i) => v * coefficient[i] / mass).ToArray();
        }
        /// <summary>
        /// Payload comes from PayloadAtMass; values down to -1e-4 count as rounding and are clamped
        /// to zero. Phases after the last one with propellant are dropped, and start masses come
        /// from source.Evaluate with that payload.
        /// </summary>
        Vehicle Build(double[] y)
        {
            double[] x = Decode(y); double payload = source.PayloadAtMass(x, mass);
            if (payload < -.0001 || x.Any(v => v < 0 || !Numbers.Finite(v))) throw new System.ArgumentException("Invalid mass budget"); payload = System.Math.Max(0, payload);
            Evaluation probe = source.Evaluate(x, payload);
            int last = System.Array.FindLastIndex(x, v => v > 0); if (last < 0) throw new System.ArgumentException("No propellant remains.");
            Phase[] phases = new Phase[last + 1];
            for (int i = 0; i <= last; i++)
            {
                PhaseData p = source.Trace.Phases[i];
                if (x[i] > 0 && (p.Thrust <= 0 || source.ExhaustVelocity(i) <= 0)) throw new System.ArgumentException("Powered phases require positive vacuum thrust and Isp.");
                // Isp is the exhaust velocity divided by standard gravity; Margin multiplies it
                // back by the same constant.
                phases[i] = new Phase { name = "Phase " + (i + 1), mass = probe.StartMasses[i], propellant = x[i], thrust = p.Thrust, isp = source.ExhaustVelocity(i) / 9.80665, coast = request.Coasts[i], performance = p.PressureData };
            }
            AscentEnvironment e = request.Environment;
            // A NaN launch latitude in the ascent options means the environment's latitude is
            // used.
            return new Vehicle { id = source.Trace.VesselName, mu = e.Mu, radius = e.Radius, rotation = e.Rotation, latitude = double.IsNaN(request.Ascent.LaunchLatitude) ? e.Latitude : request.Ascent.LaunchLatitude, inclination = request.Inclination, periapsis = request.Periapsis, apoapsis = request.Apoapsis, insertionAltitude = request.InsertionAltitude, inbound = request.Ascent.Inbound, escaping = request.Escaping, periapsisSpeedExcess = request.PeriapsisSpeedExcess, padAltitude = e.PadAltitude, environment = e, payload = payload, phases = phases };
        }
        /// <summary>
        /// Passing pieces pins the engine's trajectory partition, which Gradient uses to keep
        /// perturbed solves on the reference branch.
        /// </summary>
        Settings Numerics(int[] pieces = null)
        {
            return new Settings { maxStep = settings.maxStep, nodes = settings.nodes, picardPasses = settings.picardPasses, newtonPasses = settings.newtonPasses, fixedPieces = pieces ?? new int[0], Checkpoint = CheckTime };
        }
        OpenLoopSettings PrefixConfig()
        {
            // Path capture is off because only the handoff state and remaining vehicle are needed
            // here.
            return new OpenLoopSettings { verticalSpeed = open.verticalSpeed, altitude = open.altitude, minimumPitch = open.minimumPitch, turnRate = open.turnRate, step = open.step, pressureEffects = open.pressureEffects, capturePath = false, Checkpoint = CheckTime };
        }
        /// <summary>
        /// Delta-v of the last phase's unburned share, after the drag allowance. With 10 t mass, 6
        /// t propellant, fraction 0.5 and Isp 300: 2942·ln(7/4) ≈ 1646 m/s, minus drag.
        /// </summary>
        double Margin(Vehicle v, double fraction) { Phase p = v.phases.Last(); double ve = 9.80665 * p.isp; return ve * System.Math.Log((p.mass - p.propellant * fraction) / (p.mass - p.propellant)) - config.drag; }
        /// <summary>
        /// Returns a point instead of throwing for arithmetic or argument failures, setting reason
        /// and leaving valid false; only Deadline and cancellation propagate. With solve false,
        /// seed is taken as the fixed guidance vector and must not be null.
        /// </summary>
        CoupledPoint At(double[] y, double[] seed, bool solve, int[] pieces = null)
        {
            CheckTime();
            var p = new CoupledPoint { y = (double[])y.Clone(), x = Decode(y) };
            try
            {
                p.vehicle = Build(y); p.payload = p.vehicle.payload;
                var stopwatch = Stopwatch.StartNew();
                p.prefix = OpenLoop.Prepare(p.vehicle, PrefixConfig()); stopwatch.Stop(); prefixMs += stopwatch.Elapsed.TotalMilliseconds;
                p.engine = new Engine(p.prefix.remainingVehicle, Numerics(pieces));
                if (solve)
                {
                    rootCalls++; stopwatch.Restart();
                    (double[] z, Prediction prediction) = p.engine.Solve(seed);
                    // A seeded solve that is not accepted is retried once from the engine's
                    // default start, and both calls are counted.
                    if (!Engine.Accept(prediction) && seed != null) { failedRoots++; CheckTime(); rootCalls++; (z, prediction) = p.engine.Solve(null); }
                    stopwatch.Stop(); rootMs += stopwatch.Elapsed.TotalMilliseconds;
                    p.z = z; p.prediction = prediction; if (!Engine.Accept(prediction)) { failedRoots++; p.reason = "unconverged guidance"; return p; }
                }
                else { fixedEvaluations++; p.z = (double[])seed.Clone(); p.prediction = p.engine.Evaluate(p.z); }
                // margin is set before the altitude check, so a point rejected for going below the
                // surface still carries its margin.
                p.margin = Margin(p.prefix.remainingVehicle, p.z[4]); if (p.prediction.MinimumAltitude < -.001) { p.reason = "predicted path below surface"; return p; }
                p.valid = true;
            }
            catch (Deadline) { throw; }
            catch (System.Exception e) when (e is System.ArithmeticException || e is System.ArgumentException)
            {
                p.reason = e.Message;
                if (solve) failedRoots++;
            }
            return p;
        }
        public CoupledPoint Evaluate(double[] allocation, double[] seed)
        {
            // An empty allocation means the starting vector; otherwise the allocation is in
            // propellant mass units and is encoded to y.
            return At(allocation.Length == 0 ? baseY : Encode(allocation), seed, true);
        }
        /// <summary>
        /// Margin surplus over the safety value in km/s: a margin of 1050 m/s with a safety of 50
        /// gives 1.0.
        /// </summary>
        double Constraint(CoupledPoint p) { return (p.margin - config.marginSafety) / 1000.0; }
        /// <summary>
        /// Objective plus a penalty on margin shortfall; less total y frees target mass for
        /// payload, so lower is better.
        /// </summary>
        double Merit(CoupledPoint p, double penalty) { return p.y.Sum() + penalty * System.Math.Max(0, -Constraint(p)); }
        void Consider(CoupledPoint p)
        {
            // Points short of the safety margin by more than 1 mm/s (1e-5 in km/s units) are never
            // kept as best.
            if (!p.valid || Constraint(p) < -1e-5) return;
            if (best == null || p.payload > best.payload) { best = p; candidates.Add(p); }
        }
        CoupledPoint RestoreStart(CoupledPoint initial)
        {
            // Some rocket/target combinations are not admissible for the fixed
            // trajectory family at the default propellant allocation.  Preserve
            // the same vehicle and request while redistributing feasible phase
            // propellant until the phase prefix can reach the insertion target.
            if (initial.valid) return initial;
            // Only free phases with positive exhaust velocity can give or take propellant.
            int[] poweredPhases = Enumerable.Range(0, baseY.Length).Where(i => !request.FixedPhases[i] && source.ExhaustVelocity(i) > 0).ToArray();
            int attempts = 0;
            // Tries larger shifts only after smaller ones fail. At most 12 failing evaluations run
            // before the unchanged initial point is returned.
            foreach (double shift in new double[] { .01, .04, .10 })
            {
                foreach (int receiver in poweredPhases.Reverse())
                {
                    // Room is always measured from baseY, so every trial changes at most two
                    // phases from the start vector.
                    double receiverRoom = System.Math.Min(shift, System.Math.Max(0, budget - baseY.Sum()));
                    if (receiverRoom > 1e-9)
                    {
                        double[] only = (double[])baseY.Clone();
                        only[receiver] += receiverRoom;
                        CoupledPoint result = At(only, null, true);
                        if (result.valid) return result;
                        attempts++;
                        if (attempts >= 12) return initial;
                    }

                    // Redistribution is only a restoration aid, never a change
                    // to the model or request.  It moves conserved propellant
                    // from other admissible stages into the receiving stage.
                    foreach (int donor in poweredPhases.Where(i => i != receiver))
                    {
                        // A donor gives at most 20% of its own baseline: shift 0.04 from a donor
                        // at 0.1 moves 0.02.
                        double amount = System.Math.Min(shift, baseY[donor] * .2);
                        if (amount <= 1e-9) continue;
                        double[] x = (double[])baseY.Clone();
                        x[donor] -= amount;
                        x[receiver] += amount;
                        CoupledPoint result = At(x, null, true);
                        if (result.valid) return result;
                        attempts++;
                        if (attempts >= 12) return initial;
                    }
                }
            }
            return initial;
        }
        /// <summary>
        /// Returns d(Constraint)/dy for each free phase by central differences; fixed phases stay
        /// zero. With reconverge true, perturbed points are re-solved from p.z. Otherwise z is held
        /// fixed, and the implicit change of the guidance root is added through the 5x5 residual
        /// Jacobian.
        /// </summary>
        internal double[] Gradient(CoupledPoint p, bool reconverge = false, double step = 1e-5)
        {
            // A stencil point counts only if it hands off in the same phase for the same reason
            // and has the same phase count as p.
            System.Func<CoupledPoint, bool> same = point => point.valid && point.prefix.handoffPhase == p.prefix.handoffPhase && point.prefix.handoffReason == p.prefix.handoffReason && point.vehicle.phases.Length == p.vehicle.phases.Length;
            CheckTime(); gradientCalls++; var stopwatch = Stopwatch.StartNew(); int n = p.y.Length; double[] gradient = new double[n];
            int[] pieces = p.engine.PieceCounts;
            double[,] guidanceJacobian = new double[5, 5];
            if (!reconverge)
            {
                // Keep both perturbed solves on the reference
                // trajectory's partition, phase assignment and abort event.
                // Otherwise a root search may choose another branch
                // or reach a phase that the nominal trajectory never reaches.
                for (int j = 0; j < 5; j++)
                {
                    CheckTime();
                    double[] plus = (double[])p.z.Clone();
                    double[] minus = (double[])p.z.Clone();
                    double guidanceStep = 1e-5;
                    plus[j] += guidanceStep; minus[j] -= guidanceStep;
                    // z[4] is a burn fraction kept in [0,1]; the divisor below uses the clamped
                    // gap, not twice the step.
                    if (j == 4) { plus[j] = System.Math.Min(1, plus[j]); minus[j] = System.Math.Max(0, minus[j]); }
                    Prediction a = p.engine.Evaluate(plus), b = p.engine.Evaluate(minus);
                    fixedEvaluations += 2;
                    for (int i = 0; i < 5; i++) guidanceJacobian[i, j] = (a.Residual[i] - b.Residual[i]) / (plus[j] - minus[j]);
                }
            }
            for (int k = 0; k < n; k++)
            {
                CheckTime();
                if (request.FixedPhases[k]) continue;
                double[] yp = (double[])p.y.Clone(), ym = (double[])p.y.Clone();
                yp[k] += step; ym[k] -= step;
                CoupledPoint up = At(yp, p.z, reconverge, pieces), down = At(ym, p.z, reconverge, pieces);
                double denominator = 2 * step;
                // If one side changes branch, a one-sided difference against p itself is used with
                // half the divisor.
                if (!same(up) && same(down)) { up = p; denominator = step; }
                else if (same(up) && !same(down)) { down = p; denominator = step; }
                if (!same(up) || !same(down)) throw new System.ArithmeticException("Derivative stencil crosses an unresolved ascent branch");
                double value = (up.margin - down.margin) / denominator;
                if (!reconverge)
                {
                    // Differentiate the accepted minimum: G dz/dy = -RHSz.
                    double[] rhs = new double[5];
                    // With z fixed, this is the residual change per unit y; solving G·dz = -dR/dy
                    // gives how the root would move.
                    for (int r = 0; r < 5; r++) rhs[r] = -(up.prediction.Residual[r] - down.prediction.Residual[r]) / denominator;
                    double[] dz = Engine.Linear(guidanceJacobian, rhs);
                    if (dz == null) throw new System.ArithmeticException("Singular guidance Jacobian");
                    Phase final = p.prefix.remainingVehicle.phases.Last();
                    // Derivative of Margin with respect to its fraction argument:
                    // -ve·propellant/(mass - propellant·fraction).
                    double dMargin = -9.80665 * final.isp * final.propellant / (final.mass - final.propellant * p.z[4]);
                    value += dMargin * dz[4];
                }
                // Divided by 1000 to match Constraint's km/s scaling.
                gradient[k] = value / 1000.0;
            }
            stopwatch.Stop(); gradientMs += stopwatch.Elapsed.TotalMilliseconds; return gradient;
        }
        sealed class QPResult { public double[] step = new double[0]; public double value = double.PositiveInfinity; public double multiplier; }
        /// <summary>
        /// Minimizes ½sᵀHs + objective·s subject to rows·s ≤ bounds. Above three variables it uses
        /// the ALGLIB dense interior-point solver and rejects any answer violating a row by more
        /// than 1e-7. Otherwise it solves the KKT system for every subset of active rows and keeps
        /// the feasible one with non-negative multipliers and the lowest value. With n = 3 there
        /// are 8 rows, so 256 subsets.
        /// </summary>
        static QPResult QP(double[,] hessian, double[] objective, System.Collections.Generic.List<double[]> rows, System.Collections.Generic.List<double> bounds, int marginRow)
        {
            int n = objective.Length, m = rows.Count;
            if (n > 3)
            {
                try
                {
                    alglib.minqpstate state = null;
                    alglib.minqpcreate(n, ref state);
                    alglib.minqpsetquadraticterm(state, hessian, true);
                    alglib.minqpsetlinearterm(state, objective);
                    alglib.minqpsetscale(state, Enumerable.Repeat(1.0, n).ToArray());
                    var a = new double[m, n + 1];
                    for (int i = 0; i < m; i++)
                    {
                        for (int j = 0; j < n; j++) a[i, j] = rows[i][j];
                        a[i, n] = bounds[i];
                    }
                    // Type -1 marks every row as a less-than-or-equal constraint.
                    alglib.minqpsetlc(state, a, Enumerable.Repeat(-1, m).ToArray());
                    alglib.minqpsetalgodenseipm(state, 1e-9);
                    alglib.minqpoptimize(state);
                    double[] answer; alglib.minqpreport report; alglib.minqpresults(state, out answer, out report);
                    if (report.terminationtype <= 0 || answer.Any(v => !Numbers.Finite(v)) || Enumerable.Range(0, m).Any(i => rows[i].Zip(answer, (u, w) => u * w).Sum() > bounds[i] + 1e-7)) return null;
                    // marginRow equals m when no margin row was added, so the multiplier is then
                    // 0.
                    return new QPResult { step = answer, multiplier = marginRow < m ? System.Math.Max(0, report.laglc[marginRow]) : 0 };
                }
                catch (alglib.alglibexception) { return null; }
            }
            QPResult best = null;
            for (int mask = 0; mask < (1 << m); mask++)
            {
                var active = new System.Collections.Generic.List<int>();
                for (int i = 0; i < m; i++) if ((mask & (1 << i)) != 0) active.Add(i);
                if (active.Count > n) continue;
                int k = active.Count;
                double[,] a = new double[n + k, n + k];
                double[] r = new double[n + k];
                for (int i = 0; i < n; i++)
                {
                    r[i] = -objective[i];
                    for (int j = 0; j < n; j++) a[i, j] = hessian[i, j];
                }
                for (int a2 = 0; a2 < k; a2++)
                {
                    r[n + a2] = bounds[active[a2]];
                    // Symmetric KKT matrix [H Aᵀ; A 0] with right side [-objective; bounds]; the
                    // trailing unknowns are the multipliers.
                    for (int j = 0; j < n; j++) a[n + a2, j] = a[j, n + a2] = rows[active[a2]][j];
                }
                double[] x = Engine.Linear(a, r);
                if (x == null || Enumerable.Range(0, k).Any(i => x[n + i] < -1e-8) || Enumerable.Range(0, m).Any(i => rows[i].Select((v, j) => v * x[j]).Sum() > bounds[i] + 1e-9)) continue;
                double value = 0;
                for (int i = 0; i < n; i++) { value += objective[i] * x[i]; for (int j = 0; j < n; j++) value += .5 * x[i] * hessian[i, j] * x[j]; }
                if (best == null || value < best.value)
                    best = new QPResult { step = x.Take(n).ToArray(), value = value, multiplier = active.Contains(marginRow) ? x[n + active.IndexOf(marginRow)] : 0 };
            }
            return best;
        }
        QPResult Step(CoupledPoint p, double[] gradient, double[,] hessian, double trust, bool restoration = false)
        {
            int n = p.y.Length;
            var rows = new System.Collections.Generic.List<double[]>(); var bounds = new System.Collections.Generic.List<double>();
            for (int i = 0; i < n; i++)
            {
                bool fixedPhase = request.FixedPhases[i];
                // For fixed phases both bounds together force the step to exactly baseY - y.
                double[] add = new double[n]; add[i] = 1; rows.Add(add); bounds.Add(fixedPhase ? baseY[i] - p.y[i] : trust);
                // A free phase with baseline propellant may not drop below coefficient/mass, which
                // decodes to one unit of propellant mass.
                double[] del = new double[n]; del[i] = -1; rows.Add(del); bounds.Add(fixedPhase ? p.y[i] - baseY[i] : System.Math.Min(trust, p.y[i] - (source.Baseline[i] > 0 ? coefficient[i] / mass : 0)));
            }
            // Keeps total y within budget; marginRow is the index the margin row takes next.
            rows.Add(Enumerable.Repeat(1.0, n).ToArray()); bounds.Add(budget - p.y.Sum()); int marginRow = rows.Count;
            // Linearized margin: Constraint + g·s ≥ 0, written as -g·s ≤ Constraint.
            if (!restoration) { rows.Add(gradient.Select(v => -v).ToArray()); bounds.Add(Constraint(p)); }
            // In restoration the margin row is dropped and the objective becomes -g, so the step
            // raises the margin.
            return QP(hessian, restoration ? gradient.Select(v => -v).ToArray() : Enumerable.Repeat(1.0, n).ToArray(), rows, bounds, marginRow);
        }
        /// <summary>
        /// Powell-damped BFGS update of the Lagrangian Hessian. The objective is linear, so
        /// curvature comes only from the margin constraint, as -lambda times the gradient change.
        /// If sᵀv &lt; 0.2·sᵀBs, v is blended toward Bs to keep B positive definite, and updates
        /// with tiny or non-positive curvature are skipped.
        /// </summary>
        static void Update(double[,] b, double[] step, double[] oldGradient, double[] newGradient, double lambda)
        {
            int n = step.Length; var u = new double[n]; var v = new double[n];
            for (int i = 0; i < n; i++) { for (int j = 0; j < n; j++) u[i] += b[i, j] * step[j]; v[i] = -lambda * (newGradient[i] - oldGradient[i]); }
            double curvature = step.Zip(u, (a, c) => a * c).Sum();
            double productive = step.Zip(v, (a, c) => a * c).Sum();
            if (curvature < 1e-16) return;
            if (productive < .2 * curvature)
            {
                double theta = .8 * curvature / (curvature - productive);
                for (int i = 0; i < n; i++) v[i] = theta * v[i] + (1 - theta) * u[i];
                productive = step.Zip(v, (a, c) => a * c).Sum();
            }
            if (productive <= 1e-16) return;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) b[i, j] += v[i] * v[j] / productive - u[i] * u[j] / curvature;
        }
        public OrbitResult Run()
        {
            clock.Restart(); running = true; bool timedOut = false; bool converged = false; string reason = "iteration limit"; int iterations = 0;
            CoupledPoint acceptedLocal = null; CoupledValidation localValidation = null;
            try
            {
                // Starts from baseY and, if that fails, tries the redistributions in RestoreStart.
                var current = RestoreStart(At(baseY, null, true));
                if (!current.valid) reason = "initial ascent search failed: " + current.reason;
                else
                {
                    Consider(current);
                    if (best != null)
                    {
                        // A verified start becomes the fallback result if no later candidate
                        // verifies.
                        var initialCheck = CoupledVerification.Check(current, source, config, open, VerifyTime);
                        if (initialCheck.passed) { acceptedLocal = current; localValidation = initialCheck; }
                    }
                    // All phases fixed sets converged, which skips the iteration loop.
                    if (request.FixedPhases.All(v => v)) { converged = best != null; reason = "All phase budgets are fixed"; }
                    int n = current.y.Length; double trust = config.trust; var b = new double[n, n]; for (int i = 0; i < n; i++) b[i, i] = 10;
                    double[] gradientPoint = Gradient(current, config.finiteDifferenceGradient);
                    for (iterations = 0; iterations < config.maxIterations && !converged; iterations++)
                    {
                        CheckTime();
                        progress?.Invoke("Mode C: SQP iteration " + (iterations + 1) + ", payload " + (current.payload / 1000.0).ToString("F3", CultureInfo.InvariantCulture) + " t");
                        history.Add(new { iteration = iterations, elapsedMs = clock.Elapsed.TotalMilliseconds, payload = current.payload, margin = current.margin, x = current.x });
                        // An infeasible QP, such as one where the linearized margin row cannot be
                        // met within the trust region, is retried without that row to regain
                        // margin.
                        var step = Step(current, gradientPoint, b, trust);
                        if (step == null)
                        {
                            restorations++;
                            step = Step(current, gradientPoint, b, trust, true);
                        }
                        if (step == null) { reason = "QP restoration failed"; break; }
                        for (int i = 0; i < n; i++) if (request.FixedPhases[i]) step.step[i] = 0;
                        // Converged only when the largest step component is below tolerance and
                        // the current point satisfies the margin.
                        if (step.step.Select(System.Math.Abs).Max() < config.stepTolerance && Constraint(current) >= -1e-5) { converged = true; reason = "SQP step tolerance"; break; }
                        // Consider still updates the best field for every valid attempt, whichever
                        // point the line search accepts as next.
                        double mu = System.Math.Max(.02, 2 * step.multiplier); bool accepted = false; CoupledPoint next = current;
                        double expected = step.step.Sum() - mu * System.Math.Max(0, -Constraint(current));
                        // Backtracking over 11 step lengths, from 1 down to 1/1024.
                        for (double alpha = 1; alpha >= 1.0 / 1024.0; alpha *= .5)
                        {
                            CheckTime();
                            double[] candidate = current.y.Zip(step.step, (a, d) => a + alpha * d).ToArray();
                            // Fixed phases are reset to baseY so rounding never moves them.
                            for (int i = 0; i < n; i++) if (request.FixedPhases[i]) candidate[i] = baseY[i];
                            var attempt = At(candidate, current.z, true);
                            if (!attempt.valid) continue;
                            Consider(attempt);
                            // Armijo test; the Min with -1e-12 still demands a small decrease when
                            // the prediction is not negative.
                            if (Merit(attempt, mu) <= Merit(current, mu) + 1e-4 * alpha * System.Math.Min(-1e-12, expected)) { next = attempt; accepted = true; break; }
                        }
                        // A failed search cuts trust to a quarter and discards B; below 2e-7 the
                        // search stops.
                        if (!accepted) { trust *= .25; if (trust < 2e-7) { reason = "line search stalled"; break; } for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) b[i, j] = i == j ? 10 : 0; }
                        else
                        {
                            var newGradient = Gradient(next, config.finiteDifferenceGradient);
                            Update(b, next.y.Zip(current.y, (a, v) => a - v).ToArray(), gradientPoint, newGradient, step.multiplier);
                            // Trust grows by half after each accepted step, capped at the
                            // configured value.
                            current = next; gradientPoint = newGradient; trust = System.Math.Min(config.trust, trust * 1.5);
                        }
                    }
                }
            }
            catch (Deadline) { timedOut = true; reason = "time limit"; }
            catch (System.ArithmeticException e) { reason = "derivative/restoration stopped: " + e.Message; }
            // Turns off the early deadline, so verification below may use the full budget through
            // VerifyTime.
            running = false;
            CoupledValidation finalValidation = localValidation; CoupledPoint selected = acceptedLocal;
            // Verifies up to eight top-payload candidates, stopping at the first that passes or
            // that is no better than the selection so far.
            foreach (CoupledPoint candidate in candidates.OrderByDescending(c => c.payload).Take(8))
            {
                if (selected != null && candidate.payload <= selected.payload) break;
                token.ThrowIfCancellationRequested();
                try
                {
                    VerifyTime();
                    var validation = CoupledVerification.Check(candidate, source, config, open, VerifyTime);
                    if (validation.passed) { selected = candidate; finalValidation = validation; break; }
                }
                catch (Deadline) { timedOut = true; reason = "verification time limit"; break; }
                if (clock.Elapsed.TotalMilliseconds >= config.budgetMs) break;
            }
            // Converged is kept only if the verified point is the search's own best and time did
            // not run out.
            clock.Stop(); if (timedOut || !ReferenceEquals(selected, best)) converged = false;
            if (selected == null) return new OrbitResult(new OptimizationResult(ResultStatus.NoFeasibleSolution, "Mode C: no independently feasible solution found (" + reason + "). This is not proof that the target is unreachable.", null, null, false, timedOut, rootCalls, 0, 0), clock.Elapsed.TotalMilliseconds, double.NaN, 0, null, null, null);
            Evaluation evaluation = source.Evaluate(selected.x, selected.payload);
            string fuelData = source.Trace.Phases.Any(p => p.PressureData?.HasFuelThrustCurve == true) ? " Fuel-dependent thrust curves retain the simulator's baseline approximation." : "";
            string message = "Mode C: " + (timedOut ? "time limit; best verified recommendation" : converged ? request.FixedPhases.All(v => v) ? "fixed phase budgets verified" : "SQP converged" : "best verified recommendation (" + reason + ")") + "; margin " + selected.margin.ToString("F2", CultureInfo.InvariantCulture) + " m/s; " + clock.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + " ms. Simplified ascent model." + fuelData;
            // Launch-mass error is the evaluated launch mass minus the target; total time is the
            // prefix time plus the guided prediction time.
            return new OrbitResult(new OptimizationResult(ResultStatus.Feasible, message, selected.x, evaluation, converged, timedOut, rootCalls, evaluation.LaunchMass - mass, 0), clock.Elapsed.TotalMilliseconds, selected.margin, selected.prefix.time + selected.prediction.Time, finalValidation.residual, finalValidation.r, finalValidation.v);
        }
        /// <summary>
        /// Raised only by the two time checks, so Run can tell time limits from numeric failures.
        /// </summary>
        sealed class Deadline : System.Exception { }
    }
}
