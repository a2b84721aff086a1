/*
 * Plain data holders: a settings object with numeric defaults and an iteration cap, and a point
 * record grouping validity, a reason, payload, margin, a vehicle, an open-loop prefix result and
 * three arrays.
 */
using BetterRocket.Numerics;

namespace BetterRocket.Core.AscentInternal {
    internal sealed class CoupledSettings {
        public double drag=400,marginSafety=.05,trust=.04,stepTolerance=1e-7,minimumTwr=1.15,budgetMs=1000;
        public int maxIterations=80;
        public bool finiteDifferenceGradient;
    }
    internal sealed class CoupledPoint {
        public bool valid; public string reason=""; public double payload,margin; public Engine engine; public Prediction prediction; public Vehicle vehicle=new Vehicle(); public PrefixResult prefix=new PrefixResult(); public double[] x=new double[0],y=new double[0],z=new double[0];
    }
}
