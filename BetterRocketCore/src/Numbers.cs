/*
 * Numeric helpers: a finiteness test, and tolerances taken as the larger of a fixed floor and 1e-8
 * of the magnitude; e.g. mass 1e6 gives 0.01.
 */
using System;

namespace BetterRocket.Core {
    public static class Numbers {
        public static bool Finite(double x) => !(double.IsNaN(x) || double.IsInfinity(x));
        public static double MassTolerance(double mass)
            => Math.Max(1e-3, 1e-8 * Math.Abs(mass));
        public static double VelocityTolerance(double velocity)
            => Math.Max(1e-2, 1e-8 * Math.Abs(velocity));
    }
}
