// Stand-in for the vendored ALGLIB numerical library (namespace BetterRocket.Numerics), which no
// package registry here serves. It holds only the members that Optimizer and OrbitSearch call, in
// the forms they call them: a dense primal-dual interior-point method for convex quadratic programs
// (minqp) and a sequential quadratic programming method for smooth constrained problems (minnlc)
// built on it. Written from those callers.
using System;
using System.Linq;

namespace BetterRocket.Numerics
{
    public partial class alglib
    {
        public class alglibexception : Exception
        {
            public string msg;
            public alglibexception(string message) : base(message) { msg = message; }
        }

        public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);
        public delegate void ndimensional_rep(double[] arg, double func, object obj);

        public class minqpstate
        {
            internal double[,] a, c = new double[0, 0];
            internal double[] b, x = new double[0], lagrange = new double[0];
            internal int[] ct = new int[0];
            internal double eps = 1e-8;
            internal int termination;
        }

        public class minqpreport
        {
            public int terminationtype;
            public double[] laglc = new double[0];
        }

        public class minnlcstate
        {
            internal double[] x, lower, upper;
            internal double[,] c = new double[0, 0];
            internal int[] ct = new int[0];
            internal int equalities, inequalities, maxits;
            internal double epsx;
            internal int termination;
        }

        public class minnlcreport { public int terminationtype; }

        static void Require(bool condition, string message) { if (!condition) throw new alglibexception(message); }
        static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        static void CheckRows(double[,] c, int[] ct, int n)
        {
            Require(c.GetLength(0) == ct.Length && (ct.Length == 0 || c.GetLength(1) == n + 1), "linear constraint sizes do not match");
            Require(c.Cast<double>().All(Finite), "linear constraints are not finite");
        }

        public static void minqpcreate(int n, ref minqpstate state)
        {
            Require(n > 0, "N<1");
            state = new minqpstate { a = new double[n, n], b = new double[n] };
        }

        public static void minqpsetquadraticterm(minqpstate state, double[,] a, bool isupper)
        {
            int n = state.b.Length;
            Require(a.GetLength(0) == n && a.GetLength(1) == n && a.Cast<double>().All(Finite), "quadratic term is not a finite NxN matrix");
            // Only the named triangle is read; the other is mirrored from it.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    state.a[i, j] = (isupper ? j >= i : j <= i) ? a[i, j] : a[j, i];
        }

        public static void minqpsetlinearterm(minqpstate state, double[] b)
        {
            Require(b.Length == state.b.Length && b.All(Finite), "linear term is not a finite N vector");
            state.b = (double[])b.Clone();
        }

        /// <summary>The scale only checks its input here: the interior-point stopping test is relative already.</summary>
        public static void minqpsetscale(minqpstate state, double[] s)
        {
            Require(s.Length == state.b.Length && s.All(v => Finite(v) && v > 0), "scale must be N positive numbers");
        }

        public static void minqpsetlc(minqpstate state, double[,] c, int[] ct)
        {
            CheckRows(c, ct, state.b.Length);
            state.c = (double[,])c.Clone(); state.ct = (int[])ct.Clone();
        }

        public static void minqpsetalgodenseipm(minqpstate state, double eps)
        {
            Require(Finite(eps) && eps >= 0, "eps must be finite and nonnegative");
            state.eps = eps == 0 ? 1e-8 : eps;
        }

        public static void minqpoptimize(minqpstate state)
        {
            state.termination = SolveQP(state.a, state.b, state.c, state.ct, state.eps, out state.x, out state.lagrange);
        }

        public static void minqpresults(minqpstate state, out double[] x, out minqpreport rep)
        {
            x = (double[])state.x.Clone();
            rep = new minqpreport { terminationtype = state.termination, laglc = (double[])state.lagrange.Clone() };
        }

