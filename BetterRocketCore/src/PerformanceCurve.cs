/*
 * Holds the engine and ascent data for an orbit solve and checks it on construction, throwing
 * ArgumentException on bad input. PerformanceCurve interpolates keyed values. EngineCurveData
 * turns Isp and throttle curves into the ratio of Isp at a given pressure to vacuum Isp.
 * PhasePressureData weights each engine's thrust components by that ratio to get a net thrust
 * ratio. AscentEnvironment interpolates pressure by altitude, and OrbitRequest checks its inputs,
 * including the target conic that ConicTarget derives as insertion velocity components.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterRocket.Core
{
    /// <summary>A cubic Hermite curve that holds its end values outside the key range.</summary>
    public sealed class PerformanceCurve
    {
        /// <summary>
        /// Keys are strictly increasing; incoming and outgoing hold one tangent per key, measured
        /// per unit of key.
        /// </summary>
        readonly double[] keys, values, incoming, outgoing;
        public PerformanceCurve(IEnumerable<double> keys, IEnumerable<double> values, IEnumerable<double> incoming = null, IEnumerable<double> outgoing = null)
        {
            this.keys = keys.ToArray();
            this.values = values.ToArray();
            // Omitted tangents default to zero, which flattens the curve at every key.
            this.incoming = incoming != null ? incoming.ToArray() : new double[this.keys.Length];
            this.outgoing = outgoing != null ? outgoing.ToArray() : new double[this.keys.Length];
            // Keys and values must be finite, but tangents may be infinite (which selects the hold
            // branch in Evaluate), though not NaN; the Range count is Length-1, or 0 when empty,
            // so an empty curve is accepted.
            if (this.keys.Length != this.values.Length || this.incoming.Length != this.keys.Length || this.outgoing.Length != this.keys.Length ||
                this.keys.Concat(this.values).Any(v => !Numbers.Finite(v)) || this.incoming.Concat(this.outgoing).Any(double.IsNaN) ||
                Enumerable.Range(1, this.keys.Length > 0 ? this.keys.Length - 1 : 0).Any(i => this.keys[i] <= this.keys[i - 1]))
                throw new ArgumentException("Invalid engine curve keys.");
        }
        public int Count { get { return keys.Length; } }
        public double Evaluate(double x)
        {
            // An empty curve evaluates to 0; EngineCurveData relies on this for its default
            // throttle curves.
            if (keys.Length == 0) return 0;
            if (x <= keys[0]) return values[0];
            if (x >= keys[keys.Length - 1]) return values[values.Length - 1];
            // BinarySearch returns the complement of the first larger key's index, and because x
            // lies strictly inside the key range, i falls between 1 and Length-1.
            int exact = Array.BinarySearch(keys, x);
            if (exact >= 0) return values[exact];
            int i = ~exact;
            // t runs from 0 to 1 across the segment; tangents are multiplied by dx below to
            // rescale them from per-key units to per-t units.
            double dx = keys[i] - keys[i - 1], t = (x - keys[i - 1]) / dx;
            double t2 = t * t, t3 = t2 * t;
            // A non-finite adjacent tangent holds the previous key's value.
            if (!Numbers.Finite(outgoing[i - 1]) || !Numbers.Finite(incoming[i]))
                return values[i - 1];
            // Cubic Hermite basis; with keys [0, 1], values [320, 280], zero tangents and x =
            // 0.25, the weights are 0.84375 and 0.15625, giving 320*0.84375 + 280*0.15625 =
            // 313.75.
            return (2 * t3 - 3 * t2 + 1) * values[i - 1] + (t3 - 2 * t2 + t) * dx * outgoing[i - 1] + (-2 * t3 + 3 * t2) * values[i] + (t3 - t2) * dx * incoming[i];
        }
    }

    /// <summary>
    /// Holds one engine's Isp curve and optional throttle curves; missing throttle curves become
    /// empty curves, which evaluate to 0.
    /// </summary>
    public sealed class EngineCurveData
    {
        public EngineCurveData(string id, PerformanceCurve isp, PerformanceCurve throttleStrength = null, PerformanceCurve throttleIsp = null,
            bool useThrottle = false, string unsupportedReason = "", bool fuelThrustCurve = false)
        { Id = id; Isp = isp; ThrottleStrength = throttleStrength ?? new PerformanceCurve(new double[0], new double[0]); ThrottleIsp = throttleIsp ?? new PerformanceCurve(new double[0], new double[0]); UseThrottle = useThrottle; UnsupportedReason = unsupportedReason; FuelThrustCurve = fuelThrustCurve; }
        public string Id { get; }
        public PerformanceCurve Isp { get; }
        public PerformanceCurve ThrottleStrength { get; }
        public PerformanceCurve ThrottleIsp { get; }
        public bool UseThrottle { get; }
        public string UnsupportedReason { get; }
        public bool FuelThrustCurve { get; }
        public double IspRatio(double pressureAtm, double throttle)
        {
            // With UseThrottle, Isp is scaled by 1 + (ThrottleIsp(throttle) - 1) times
            // ThrottleStrength(p) clamped to 0..1; for example, ThrottleIsp 0.9 with strength 0.5
            // gives a factor of 0.95, while empty default curves give strength 0 and a factor of
            // 1.
            Func<double, double> f = p => Isp.Evaluate(p) * (UseThrottle ? 1 + (ThrottleIsp.Evaluate(throttle) - 1) * Math.Max(0, Math.Min(1, ThrottleStrength.Evaluate(p))) : 1);
            // Vacuum (pressure 0) is the reference; writing the test as !(vacuum > 0) also rejects
            // NaN.
            double vacuum = f(0);
            if (!(vacuum > 0)) throw new ArgumentException("Engine has no positive vacuum Isp: " + Id);
            // Isp 320 in vacuum and 280 at 1 atm give a ratio of 0.875 at pressureAtm 1.
            double ratio = f(pressureAtm) / vacuum;
            if (!(ratio > 0) || !Numbers.Finite(ratio)) throw new ArgumentException("Engine has nonpositive pressure Isp: " + Id);
            return ratio;
        }
    }

    /// <summary>One engine's curves, thrust direction components and throttle.</summary>
    public sealed class PressureEngine
    {
        public PressureEngine(EngineCurveData curve, double x, double y, double z, double throttle)
        { Curve = curve; X = x; Y = y; Z = z; Throttle = throttle; }
        public EngineCurveData Curve { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Throttle { get; }
    }

    /// <summary>Pressure-dependent net-force model for one physics phase.</summary>
    public sealed class PhasePressureData
    {
        /// <summary>
        /// The engines are snapshotted into a read-only array.
        /// </summary>
        public PhasePressureData(IEnumerable<PressureEngine> engines) { Engines = Array.AsReadOnly(engines.ToArray()); }
        public IReadOnlyList<PressureEngine> Engines { get; }
        /// <summary>
        /// Returns the first nonempty reason; FirstOrDefault yields null when none exists, and ??
        /// turns that into an empty string.
        /// </summary>
        public string UnsupportedReason { get { return Engines.Select(e => e.Curve.UnsupportedReason).FirstOrDefault(s => s.Length > 0) ?? ""; } }
        public bool HasFuelThrustCurve { get { return Engines.Any(e => e.Curve.FuelThrustCurve); } }
        /// <summary>Magnitude of the Isp-weighted net thrust divided by the magnitude of the vacuum net thrust.</summary>
        public double ThrustRatio(double pressureAtm)
        {
            // Each engine's X, Y, Z are summed twice: weighted by its Isp ratio at this pressure,
            // and unweighted as the vacuum reference.
            if (Engines.Count == 0) throw new ArgumentException("No engine pressure curves were captured for this phase.");
            double fx = 0, fy = 0, fz = 0, nx = 0, ny = 0, nz = 0;
            foreach (PressureEngine e in Engines)
            {
                double weight = e.Curve.IspRatio(pressureAtm, e.Throttle);
                fx += weight * e.X; fy += weight * e.Y; fz += weight * e.Z;
                nx += e.X; ny += e.Y; nz += e.Z;
            }
            double vacuumMagnitude = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (!(vacuumMagnitude > 0)) throw new ArgumentException("Engine pressure snapshot has zero net thrust.");
            // The ratio is of vector magnitudes, so off-axis engines count through the net vector;
            // two engines along (0,0,1) with ratios 0.8 and 0.9 give 1.7 / 2 = 0.85, and engines
            // that cancel throw at the check above.
            return Math.Sqrt(fx * fx + fy * fy + fz * fz) / vacuumMagnitude;
        }
    }

    /// <summary>Immutable ascent environment: body constants and a pressure-by-altitude table.</summary>
    public sealed class AscentEnvironment
    {
        /// <summary>
        /// Altitudes are strictly increasing, with one nonnegative pressure in atmospheres per
        /// altitude; both may be empty.
        /// </summary>
        readonly double[] altitude, pressure;
        public AscentEnvironment(string body, double mu, double radius, double rotation, double latitude, double padAltitude,
            IEnumerable<double> altitude = null, IEnumerable<double> pressureAtm = null)
        {
            BodyName = body; Mu = mu; Radius = radius; Rotation = rotation; Latitude = latitude; PadAltitude = padAltitude;
            this.altitude = altitude != null ? altitude.ToArray() : new double[0];
            this.pressure = pressureAtm != null ? pressureAtm.ToArray() : new double[0];
            // Mu and radius must be positive and finite, latitude strictly inside ±90, pad
            // altitude finite and nonnegative, and the table of matching length with finite,
            // nonnegative entries and strictly increasing altitudes.
            if (!(mu > 0) || !(radius > 0) || !Numbers.Finite(mu) || !Numbers.Finite(radius) || !Numbers.Finite(rotation) || Math.Abs(latitude) >= 90 ||
                !Numbers.Finite(latitude) || !Numbers.Finite(padAltitude) || padAltitude < 0 || pressure.Length != this.altitude.Length ||
                this.altitude.Concat(pressure).Any(v => !Numbers.Finite(v) || v < 0) || Enumerable.Range(1, this.altitude.Length > 0 ? this.altitude.Length - 1 : 0).Any(i => this.altitude[i] <= this.altitude[i - 1]))
                throw new ArgumentException("Invalid captured ascent environment.");
        }
        public string BodyName { get; }
        public double Mu { get; }
        public double Radius { get; }
        public double Rotation { get; }
        public double Latitude { get; }
        public double PadAltitude { get; }
        /// <summary>
        /// Only the pressure at the lowest tabulated altitude decides this.
        /// </summary>
        public bool HasAtmosphere { get { return pressure.Length > 0 && pressure[0] > 0; } }
        public double PressureAtAltitude(double h)
        {
            // An empty table means no pressure anywhere; heights outside the table hold its end
            // values.
            if (pressure.Length == 0) return 0;
            if (h <= altitude[0]) return pressure[0];
            if (h >= altitude[altitude.Length - 1]) return pressure[pressure.Length - 1];
            int exact = Array.BinarySearch(altitude, h);
            if (exact >= 0) return pressure[exact];
            int i = ~exact;
            // Linear interpolation; with altitudes [0, 1000] and pressures [1, 0.8], h = 250 gives
            // 1 - 0.2*0.25 = 0.95.
            return pressure[i - 1] + (pressure[i] - pressure[i - 1]) * (h - altitude[i - 1]) / (altitude[i] - altitude[i - 1]);
        }
        /// <summary>
        /// Goes back through the constructor, so the new pad height gets the same validation and
        /// the table is copied again.
        /// </summary>
        public AscentEnvironment WithPadAltitude(double height) { return new AscentEnvironment(BodyName, Mu, Radius, Rotation, Latitude, height, altitude, pressure); }
    }

    /// <summary>Gravity turn configuration.</summary>
    public sealed class AscentSettings
    {
        public double VerticalSpeed { get; set; } = 50;
        public double TurnAltitude { get; set; } = 30000;
        public double MinimumPitch { get; set; } = 20;
        /// <summary>Launch latitude in degrees; NaN inherits the captured vessel latitude.</summary>
        public double LaunchLatitude { get; set; } = double.NaN;
        public double TurnRate { get; set; }
        /// <summary>Inbound insertions use the descending radial velocity direction.</summary>
        public bool Inbound { get; set; }
        public double DragAllowance { get; set; } = 400;
        public double MinimumTwr { get; set; } = 1.15;
        /// <summary>
        /// MemberwiseClone is shallow, but every property here is a double or bool, so the copy is
        /// fully independent.
        /// </summary>
        public AscentSettings Copy() { return (AscentSettings)MemberwiseClone(); }
        public void Validate()
        {
            // LaunchLatitude is checked separately because NaN is a legal value for it.
            double[] values = { VerticalSpeed, TurnRate, TurnAltitude, MinimumPitch, DragAllowance, MinimumTwr };
            if (values.Any(v => !Numbers.Finite(v)) || VerticalSpeed <= 0 || TurnRate < 0 || TurnAltitude <= 0 || MinimumPitch <= 0 || MinimumPitch >= 90 ||
                DragAllowance < 0 || MinimumTwr <= 0 || (!double.IsNaN(LaunchLatitude) && (!Numbers.Finite(LaunchLatitude) || Math.Abs(LaunchLatitude) >= 90)))
                throw new ArgumentException("Invalid ascent settings: speed/altitude/TWR must be positive, pitch between 0 and 90 degrees, and turn rate/drag nonnegative.");
        }
        /// <summary>TWR-dependent turn rate: 0.35 up to TWR 1.15, rising linearly to 0.5 at TWR 1.2 and to 0.8 at TWR 1.5.</summary>
        public static double AutomaticRate(double twr)
        {
            if (twr <= 1.15) return 0.35;
            // The pieces join at the breakpoints: TWR 1.2 gives 0.35 + 0.15 = 0.5, and TWR 1.3
            // gives 0.6.
            if (twr < 1.2) return 0.35 + 3 * (twr - 1.15);
            if (twr < 1.5) return 0.5 + twr - 1.2;
            return 0.8;
        }
    }

    public sealed class OrbitRequest
    {
        public OrbitRequest(SequentialModel model, AscentEnvironment environment, AscentSettings ascent, double mass, double periapsis, double apoapsis,
            double insertionAltitude, double inclination, IEnumerable<double> coasts, IEnumerable<bool> fixedPhases = null, TimeSpan? timeLimit = null,
            bool escaping = false, double periapsisSpeedExcess = 0)
        {
            // The settings are copied before Validate, so later edits by the caller cannot reach
            // this request.
            Model = model; Environment = environment; Ascent = ascent.Copy(); Ascent.Validate(); TargetMass = mass; Periapsis = periapsis; Apoapsis = apoapsis;
            InsertionAltitude = insertionAltitude; Inclination = inclination; Escaping = escaping; PeriapsisSpeedExcess = periapsisSpeedExcess;
            Coasts = Array.AsReadOnly(coasts.ToArray());
            // Omitted fixed flags default to one false per model phase.
            FixedPhases = Array.AsReadOnly(fixedPhases != null ? fixedPhases.ToArray() : new bool[model.Count]);
            TimeLimit = timeLimit ?? TimeSpan.FromSeconds(1);
            // Coasts needs one nonnegative value per phase, with no coast before the first phase;
            // apoapsis is left to ConicTarget because escaping targets ignore it.
            if (new[] { mass, periapsis, insertionAltitude, inclination }.Any(v => !Numbers.Finite(v)) || mass <= 0 || inclination < 0 || inclination > 180 ||
                Coasts.Count != model.Count || FixedPhases.Count != model.Count || Coasts.Any(v => !Numbers.Finite(v) || v < 0) || Coasts[0] != 0 || TimeLimit <= TimeSpan.Zero)
                throw new ArgumentException("Invalid orbit inputs: mass must be positive, inclination valid, and coast before launch zero.");
            // Validate the target geometry before optimization starts.
            ConicTarget.AtInsertion(environment.Mu, environment.Radius, periapsis, apoapsis, insertionAltitude, escaping, periapsisSpeedExcess, Ascent.Inbound);
            double launchLatitude = double.IsNaN(Ascent.LaunchLatitude) ? environment.Latitude : Ascent.LaunchLatitude;
            // A direct launch needs inclination between |latitude| and 180 - |latitude|, with a
            // 1e-10 tolerance; latitude 28.5 allows 28.5 through 151.5.
            if (inclination < Math.Abs(launchLatitude) - 1e-10 || inclination > 180 - Math.Abs(launchLatitude) + 1e-10)
                throw new ArgumentException("Inclination does not permit a direct launch from the selected latitude.");
        }
        public SequentialModel Model { get; }
        public AscentEnvironment Environment { get; }
        public AscentSettings Ascent { get; }
        public double TargetMass { get; }
        public double Periapsis { get; }
        public double Apoapsis { get; }
        public double InsertionAltitude { get; }
        public double Inclination { get; }
        public bool Escaping { get; }
        public double PeriapsisSpeedExcess { get; }
        public IReadOnlyList<double> Coasts { get; }
        public IReadOnlyList<bool> FixedPhases { get; }
        public TimeSpan TimeLimit { get; }
    }

    public sealed class OrbitResult
    {
        /// <summary>
        /// Null sequences become empty read-only lists; Margin defaults to NaN.
        /// </summary>
        public OrbitResult(OptimizationResult optimization, double elapsed, double margin = double.NaN, double flightTime = 0,
            IEnumerable<double> residual = null, IEnumerable<double> position = null, IEnumerable<double> velocity = null)
        { Optimization = optimization; ElapsedMilliseconds = elapsed; Margin = margin; FlightTime = flightTime; TerminalResidual = Array.AsReadOnly((residual ?? new double[0]).ToArray()); Position = Array.AsReadOnly((position ?? new double[0]).ToArray()); Velocity = Array.AsReadOnly((velocity ?? new double[0]).ToArray()); }
        public OptimizationResult Optimization { get; }
        public double ElapsedMilliseconds { get; }
        public double Margin { get; }
        public double FlightTime { get; }
        public IReadOnlyList<double> TerminalResidual { get; }
        public IReadOnlyList<double> Position { get; }
        public IReadOnlyList<double> Velocity { get; }
    }

    /// <summary>
    /// Built only through AtInsertion, which returns the required tangential and radial speeds at
    /// the insertion radius.
    /// </summary>
    sealed class ConicTarget
    {
        private ConicTarget(double tangential, double radial) { TangentialSpeed = tangential; RadialSpeed = radial; }
        public double TangentialSpeed { get; }
        public double RadialSpeed { get; }

        /// <summary>Tangential and radial velocity for a target or parabolic/hyperbolic insertion state.</summary>
        public static ConicTarget AtInsertion(double mu, double radius, double periapsis, double apoapsis, double insertion, bool escaping = false, double periapsisSpeedExcess = 0, bool inbound = false)
        {
            // Altitudes become radii from the body's centre.
            double rp = radius + periapsis, r = radius + insertion;
            if (!Numbers.Finite(mu) || mu <= 0 || !Numbers.Finite(radius) || radius <= 0 || !Numbers.Finite(periapsis) ||
                periapsis < 0 || !Numbers.Finite(insertion) || insertion < periapsis) throw new ArgumentException("Insertion altitude must be at or above periapsis.");
            double tangential, radialSquared;
            if (escaping)
            {
                if (!Numbers.Finite(periapsisSpeedExcess) || periapsisSpeedExcess < 0) throw new ArgumentException("Periapsis speed excess must be finite and nonnegative.");
                // A parabolic orbit has periapsis speed √2 times circular speed, so the smallest
                // allowed excess is (√2 - 1) times circular; at circular speed 2000 m/s that is
                // about 828.43 m/s.
                double circularSpeed = Math.Sqrt(mu / rp), minimum = (Math.Sqrt(2) - 1) * circularSpeed;
                if (periapsisSpeedExcess < minimum - 1e-9) throw new ArgumentException("Escaping target needs a periapsis speed excess of at least " + (Math.Ceiling(minimum * 100) / 100).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " m/s (parabolic escape).");
                // Energy is clamped at 0 so that an excess inside the 1e-9 tolerance still counts
                // as parabolic.
                double vp = circularSpeed + periapsisSpeedExcess, specificEnergy = Math.Max(0, 0.5 * vp * vp - mu / rp);
                // Conservation of angular momentum rp·vp gives the tangential speed at radius r.
                tangential = rp * vp / r;
                // Equals v² - vt², with v² = 2(E + mu/r), factored so that it is exactly 0 at r =
                // rp.
                radialSquared = 2 * (r - rp) / (r * r) * (specificEnergy * (r + rp) + mu);
            }
            else
            {
                // Apoapsis is checked only here because escaping orbits have none.
                if (!Numbers.Finite(apoapsis) || apoapsis < periapsis || insertion > apoapsis) throw new ArgumentException("Insertion altitude must be between periapsis and apoapsis.");
                double ra = radius + apoapsis;
                // Angular momentum of the ellipse divided by r.
                tangential = Math.Sqrt(2 * mu * rp * ra / (rp + ra)) / r;
                // Vis-viva with semi-major axis (rp + ra)/2, minus the tangential part.
                radialSquared = mu * (2.0 / r - 2.0 / (rp + ra)) - tangential * tangential;
            }
            if (!Numbers.Finite(tangential) || !Numbers.Finite(radialSquared)) throw new ArgumentException("Orbit target exceeds the numerical range.");
            // Max(0) absorbs small negative rounding at periapsis or apoapsis; inbound targets get
            // a negative (descending) radial speed.
            return new ConicTarget(tangential, (inbound ? -1 : 1) * Math.Sqrt(Math.Max(0, radialSquared)));
        }
    }
}
