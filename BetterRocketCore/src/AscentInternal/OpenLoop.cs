/*
 * Simulates the open-loop start of an ascent from the pad. The vehicle rises vertically until its
 * surface-relative speed reaches a threshold, then pitch falls linearly from 90 degrees until a
 * target altitude or a minimum pitch ends the run. Prepare integrates a point-mass state with
 * fixed-step RK4 through the vehicle's burns and coasts, bisecting a step so each event lands on
 * its threshold. Its local functions share the captured state, time, phase index and elapsed burn
 * time. The result holds the handoff state, delta-v figures, an optional sampled path and a
 * vehicle cut down to the propellant left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterRocket.Numerics;

namespace BetterRocket.Core.AscentInternal {
    /// <summary>
    /// Prepare reads pitch values in degrees, turnRate in degrees per second (0 selects Rate) and
    /// step as the largest integration step; Checkpoint is invoked once per loop pass.
    /// </summary>
    internal sealed class OpenLoopSettings {
        public double verticalSpeed = 50, altitude = 30000, minimumPitch = 20;
        public double turnRate;
        public double step = 0.5;
        public bool pressureEffects, capturePath;
        public Action Checkpoint;
    }
    /// <summary>
    /// One captured sample: mode is "vertical" before the turn and "programmed" after, and isp is
    /// the effective value implied by the current thrust.
    /// </summary>
    internal sealed class PrefixPoint {
        public double t, pitch, mass, thrust, isp;
        public int phase;
        public double[] r = new double[0], v = new double[0];
        public string mode="";
    }
    /// <summary>
    /// handoffReason is "altitude" or "pitch"; remainingVehicle starts at the handoff r and v with
    /// the partly burnt phase reduced.
    /// </summary>
    internal sealed class PrefixResult {
        public double time, verticalEnd, turnRate, liftoffTwr, cost, vacuumEquivalentCost, pressureCostDifference, consumedKg, handoffPitch, minimumAltitude;
        public int handoffPhase,steps;
        public bool rateClamped; public string handoffReason="";
        public Vehicle remainingVehicle=new Vehicle();
        public double[] r= new double[0],v= new double[0];
        public List<PrefixPoint> path=new List<PrefixPoint>();
    }
    internal static class OpenLoop {
        /// <summary>
        /// Continuous piecewise pitch rate from liftoff TWR, from 0.35 up to 0.8 deg/s; e.g. TWR
        /// 1.17 gives 0.35+0.02*3=0.41, and TWR 1.3 gives 0.5+0.1=0.6.
        /// </summary>
        public static double Rate(double twr) => twr <= 1.15 ? 0.35 :
            (twr < 1.2 ? 0.35 + (twr-1.15)*3 :
            (twr < 1.5 ? 0.5 + (twr-1.2) : 0.8));
        /// <summary>
        /// Needs a pad start: no initial position and no coast on phase 0, and minimumPitch
        /// strictly between 0 and 90.
        /// </summary>
        public static PrefixResult Prepare(Vehicle vehicle, OpenLoopSettings cfg) {
            if (cfg.step <= 0 || cfg.verticalSpeed <= 0 || cfg.altitude <= 0 || cfg.minimumPitch <= 0 || cfg.minimumPitch >= 90 || cfg.turnRate < 0) throw new ArgumentException("Invalid open-loop settings");
            if (vehicle.initialR.Length != 0 || vehicle.phases[0].coast != 0) throw new ArgumentException("Prefix must start on pad without an initial coast");

            double latitude = vehicle.latitude * Math.PI / 180.0, inc = vehicle.inclination * Math.PI / 180.0;
            // Eastward share of the horizontal heading, cos(inc)/cos(lat); an inclination below
            // the latitude gives a value over 1, so no direct azimuth exists.
            double east = Math.Cos(inc) / Math.Cos(latitude);
            if (Math.Abs(east) > 1 + 1e-12) throw new ArgumentException("No direct launch azimuth");
            east = Math.Max(-1, Math.Min(1, east));
            double north = Math.Sqrt(Math.Max(0, 1 - east*east));
            // Earth rotation is about +z, so the pad starts with the surface velocity omega × r.
            V omega = new V(0,0,vehicle.rotation);
            V up = new V(Math.Cos(latitude), 0, Math.Sin(latitude));
            State state = new State((vehicle.radius + vehicle.padAltitude) * up,
                V.Cross(omega, (vehicle.radius + vehicle.padAltitude) * up), 0);
            var result = new PrefixResult{minimumAltitude=vehicle.padAltitude};
            // The first phase carrying propellant lifts off; a coast on it or on any phase before
            // it is rejected.
            int first = Array.FindIndex(vehicle.phases, p => p.propellant > 0);
            if (first < 0 || vehicle.phases.Take(first + 1).Any(p => p.coast > 0)) throw new ArgumentException("No flight coast is allowed before liftoff.");
            Phase liftP = vehicle.phases[first];
            // Liftoff TWR uses thrust at pad pressure over weight under gravity mu/(radius+pad)^2.
            result.liftoffTwr = Thrust(liftP, state.R) / (liftP.mass * vehicle.mu / Math.Pow(vehicle.radius + vehicle.padAltitude,2));
            if (result.liftoffTwr <= 1) throw new ArgumentException("No liftoff under selected pressure model");
            result.turnRate = cfg.turnRate > 0 ? cfg.turnRate : Rate(result.liftoffTwr);
            // Flags an automatic rate whose TWR lies outside the 1.15–1.5 band where Rate varies.
            result.rateClamped = cfg.turnRate==0 && (result.liftoffTwr < 1.15 || result.liftoffTwr > 1.5);

            // turnStart stays NaN during the vertical rise; coastRemaining > 0 means the current
            // phase is still in its preceding coast.
            double time=0, phaseElapsed=0, coastRemaining=0, integratedVacuumCost=0, turnStart=double.NaN;
            int index=0; bool done=false;
            Capture();
            while(!done){
                cfg.Checkpoint?.Invoke();
                var p = vehicle.phases[index]; bool coast = coastRemaining > 0;
                // A phase that cannot burn is skipped, and the next phase's coast becomes the
                // pending coast.
                if(!coast && p.Duration==0){ index++; phaseElapsed=0; if(index>=vehicle.phases.Length) throw new ArithmeticException("No powered phase remains"); coastRemaining=vehicle.phases[index].coast; continue; }
                double duration = coast ? coastRemaining : p.Duration-phaseElapsed;
                double stepUsed=Math.Min(cfg.step,duration);
                // After the turn starts, the step is also capped at the time when pitch hits the
                // minimum; e.g. 70 degrees at 0.5 deg/s ends 140 s after turnStart.
                if(!double.IsNaN(turnStart)) stepUsed=Math.Min(stepUsed,Math.Max(0,turnStart+(90-cfg.minimumPitch)/result.turnRate-time));
                State test=Step(stepUsed,p,coast);
                // Control switches from a speed test to an altitude test at turnStart, so one
                // crossing check serves both events.
                bool crosses=Control(test)>=0;
                if(crosses){
                    // Bisection keeps hi on the crossing side, so the accepted step always reaches
                    // the threshold rather than stopping just short.
                    double lo=0,hi=stepUsed;
                    for(int bi=0; bi<40&&hi-lo>1e-9;bi++){ double mid=(lo+hi)/2;
                        if(Control(Step(mid,p,coast))>=0) hi=mid; else lo=mid; }
                    stepUsed=hi; test=Step(stepUsed,p,coast);
                }
                if(!coast) {
                    double t0=phaseElapsed, t1=phaseElapsed+stepUsed;
                    // Rocket-equation delta-v using vacuum isp over this burn interval, for
                    // comparison with the pressure-aware integrated Cost.
                    integratedVacuumCost += p.isp*9.80665*Math.Log((p.mass-p.Flow*t0)/(p.mass-p.Flow*t1));
                }
                state=test; time+=stepUsed; result.steps++;
                if(coast) coastRemaining=Math.Max(0,coastRemaining-stepUsed);
                else phaseElapsed += stepUsed;
                result.minimumAltitude=Math.Min(result.minimumAltitude,state.R.Norm-vehicle.radius);
                if(state.R.Norm < vehicle.radius-.001) throw new ArithmeticException("Prefix intersects surface");
                // The first crossing only starts the pitch program; a later one is the altitude
                // handoff.
                if(crosses){ if(double.IsNaN(turnStart)){turnStart=time;result.verticalEnd=time;} else { result.handoffReason="altitude"; done=true; } }
                if(!double.IsNaN(turnStart) && Pitch(time)<=cfg.minimumPitch+1e-9){result.handoffReason="pitch";done=true;}
                Capture();
                // Staging captures a second sample at the same time so the path shows the new
                // phase index.
                if(!coast && phaseElapsed >= p.Duration-1e-8){ index++; phaseElapsed=0; if(index>=vehicle.phases.Length) throw new ArithmeticException("Fuel exhausted before open-loop handoff"); coastRemaining=vehicle.phases[index].coast; Capture(); }
                if(time>2000 || result.steps>100000) throw new ArithmeticException("Prefix time/step limit");
            }
            var rem=new List<Phase>();
            // Only the current phase loses burnt fuel and keeps its unfinished coast; later phases
            // are copied unchanged.
            for(int j=index;j<vehicle.phases.Length;j++){ var p=vehicle.phases[j]; double burntFuel=j==index?p.Flow*phaseElapsed:0; rem.Add(new Phase{name=p.name,mass=p.mass-burntFuel,propellant=p.propellant-burntFuel,thrust=p.thrust,isp=p.isp,performance=p.performance,coast=j==index?coastRemaining:p.coast}); }
            result.remainingVehicle=new Vehicle{id=vehicle.id,mu=vehicle.mu,radius=vehicle.radius,rotation=vehicle.rotation,latitude=vehicle.latitude,inclination=vehicle.inclination,periapsis=vehicle.periapsis,apoapsis=vehicle.apoapsis,payload=vehicle.payload,insertionAltitude=vehicle.insertionAltitude,inbound=vehicle.inbound,escaping=vehicle.escaping,periapsisSpeedExcess=vehicle.periapsisSpeedExcess,padAltitude=vehicle.padAltitude,environment=vehicle.environment,phases=rem.ToArray(),initialR=state.R.Array,initialV=state.V.Array};
            result.time=time; result.r=state.R.Array; result.v=state.V.Array; result.cost=state.Cost;
            result.vacuumEquivalentCost=integratedVacuumCost;
            result.pressureCostDifference=integratedVacuumCost-state.Cost;
            // Whole propellant of every earlier phase plus the part of the current phase burnt so
            // far.
            result.consumedKg=vehicle.phases.Take(index).Sum(p=>p.propellant)+vehicle.phases[index].Flow*phaseElapsed;
            result.handoffPhase=index; result.handoffPitch=Pitch(time);
            return result;

            // Vacuum thrust without an atmosphere; otherwise scaled by the engine's thrust ratio
            // at the pressure of the current altitude.
            double Thrust(Phase ph,V r){ if(vehicle.environment==null||!vehicle.environment.HasAtmosphere) return ph.thrust; if(ph.performance==null) throw new ArgumentException("Engine pressure curves missing; refresh the vessel."); return ph.thrust*ph.performance.ThrustRatio(vehicle.environment.PressureAtAltitude(r.Norm-vehicle.radius)); }
            double Pitch(double t)=>double.IsNaN(turnStart)?90:90-result.turnRate*(t-turnStart);
            // Local east/north basis from the z axis and the radial vector; pitch 90 points
            // straight up, and lower pitch tilts toward the launch azimuth.
            V Direction(double t,V r){ V radial=r.Unit,eastward=V.Cross(new V(0,0,1),radial).Unit,northward=V.Cross(radial,eastward);
                double th=Pitch(t)*Math.PI/180.0; return Math.Sin(th)*radial+Math.Cos(th)*(east*eastward+north*northward); }
            void Capture(){ if(!cfg.capturePath) return; Phase ph=vehicle.phases[index];
                double thrust=coastRemaining>0||ph.propellant==0?0:Thrust(ph,state.R);
                result.path.Add(new PrefixPoint{t=time,r=state.R.Array,v=state.V.Array,pitch=Pitch(time),phase=index,mode=double.IsNaN(turnStart)?"vertical":"programmed",mass=ph.mass-ph.Flow*phaseElapsed,thrust=thrust,isp=ph.Flow>0?thrust/(ph.Flow*9.80665):0}); }
            // Mass is evaluated at phaseElapsed+dt so stage sub-steps see the fuel burnt within
            // the step; the third component integrates thrust acceleration into Cost.
            State Derivative(double dt,State s,Phase ph,bool isCoast){
                V g=-vehicle.mu/Math.Pow(s.R.Norm,3)*s.R;
                double accel=isCoast?0:Thrust(ph,s.R)/(ph.mass-ph.Flow*(phaseElapsed+dt));
                return new State(s.V,g+accel*Direction(time+dt,s.R),accel);
            }
            // Classic RK4 that always starts from the captured accepted state, so bisection can
            // retry several step sizes from the same point.
            State Step(double h,Phase ph,bool isCoast){
                State k1=Derivative(0,state,ph,isCoast), k2=Derivative(h/2,state+h/2*k1,ph,isCoast),
                      k3=Derivative(h/2,state+h/2*k2,ph,isCoast), k4=Derivative(h,state+h*k3,ph,isCoast);
                return state+h/6*(k1+2*k2+2*k3+k4);
            }
            // Vertical mode compares surface-relative speed with verticalSpeed; afterwards it
            // compares altitude above the radius with cfg.altitude.
            double Control(State s)=>double.IsNaN(turnStart)?(s.V-V.Cross(omega,s.R)).Norm-cfg.verticalSpeed:s.R.Norm-vehicle.radius-cfg.altitude;
        }
        /// <summary>
        /// Position, velocity and accumulated delta-v, with just the addition and scaling RK4
        /// needs.
        /// </summary>
        struct State { public V R,V; public double Cost; public State(V r,V v,double c){R=r;V=v;Cost=c;}
            public static State operator+(State a,State b)=>new State(a.R+b.R,a.V+b.V,a.Cost+b.Cost); public static State operator*(double f,State a)=>new State(f*a.R,f*a.V,f*a.Cost); }
    }
}