        /// <summary>
        /// Mehrotra predictor-corrector interior-point method for min 1/2 x'Hx + g'x under the rows
        /// of c (last column the right-hand side; ct &lt; 0 means row·x &lt;= rhs, 0 equal, &gt; 0
        /// &gt;=). Returns 1 on convergence and -3 when no solution was reached (inconsistent rows);
        /// lambda satisfies g + Hx + sum lambda_i row_i = 0, nonnegative on an active &lt;= row.
        /// </summary>
        static int SolveQP(double[,] h, double[] g, double[,] c, int[] ct, double eps, out double[] x, out double[] lambda)
        {
            int n = g.Length, m = ct.Length;
            int[] eq = Enumerable.Range(0, m).Where(i => ct[i] == 0).ToArray(), ineq = Enumerable.Range(0, m).Where(i => ct[i] != 0).ToArray();
            int p = eq.Length, q = ineq.Length;
            // Each inequality becomes sign · (row·x - rhs) + s = 0 with s >= 0, a >= row being negated.
            double[] sign = ineq.Select(i => ct[i] > 0 ? -1.0 : 1.0).ToArray();
            double Row(int i, double[] v) { double sum = 0; for (int j = 0; j < n; j++) sum += c[i, j] * v[j]; return sum; }
            x = new double[n];
            var s = new double[q]; var z = new double[q]; var y = new double[p];
            for (int k = 0; k < q; k++) { s[k] = Math.Max(1, sign[k] * c[ineq[k], n]); z[k] = 1; }
            double scale = 1 + Math.Max(g.Select(Math.Abs).DefaultIfEmpty().Max(), Enumerable.Range(0, m).Select(i => Math.Abs(c[i, n])).DefaultIfEmpty().Max());
            lambda = new double[m];
            for (int iteration = 0; iteration < 200; iteration++)
            {
                var rd = new double[n]; var rp = new double[q]; var re = new double[p];
                for (int i = 0; i < n; i++) { rd[i] = g[i]; for (int j = 0; j < n; j++) rd[i] += h[i, j] * x[j]; }
                for (int k = 0; k < q; k++) { rp[k] = sign[k] * (Row(ineq[k], x) - c[ineq[k], n]) + s[k]; for (int j = 0; j < n; j++) rd[j] += sign[k] * c[ineq[k], j] * z[k]; }
                for (int k = 0; k < p; k++) { re[k] = Row(eq[k], x) - c[eq[k], n]; for (int j = 0; j < n; j++) rd[j] += c[eq[k], j] * y[k]; }
                double mu = q > 0 ? s.Zip(z, (a, b) => a * b).Sum() / q : 0;
                if (rd.Concat(rp).Concat(re).All(v => Math.Abs(v) <= eps * scale) && mu <= eps * scale)
                {
                    for (int k = 0; k < q; k++) lambda[ineq[k]] = sign[k] * z[k];
                    for (int k = 0; k < p; k++) lambda[eq[k]] = y[k];
                    return 1;
                }
                // Reduced Newton system [H + G'(Z/S)G, E'; E, 0] in (dx, dy); ds and dz follow.
                var kkt = new double[n + p, n + p];
                for (int i = 0; i < n; i++) { for (int j = 0; j < n; j++) kkt[i, j] = h[i, j]; kkt[i, i] += 1e-13 * scale; }
                for (int k = 0; k < q; k++)
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++) kkt[i, j] += c[ineq[k], i] * c[ineq[k], j] * z[k] / s[k];
                for (int k = 0; k < p; k++) { for (int j = 0; j < n; j++) kkt[n + k, j] = kkt[j, n + k] = c[eq[k], j]; kkt[n + k, n + k] = -1e-13 * scale; }
                double[] dx = null, dy = null, ds = null, dz = null;
                void Direction(double[] rc)
                {
                    var rhs = new double[n + p];
                    for (int i = 0; i < n; i++) rhs[i] = -rd[i];
                    for (int k = 0; k < q; k++)
                    {
                        double w = (z[k] * rp[k] - rc[k]) / s[k];
                        for (int i = 0; i < n; i++) rhs[i] -= sign[k] * c[ineq[k], i] * w;
                    }
                    for (int k = 0; k < p; k++) rhs[n + k] = -re[k];
                    double[] solution = Linear(kkt, rhs);
                    if (solution == null) throw new ArithmeticException();
                    dx = solution.Take(n).ToArray(); dy = solution.Skip(n).ToArray();
                    ds = new double[q]; dz = new double[q];
                    for (int k = 0; k < q; k++)
                    {
                        ds[k] = -rp[k] - sign[k] * Row(ineq[k], dx);
                        dz[k] = -(rc[k] + z[k] * ds[k]) / s[k];
                    }
                }
                double Boundary()
                {
                    double alpha = 1;
                    for (int k = 0; k < q; k++)
                    {
                        if (ds[k] < 0) alpha = Math.Min(alpha, -s[k] / ds[k]);
                        if (dz[k] < 0) alpha = Math.Min(alpha, -z[k] / dz[k]);
                    }
                    return alpha;
                }
                try
                {
                    Direction(s.Zip(z, (a, b) => a * b).ToArray());
                    double affine = Boundary(), sigma = 0;
                    if (q > 0)
                    {
                        double muAffine = Enumerable.Range(0, q).Sum(k => (s[k] + affine * ds[k]) * (z[k] + affine * dz[k])) / q;
                        sigma = Math.Pow(muAffine / mu, 3);
                        double[] corrector = Enumerable.Range(0, q).Select(k => s[k] * z[k] + ds[k] * dz[k] - sigma * mu).ToArray();
                        Direction(corrector);
                    }
                }
                catch (ArithmeticException) { break; }
                double step = Math.Min(1, .99 * Boundary());
                for (int i = 0; i < n; i++) x[i] += step * dx[i];
                for (int k = 0; k < p; k++) y[k] += step * dy[k];
                for (int k = 0; k < q; k++) { s[k] += step * ds[k]; z[k] += step * dz[k]; }
                if (!x.All(Finite)) break;
            }
            return -3;
        }

        /// <summary>Gaussian elimination with partial pivoting; null for a singular matrix.</summary>
        static double[] Linear(double[,] matrix, double[] rhs)
        {
            int n = rhs.Length; var a = (double[,])matrix.Clone(); var b = (double[])rhs.Clone();
            for (int r = 0; r < n; r++)
            {
                int pivot = r;
                for (int i = r + 1; i < n; i++) if (Math.Abs(a[i, r]) > Math.Abs(a[pivot, r])) pivot = i;
                if (!(Math.Abs(a[pivot, r]) > 1e-300)) return null;
                for (int j = 0; j < n; j++) { double t = a[r, j]; a[r, j] = a[pivot, j]; a[pivot, j] = t; }
                double tb = b[r]; b[r] = b[pivot]; b[pivot] = tb;
                for (int i = r + 1; i < n; i++)
                {
                    double f = a[i, r] / a[r, r];
                    for (int j = r; j < n; j++) a[i, j] -= f * a[r, j];
                    b[i] -= f * b[r];
                }
            }
            var x = new double[n];
            for (int r = n - 1; r >= 0; r--)
            {
                double sum = b[r];
                for (int j = r + 1; j < n; j++) sum -= a[r, j] * x[j];
                x[r] = sum / a[r, r];
            }
            return x.All(Finite) ? x : null;
        }

        public static void minnlccreate(double[] x, out minnlcstate state)
        {
            Require(x.Length > 0 && x.All(Finite), "X must be a nonempty finite vector");
            state = new minnlcstate
            {
                x = (double[])x.Clone(),
                lower = Enumerable.Repeat(double.NegativeInfinity, x.Length).ToArray(),
                upper = Enumerable.Repeat(double.PositiveInfinity, x.Length).ToArray()
            };
        }

        /// <summary>SQP is the only algorithm this stand-in has.</summary>
        public static void minnlcsetalgosqp(minnlcstate state) { }

        public static void minnlcsetbc(minnlcstate state, double[] bndl, double[] bndu)
        {
            Require(bndl.Length == state.x.Length && bndu.Length == state.x.Length, "bounds do not match N");
            Require(bndl.Zip(bndu, (l, u) => !double.IsNaN(l) && !double.IsNaN(u) && l <= u).All(v => v), "bounds are NaN or crossed");
            state.lower = (double[])bndl.Clone(); state.upper = (double[])bndu.Clone();
        }

        public static void minnlcsetcond(minnlcstate state, double epsx, int maxits)
        {
            Require(Finite(epsx) && epsx >= 0 && maxits >= 0, "epsx or maxits is invalid");
            state.epsx = epsx; state.maxits = maxits;
        }

        public static void minnlcsetlc(minnlcstate state, double[,] c, int[] ct)
        {
            CheckRows(c, ct, state.x.Length);
            state.c = (double[,])c.Clone(); state.ct = (int[])ct.Clone();
        }

        public static void minnlcsetnlc(minnlcstate state, int nlec, int nlic)
        {
            Require(nlec >= 0 && nlic >= 0, "constraint counts are negative");
            state.equalities = nlec; state.inequalities = nlic;
        }

        /// <summary>
        /// Minimises fi[0] under the box, the linear rows and fi[1..nlec] = 0, fi[nlec+1..] &lt;= 0.
        /// Each iteration solves a QP on the linearised constraints, each made elastic so the QP
        /// stays feasible, with a damped-BFGS Hessian, then backtracks on an L1 merit where a NaN
        /// value counts as worse. Exceptions from the callback propagate unchanged.
        /// </summary>
        public static void minnlcoptimize(minnlcstate state, ndimensional_jac jac, ndimensional_rep rep, object obj)
        {
            int n = state.x.Length, m = state.ct.Length, k = state.equalities + state.inequalities;
            // Equalities enter as the two inequalities c <= 0 and -c <= 0.
            int[] source = Enumerable.Range(1, state.equalities).SelectMany(i => new[] { i, -i }).Concat(Enumerable.Range(state.equalities + 1, state.inequalities)).ToArray();
            int e = source.Length;
            double[] x = state.x.Select((v, i) => Math.Max(state.lower[i], Math.Min(state.upper[i], v))).ToArray();
            double[] f; double[,] d;
            void Evaluate(double[] at, out double[] values, out double[,] derivatives)
            {
                values = new double[1 + k]; derivatives = new double[1 + k, n];
                jac(at, values, derivatives, obj);
            }
            double Constraint(double[] values, int r) => Math.Sign(source[r]) * values[Math.Abs(source[r])];
            double Violation(double[] at, double[] values)
            {
                double sum = 0;
                for (int r = 0; r < e; r++) sum += Math.Max(0, Constraint(values, r));
                for (int i = 0; i < m; i++)
                {
                    double slack = -state.c[i, n];
                    for (int j = 0; j < n; j++) slack += state.c[i, j] * at[j];
                    sum += state.ct[i] == 0 ? Math.Abs(slack) : Math.Max(0, state.ct[i] < 0 ? slack : -slack);
                }
                return sum;
            }
            Evaluate(x, out f, out d);
            if (!f.All(Finite)) { state.x = x; state.termination = -8; return; }
            var hessian = new double[n, n];
            for (int i = 0; i < n; i++) hessian[i, i] = 1;
            double rho = 1e3;
            state.termination = 5;
            // An iteration limit of 0 stops this stub after 1000 iterations with termination 5,
            // whereas ALGLIB takes a MaxIts of 0 as no limit on iterations.
            for (int iteration = 0; iteration < (state.maxits == 0 ? 1000 : state.maxits); iteration++)
            {
                // QP in (step, elastic slacks): rows are the linear rows, the box, and each
                // linearised constraint c + grad·step - t <= 0 with t >= 0 priced at rho.
                int v = n + e;
                var rows = new System.Collections.Generic.List<(double[] row, double rhs, int type)>();
                for (int i = 0; i < m; i++)
                {
                    var row = new double[v + 1]; double rhs = state.c[i, n];
                    for (int j = 0; j < n; j++) { row[j] = state.c[i, j]; rhs -= state.c[i, j] * x[j]; }
                    rows.Add((row, rhs, state.ct[i]));
                }
                for (int j = 0; j < n; j++)
                {
                    var row = new double[v + 1]; row[j] = 1;
                    if (!double.IsInfinity(state.upper[j])) rows.Add((row, state.upper[j] - x[j], -1));
                    if (!double.IsInfinity(state.lower[j])) rows.Add((row, state.lower[j] - x[j], 1));
                }
                int first = rows.Count;
                for (int r = 0; r < e; r++)
                {
                    var row = new double[v + 1];
                    for (int j = 0; j < n; j++) row[j] = Math.Sign(source[r]) * d[Math.Abs(source[r]), j];
                    row[n + r] = -1; rows.Add((row, -Constraint(f, r), -1));
                    var positive = new double[v + 1]; positive[n + r] = 1; rows.Add((positive, 0, 1));
                }
                var a = new double[rows.Count, v + 1];
                for (int i = 0; i < rows.Count; i++) { for (int j = 0; j < v; j++) a[i, j] = rows[i].row[j]; a[i, v] = rows[i].rhs; }
                var h = new double[v, v];
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) h[i, j] = hessian[i, j];
                double[] g = Enumerable.Range(0, v).Select(j => j < n ? d[0, j] : rho).ToArray();
                if (SolveQP(h, g, a, rows.Select(r => r.type).ToArray(), 1e-10, out double[] qp, out double[] lambda) <= 0) { state.termination = -3; break; }
                double[] step = qp.Take(n).ToArray(), multiplier = Enumerable.Range(0, e).Select(r => lambda[first + 2 * r]).ToArray();
                double elastic = qp.Skip(n).Sum();
                if (step.All(s => Math.Abs(s) <= state.epsx)) { state.termination = 2; break; }
                // The merit weighs the violation by twice the largest multiplier, which keeps the
                // steps along a curved constraint from being cut short.
                double penalty = 2 * multiplier.DefaultIfEmpty().Max() + 1e-6;
                double merit = f[0] + penalty * Violation(x, f);
                double predicted = Math.Max(0, -step.Zip(g, (s, gj) => s * gj).Sum() + penalty * (Violation(x, f) - elastic));
                bool accepted = false; double[] next = null, nextF = null; double[,] nextD = null;
                for (double alpha = 1; alpha >= 1e-10; alpha /= 2)
                {
                    next = x.Zip(step, (xi, s) => xi + alpha * s).ToArray();
                    Evaluate(next, out nextF, out nextD);
                    double trial = nextF[0] + penalty * Violation(next, nextF);
                    if (trial <= merit - 1e-4 * alpha * predicted) { accepted = true; break; }
                }
                if (!accepted) { state.termination = 7; break; }
                // Damped BFGS on the Lagrangian gradient, which keeps the Hessian positive definite.
                double[] sx = next.Zip(x, (a1, b1) => a1 - b1).ToArray(), yx = new double[n], bs = new double[n];
                for (int j = 0; j < n; j++)
                {
                    yx[j] = nextD[0, j] - d[0, j];
                    for (int r = 0; r < e; r++) yx[j] += multiplier[r] * Math.Sign(source[r]) * (nextD[Math.Abs(source[r]), j] - d[Math.Abs(source[r]), j]);
                    for (int i = 0; i < n; i++) bs[j] += hessian[j, i] * sx[i];
                }
                double curvature = sx.Zip(bs, (a1, b1) => a1 * b1).Sum(), product = sx.Zip(yx, (a1, b1) => a1 * b1).Sum();
                if (curvature > 1e-16 && yx.All(Finite))
                {
                    if (product < .2 * curvature)
                    {
                        double theta = .8 * curvature / (curvature - product);
                        for (int j = 0; j < n; j++) yx[j] = theta * yx[j] + (1 - theta) * bs[j];
                        product = sx.Zip(yx, (a1, b1) => a1 * b1).Sum();
                    }
                    for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) hessian[i, j] += yx[i] * yx[j] / product - bs[i] * bs[j] / curvature;
                }
                x = next; f = nextF; d = nextD;
                // This stub calls the report callback after every accepted step whenever one is
                // given, whereas ALGLIB calls it only after reporting is switched on with
                // minnlcsetxrep.
                rep?.Invoke(x, f[0], obj);
                // A price that left the linearised constraints slack-bound is raised for the next step.
                if (elastic > 1e-9 && rho < 1e8) rho *= 10;
                if (sx.All(s => Math.Abs(s) <= state.epsx)) { state.termination = 2; break; }
            }
            state.x = x;
        }

        public static void minnlcresults(minnlcstate state, out double[] x, out minnlcreport rep)
        {
            x = (double[])state.x.Clone();
            rep = new minnlcreport { terminationtype = state.termination };
        }
    }
}
