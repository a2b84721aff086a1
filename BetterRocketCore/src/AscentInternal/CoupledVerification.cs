/*
 * Re-simulates a candidate ascent from its prepared starting state, using a fixed-step
 * fourth-order Runge–Kutta integrator that steers along the point's predicted thrust direction. It
 * then scores the end state against the engine's orbit targets. Check copies the open-loop
 * settings with a quarter-second step and lets OpenLoop.Prepare supply the starting state. It then
 * walks each remaining phase as a coast segment followed by a burn. It returns pass or fail with
 * the mass residual, propellant margin, lowest altitude and terminal residuals.
 */
namespace BetterRocket.Core.AscentInternal;
using System;
using System.Linq;
using BetterRocket.Numerics;
using static System.Math;

internal static class CoupledVerification
{
    /// <summary>
    /// Position and velocity pair, with the addition and scalar product that the Runge–Kutta
    /// combination needs.
    /// </summary>
    private struct State(V r, V v)
    {
        public V R = r;
        public V V = v;
        public static State operator +(State a, State b) => new(a.R + b.R, a.V + b.V);
        public static State operator *(double a, State b) => new(a * b.R, a * b.V);
    }
    public static CoupledValidation Check(CoupledPoint point, SequentialModel model, CoupledSettings cfg, OpenLoopSettings open, Action checkpoint)
    {
        var s = new OpenLoopSettings
        {
            verticalSpeed = open.verticalSpeed, altitude = open.altitude, minimumPitch = open.minimumPitch,
            turnRate = open.turnRate, pressureEffects = open.pressureEffects, step = .25, Checkpoint = checkpoint
        };
        var pre = OpenLoop.Prepare(point.vehicle, s);
        var prediction = point.prediction;
        var omega = prediction.W.Norm;
        // Maps integration time onto the prediction's time axis, because the prepared state starts
        // at pre.time rather than at the prefix's end.
        var offset = pre.time - point.prefix.time;
        // Evaluates cos(ωa)·UK + sin(ωa)/ω·W. When ω is near zero, sin(ωa)/ω is replaced by its
        // limit a, which avoids dividing by zero.
        V Direction(double t) { var a = t + offset - prediction.K; return Cos(omega * a) * prediction.UK + (omega > 1e-10 ? Sin(omega * a) / omega : a) * prediction.W; }
        State y = new(new(pre.r[0], pre.r[1], pre.r[2]), new(pre.v[0], pre.v[1], pre.v[2]));
        var elapsed = 0.0;
        var minimumAltitude = pre.minimumAltitude;
        State Derivative(double dt, State y, ref Phase phase, bool coast, ref double stageTime, ref double start)
        {
            // A coast gives zero thrust; otherwise acceleration is thrust over the mass left after
            // Flow·(stageTime+dt) has burned.
            var acceleration = coast ? 0 : phase.thrust / (phase.mass - phase.Flow * (stageTime + dt));
            return new(y.V, -point.vehicle.mu / Pow(y.R.Norm, 3) * y.R + acceleration * Direction(start + stageTime + dt));
        }
        for (int i = 0; i < pre.remainingVehicle.phases.Length; i++)
        {
            var phase = pre.remainingVehicle.phases[i];
            // Only the last phase burns for the fraction z[4] of its duration, so z[4]=0.5 halves
            // it.
            var full = phase.Duration * (i == pre.remainingVehicle.phases.Length - 1 ? point.z[4] : 1);
            foreach (var coast in new[] { true, false })
            {
                var duration = coast ? phase.coast : full;
                var d = 0.0;
                var start = elapsed;
                while (d < duration - 1e-10)
                {
                    checkpoint();
                    // Shortens the final step so d lands on duration; the 1e-10 slack stops a
                    // rounding leftover from adding a tiny extra step.
                    var h = Min(.25, duration - d);
                    var k1 = Derivative(0, y, ref phase, coast, ref d, ref start);
                    var k2 = Derivative(h / 2, y + h / 2 * k1, ref phase, coast, ref d, ref start);
                    var k3 = Derivative(h / 2, y + h / 2 * k2, ref phase, coast, ref d, ref start);
                    var k4 = Derivative(h, y + h * k3, ref phase, coast, ref d, ref start);
                    y += h / 6 * (k1 + 2 * k2 + 2 * k3 + k4);
                    d += h;
                    // Altitude is sampled only at whole steps, not at Runge–Kutta substeps.
                    minimumAltitude = Min(minimumAltitude, y.R.Norm - point.vehicle.radius);
                }
                elapsed += duration;
            }
        }
        var normal = point.engine.Normal;
        var hat = y.R.Unit;
        // Terminal errors are radius, radial speed, in-plane horizontal speed, and out-of-plane
        // position and velocity.
        var residual = new[]
        {
            y.R.Norm - point.engine.TargetRadius, V.Dot(hat, y.V) - point.engine.TargetRadialSpeed,
            V.Dot(V.Cross(normal, hat), y.V) - point.engine.TargetSpeed, V.Dot(normal, y.R), V.Dot(normal, y.V)
        };
        var actual = model.Evaluate(point.x, point.payload).LaunchMass;
        var finalPhase = pre.remainingVehicle.phases.Last();
        var finalStart = point.vehicle.phases.Last();
        // Rocket-equation delta-v from the mass left after burning z[4] of the final propellant,
        // taken against the full vehicle's final-phase dry mass, less the drag allowance.
        var margin = 9.80665 * finalPhase.isp * Log((finalPhase.mass - finalPhase.propellant * point.z[4]) / (finalStart.mass - finalStart.propellant)) - cfg.drag;
        var mass = actual - point.vehicle.phases[0].mass;
        return new()
        {
            passed = Abs(mass) < Numbers.MassTolerance(actual) && margin >= -.1 && minimumAltitude >= -.001 &&
                Abs(residual[0]) <= 10 && Abs(residual[3]) <= 10 && new[] { 1, 2, 4 }.All(i => Abs(residual[i]) <= .1) &&
                pre.liftoffTwr >= cfg.minimumTwr, massResidual = mass, margin = margin,
            minimumAltitude = minimumAltitude, residual = residual, r = y.R.Array, v = y.V.Array,
            positionDifference = (y.R - prediction.R).Norm, velocityDifference = (y.V - prediction.V).Norm
        };
    }
}
