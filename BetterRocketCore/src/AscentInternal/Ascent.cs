/*
 * Plans a powered ascent to a target conic. Engine turns five parameters into a predicted end
 * state: a thrust direction at a reference time, the rotation rate of that direction, and the
 * burnt fraction of the final phase. Evaluate cuts every coast and burn into pieces and integrates
 * thrust acceleration over each piece with Simpson's rule. It then steps the state piece by piece,
 * adding the thrust gains to a gravity-only change from Conic. Solve first runs fixed-gravity
 * corrections, then a finite-difference Newton method that calls Linear, keeping a pass only when
 * the scaled residual norm drops. Metrics counts and times this work, and Settings.Checkpoint runs
 * before each evaluation and conic call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BetterRocket.Core.AscentInternal
{
  /// <summary>
  /// Plain 3-vector value type; Unit divides by Norm, so a zero vector gives NaN components.
  /// </summary>
  internal struct V
  {
    public double X, Y, Z;
    public V(double x,double y,double z){X=x;Y=y;Z=z;}
    public double Norm => Math.Sqrt(Dot(this,this));
    public V Unit => this/Norm;
    public double[] Array => new[]{X,Y,Z};
    public static V operator +(V a,V b)=>new V(a.X+b.X,a.Y+b.Y,a.Z+b.Z);
    public static V operator -(V a,V b)=>new V(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
    public static V operator -(V a)=>a*-1;
    public static V operator *(V a,double x)=>new V(a.X*x,a.Y*x,a.Z*x);
    public static V operator *(double x,V a)=>a*x;
    public static V operator /(V a,double x)=>a*(1/x);
    public static double Dot(V a,V b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    public static V Cross(V a,V b)=>new V(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
  }

  /// <summary>
  /// A burn preceded by an optional coast. Flow is mass flow from thrust and isp with standard
  /// gravity, and Duration is the time to burn all propellant, 0 when there is none. Example:
  /// thrust 980665 N and isp 300 s give Flow 333.3 kg/s, so 1e5 kg lasts 300 s.
  /// </summary>
  internal sealed class Phase
  {
    public string name=""; public double mass,propellant,thrust,isp,coast;
    public PhasePressureData performance;
    public double Flow => thrust>0 && isp>0 ? thrust/(isp*9.80665) : 0;
    public double Duration => propellant>0 ? propellant/Flow : 0;
  }
  internal sealed class Vehicle
  {
    public string id="";
    /// <summary>
    /// SI units, with Earth's gravitational parameter, mean radius and rotation rate as defaults;
    /// latitude and inclination are in degrees.
    /// </summary>
    public double payload,insertionAltitude,padAltitude,mu=3.986004418e14,radius=6.371e6,rotation=7.292115e-5;
    public double latitude=28.5,inclination=28.5,periapsis=200e3,apoapsis=200e3;
    public bool inbound,escaping; public double periapsisSpeedExcess;
    public AscentEnvironment environment;
    public Phase[] phases=new Phase[0];
    /// <summary>
    /// Used only when both have exactly three entries; they then replace the pad position and the
    /// rotation-derived velocity.
    /// </summary>
    public double[] initialR=new double[0],initialV=new double[0];
  }
  internal sealed class Settings
  {
    public bool capturePath;
    public Action Checkpoint;
    public double maxStep=40;
    /// <summary>
    /// nodes must be odd and at least 3 for Simpson weights; maxStep caps coast piece length and,
    /// unless fixedPieces has one count per phase, sets each burn's piece count.
    /// </summary>
    public int nodes=11,picardPasses=32,newtonPasses=8;
    public int[] fixedPieces=new int[0];
  }
  internal sealed class Metrics
  {
    public int evaluations,conicCalls,conicIterations,quadratureNodes,picardPasses,newtonPasses,lineSearchTrials;
    public double integralMs,conicMs;
  }
  internal sealed class Prediction
  {
    /// <summary>
    /// K is the time at which thrust points along UK, Time the total flight time, Av the thrust
    /// integral along UK, Ar and Jr the time-to-go weighted integrals along UK and for the
    /// coefficient of W, and GravityV and GravityR what is left of the end state after initial
    /// drift and thrust gains are removed.
    /// </summary>
    public V R,V,UK,W,GravityV,GravityR;
    public double K,Time,Av,Ar,Jr,Cost,Available,InitialRadialAcceleration,MinimumAltitude;
    public double[] Residual=new double[0],PhysicalResidual=new double[0];
    public List<object> Path;
  }

  internal sealed class Engine
  {
    public readonly Vehicle Vehicle; public readonly Settings Settings; public readonly Metrics Metrics=new Metrics();
    /// <summary>
    /// Along and Up span the launch plane and Normal is its unit normal; TimeScale, the sum of all
    /// burn and coast times, makes rotation rates dimensionless.
    /// </summary>
    public readonly V Up,Along,Normal,R0,V0; public readonly double TimeScale,SpeedScale,TargetRadius,TargetSpeed,TargetRadialSpeed,LastDuration;
    /// <summary>
    /// Returns a copy so callers cannot change the counts Evaluate uses.
    /// </summary>
    readonly int[] pieces; public int[] PieceCounts=>(int[])pieces.Clone();
    public Engine(Vehicle v,Settings s)
    {
      Vehicle=v;Settings=s;
      if(s.nodes<3 || s.nodes%2==0 || s.maxStep<=0)throw new ArgumentException("Invalid quadrature settings");
      double l=v.latitude*Math.PI/180,i=v.inclination*Math.PI/180;
      // With rotation about +Z, Up is the local vertical, (0,1,0) is local east and e is local
      // north.
      Up=new V(Math.Cos(l),0,Math.Sin(l)); V z=new V(0,1,0),e=V.Cross(Up,z);
      // c is the orbit normal's north component, cos(inclination)/cos(latitude); beyond ±1 no
      // plane through the pad has that inclination.
      double c=Math.Cos(i)/Math.Cos(l); if(Math.Abs(c)>1.000000000001)throw new ArgumentException("No direct launch plane");
      // Normal's z component becomes cos(inclination). Example: inclination equal to latitude
      // gives c=1, so Normal points north and Along due east.
      Normal=-Math.Sqrt(Math.Max(0,1-c*c))*z+c*e; Along=V.Cross(Normal,Up).Unit;
      R0=(v.radius+v.padAltitude)*Up; V0=V.Cross(new V(0,0,v.rotation),R0);
      if(v.initialR.Length==3 && v.initialV.Length==3){R0=new V(v.initialR[0],v.initialR[1],v.initialR[2]);V0=new V(v.initialV[0],v.initialV[1],v.initialV[2]);}
      TargetRadius=v.radius+v.insertionAltitude;
      ConicTarget target=ConicTarget.AtInsertion(v.mu,v.radius,v.periapsis,v.apoapsis,v.insertionAltitude,v.escaping,v.periapsisSpeedExcess,v.inbound);
      TargetSpeed=target.TangentialSpeed; TargetRadialSpeed=target.RadialSpeed;
      SpeedScale=Math.Sqrt(v.mu/v.radius); TimeScale=v.phases.Sum(p=>p.Duration+p.coast); LastDuration=v.phases.Last().Duration;
      // Without usable fixedPieces each burn gets ceil(Duration/maxStep) pieces, at least 1.
      // Example: 100 s with maxStep 40 gives 3 pieces.
      pieces=s.fixedPieces.Length==v.phases.Length?(int[])s.fixedPieces.Clone():v.phases.Select(p=>Math.Max(1,(int)Math.Ceiling(p.Duration/s.maxStep))).ToArray();
      // Each phase must hold more mass than propellant, burn only with positive thrust and isp,
      // and have a non-negative coast.
      foreach(Phase p in v.phases)if(p.mass<=p.propellant || p.propellant<0 || (p.propellant>0 && (p.thrust<=0 || p.isp<=0)) || p.coast<0)throw new ArgumentException("Invalid phase");
    }
    static double ClockMs(long ticks)=>ticks*1000.0/Stopwatch.Frequency;
    /// <summary>
    /// Universal-variable functions C(z) and S(z). Near zero the closed forms lose precision, so a
    /// Taylor series is used (C(0)=1/2, S(0)=1/6). Negative z takes the hyperbolic forms.
    /// </summary>
    static void Stumpff(double z,out double c,out double s)
    {
      if(Math.Abs(z)<1e-4)
      {
        c=.5-z/24+z*z/720-z*z*z/40320+z*z*z*z/3628800;
        s=1/6.0-z/120+z*z/5040-z*z*z/362880+z*z*z*z/39916800;
        return;
      }
      double a=Math.Sqrt(Math.Abs(z));
      if(z>0){c=(1-Math.Cos(a))/z;s=(a-Math.Sin(a))/(a*a*a);}
      else {c=(Math.Cosh(a)-1)/-z;s=(Math.Sinh(a)-a)/(a*a*a);}
    }
    /// <summary>
    /// Propagates a gravity-only two-body state by dt with the universal Kepler equation. It solves
    /// for the universal anomaly by Newton steps inside a bisection bracket and throws if 40
    /// iterations do not converge.
    /// </summary>
    public void Conic(V r,V v,double dt,out V rf,out V vf)
    {
      Settings.Checkpoint?.Invoke();
      Metrics.conicCalls++;
      if(dt==0){rf=r;vf=v;return;}
      if(Vehicle.mu==0){rf=r+dt*v;vf=v;return;}
      // Units make the starting radius 1 and the circular speed there 1, so TU is the time unit
      // and the gravitational parameter becomes 1.
      double radius=r.Norm,reference=Math.Sqrt(Vehicle.mu/radius),TU=radius/reference;
      V ru=r/radius,vu=v/reference;
      // A is the normalised inverse semi-major axis, 2 − v² (positive for ellipses, negative for
      // hyperbolas), and rdot the normalised radial speed.
      double h=dt/TU,A=2-V.Dot(vu,vu),rdot=V.Dot(ru,vu);
      double lower=0,upper=Math.Max(1,Math.Abs(h)*2);
      double guess=Math.Min(upper,Math.Max(1e-12,Math.Abs(A)*h));
      // Doubles upper, at most 30 times, until the Kepler time at upper reaches h, so the root
      // lies in [lower, upper].
      for(int expand=0;expand<30;expand++)
      {
        double c,s;
        Stumpff(A*upper*upper,out c,out s);
        if(upper+rdot*upper*upper*c+(1-A)*upper*upper*upper*s>=h)break;
        upper*=2;
      }
      double residual=0;
      bool converged=false;
      for(int it=0;it<40;it++)
      {
        Metrics.conicIterations++;
        double z=A*guess*guess,c,s;
        Stumpff(z,out c,out s);
        residual=guess+rdot*guess*guess*c+(1-A)*guess*guess*guess*s-h;
        // Tolerance is 1e-9 seconds once scaled back by TU.
        if(Math.Abs(residual)*TU<1e-9){converged=true;break;}
        // Kepler time rises with the anomaly, so the residual's sign shows which side of the root
        // the guess is on.
        if(residual>0)upper=guess;
        else lower=guess;
        double deriv=1+rdot*guess*(1-z*s)+(1-A)*guess*guess*c;
        double next=guess-residual/deriv;
        // A Newton step that leaves the bracket or is NaN is replaced by bisection.
        if(!(next>lower && next<upper) || double.IsNaN(next))next=0.5*(lower+upper);
        guess=next;
      }
      if(!converged)throw new ArithmeticException("Conic root did not converge");
      double Fz,Gz; Stumpff(A*guess*guess,out Fz,out Gz);
      // Lagrange coefficients in normalised units; Fd and Gd are their rates, divided by the final
      // normalised radius.
      double F=1-guess*guess*Fz,G=h-guess*guess*guess*Gz;
      V rfu=F*ru+G*vu; double vfu=rfu.Norm;
      double Fd=(A*guess*guess*guess*Gz-guess)/vfu;
      double Gd=1-guess*guess*Fz/vfu;
      rf=radius*rfu;vf=reference*(Fd*ru+Gd*vu);
    }

    /// <summary>
    /// z[0] is the in-plane angle from Along toward Up and z[1] the tilt toward Normal. z[2] and
    /// z[3] are rotation rates along uk's in-plane and out-of-plane perpendiculars, divided by
    /// TimeScale. By construction w is perpendicular to uk.
    /// </summary>
    public void Frame(double[] z,out V uk,out V w)
    {
      V a=Math.Sin(z[0])*Up+Math.Cos(z[0])*Along;
      V b=Math.Cos(z[0])*Up-Math.Sin(z[0])*Along;
      V wOut=-Math.Sin(z[1])*a+Math.Cos(z[1])*Normal;
      uk=Math.Cos(z[1])*a+Math.Sin(z[1])*Normal;
      w=(z[2]*b+z[3]*wOut)/TimeScale;
    }
    /// <summary>
    /// Inverts Frame; any part of w along uk is lost, so callers remove it first.
    /// </summary>
    double[] Parameters(V uk,V w,double fraction)
    {
      double k=Math.Asin(Math.Max(-1,Math.Min(1,V.Dot(uk,Normal))));
      double az=Math.Atan2(V.Dot(uk,Up),V.Dot(uk,Along));
      V a=Math.Sin(az)*Up+Math.Cos(az)*Along,b=Math.Cos(az)*Up-Math.Sin(az)*Along;
      V wOut=-Math.Sin(k)*a+Math.Cos(k)*Normal;
      return new[]{az,k,V.Dot(w,b)*TimeScale,V.Dot(w,wOut)*TimeScale,fraction};
    }
    /// <summary>
    /// Starting parameters assume 65% of the final burn. timing is the acceleration-weighted mean
    /// burn time, using per burn ∫t·a dt = t0·Δv + τ·Δv − ve·d. The direction is built so it starts
    /// vertical at time zero and pitches toward Along at a fixed rate scaled by time to cutoff.
    /// </summary>
    public double[] Seed()
    {
      double last=.65,remaining=TimeScale-(1-last)*LastDuration,x=0,num=0,t=0;
      for(int i=0;i<Vehicle.phases.Length;i++)
      {
        Phase p=Vehicle.phases[i]; t+=p.coast;
        if(p.Duration<=0)continue;
        double d=p.Duration*(i==Vehicle.phases.Length-1?last:1);
        double delta=p.isp*9.80665*Math.Log(p.mass/(p.mass-p.Flow*d));
        double tau=p.mass/p.Flow;
        num+=t*delta+tau*delta-p.isp*9.80665*d;
        x+=delta;t+=d;
      }
      double timing=num/x,angular=-2.3*TimeScale/remaining;
      return new[]{Math.PI/2+angular*timing/TimeScale,-V.Dot(V0,Normal)/9000,angular,0,last};
    }
    /// <summary>
    /// Predicts the state when the last burn stops at fraction z[4], plus the integrals Solve
    /// needs.
    /// </summary>
    public Prediction Evaluate(double[] z)
    {
      Settings.Checkpoint?.Invoke();
      Metrics.evaluations++;
      if(z.Length!=5 || z[4]<0 || z[4]>1)throw new ArgumentException("Cutoff outside fuel budget");
      V uk,w;
      Frame(z,out uk,out w);
      double mag=w.Norm;
      var pieceList=new List<(double start,double len,double m0,double flow,double th)>();
      double total=0,cost=0,available=0;
      for(int i=0;i<Vehicle.phases.Length;i++)
      {
        Phase p=Vehicle.phases[i];
        if(p.coast>0)
        {
          // Coasts are cut into equal pieces of at most maxStep, while burns keep the
          // constructor's counts, so the last phase's pieces shrink with z[4].
          int n=Math.Max(1,(int)Math.Ceiling(p.coast/Settings.maxStep));
          for(int j=0;j<n;j++){double l=p.coast/n;pieceList.Add((total,l,p.mass,0,0));total+=l;}
        }
        double d=p.Duration*(i==Vehicle.phases.Length-1?z[4]:1);
        // cost is the Δv of the burns actually flown; available is the Δv with every phase fully
        // burned.
        cost+=p.isp*9.80665*Math.Log(p.mass/(p.mass-p.Flow*d));
        available+=p.isp*9.80665*Math.Log(p.mass/(p.mass-p.propellant));
        int c=pieces[i]; double len=d/c;
        for(int j=0;j<c;j++){pieceList.Add((total,len,p.mass-p.Flow*len*j,p.Flow,p.thrust));total+=len;}
      }
      long integralStart=Stopwatch.GetTimestamp();
      int n0=Settings.nodes;
      var prepared=new List<(double start,double len,double[] weight,double[] coskt,double[] sinkt)>();
      double cosineWeight=0,sineWeight=0,timeWeight=0,timeMoment=0;
      foreach(var p in pieceList)
      {
        var weight=new double[n0];var coskt=new double[n0];var sinkt=new double[n0];
        for(int j=0;j<n0;j++)
        {
          double fraction=(double)j/(n0-1),t=p.start+p.len*fraction;
          // Composite Simpson weights 1,4,2,…,4,1 times len/(3(n0−1)). Example with 3 nodes:
          // len/6, 4len/6, len/6.
          double coefficient=(j==0||j==n0-1?1:(j%2==1)?4:2)*p.len/(3*(n0-1));
          weight[j]=p.th/(p.m0-p.flow*p.len*fraction)*coefficient;
          coskt[j]=Math.Cos(mag*t);
          sinkt[j]=Math.Sin(mag*t);
          cosineWeight+=weight[j]*coskt[j];
          sineWeight+=weight[j]*sinkt[j];
          timeWeight+=weight[j];
          timeMoment+=weight[j]*t;
        }
        Metrics.quadratureNodes+=n0;
        prepared.Add((p.start,p.len,weight,coskt,sinkt));
      }
      // angle is the reference time about which the weighted sine integral vanishes, so scale is
      // the thrust integral along uk. With almost no rotation it falls back to the thrust-weighted
      // mean time.
      double scale=Math.Sqrt(cosineWeight*cosineWeight+sineWeight*sineWeight),angle=mag>1e-10?Math.Atan2(sineWeight,cosineWeight)/mag:timeMoment/timeWeight;
      double cosine=mag>1e-10?cosineWeight/scale:1,sine=mag>1e-10?sineWeight/scale:0;
      var segments=new List<(double len,V uv,V ur)>();
      double av=0,ar=0;
      V uv0=default(V),ur0=default(V);
      foreach(var p in prepared)
      {
        V local=default(V),localMoment=default(V);
        for(int j=0;j<n0;j++)
        {
          double t=p.start+p.len*j/(n0-1);
          double cx=p.coskt[j]*cosine+p.sinkt[j]*sine;
          double sx=p.sinkt[j]*cosine-p.coskt[j]*sine;
          // Thrust direction is cos(mag(t−angle))·uk + sin(mag(t−angle))·w/mag; with no rotation
          // the second term becomes (t−angle)·w.
          double speedDown=mag>1e-10?sx/mag:t-angle;
          V weight=p.weight[j]*(cx*uk+speedDown*w);
          local+=weight;
          // Weighting by time left to the piece end gives the thrust's position gain over the
          // piece.
          localMoment+=p.len*(1-(double)j/(n0-1))*weight;
          av+=(total-t)*p.weight[j]*cx;
          ar+=(total-t)*p.weight[j]*speedDown;
        }
        segments.Add((p.len,local,localMoment));
        uv0+=local;
        // Each piece's position gain is carried at constant velocity to the end of flight.
        ur0+=localMoment+(total-p.start-p.len)*local;
      }
      Metrics.integralMs+=ClockMs(Stopwatch.GetTimestamp()-integralStart);
      V r=R0,v=V0;
      double elapsed=0,radial=r.Norm-Vehicle.radius;
      List<object> path=Settings.capturePath?new List<object>{new{time=0.0,r=r.Array,v=v.Array}}:null;
      long conicStart=Stopwatch.GetTimestamp();
      foreach(var p in segments)
      {
        // Zero-length pieces, such as the last burn when z[4] is 0, are skipped; 1.2/len would be
        // infinite.
        if(p.len==0)continue;
        // Gravity comes from a conic started at a state shifted by fixed multiples of the piece's
        // thrust gains; only the part beyond straight-line drift is kept and added to those gains.
        V ra=r-.1*p.ur-p.len/30*p.uv,va=v+1.2/p.len*p.ur-.1*p.uv;
        V ra2,va2;Conic(ra,va,p.len,out ra2,out va2);
        V dv=va2-va,dr=ra2-ra-p.len*va;
        r=r+p.len*v+p.ur+dr;v=v+p.uv+dv;
        // Minimum altitude is sampled only at the start and at piece ends.
        radial=Math.Min(radial,r.Norm-Vehicle.radius);
        elapsed+=p.len;
        path?.Add(new{time=elapsed,r=r.Array,v=v.Array});
      }
      Metrics.conicMs+=ClockMs(Stopwatch.GetTimestamp()-conicStart);
      V rU=r.Unit;
      // Radius, radial speed, in-plane horizontal speed, out-of-plane position and out-of-plane
      // speed, each against the target.
      double[] raw=new[]{r.Norm-TargetRadius,V.Dot(rU,v)-TargetRadialSpeed,V.Dot(V.Cross(Normal,rU),v)-TargetSpeed,V.Dot(Normal,r),V.Dot(Normal,v)};
      // Dividing by body radius and surface circular speed makes the errors comparable.
      double[] scaled=new[]{raw[0]/Vehicle.radius,raw[1]/SpeedScale,raw[2]/SpeedScale,raw[3]/Vehicle.radius,raw[4]/SpeedScale};
      V initialThrust=uk*Math.Cos(-mag*angle)+(mag>1e-10?w/mag*Math.Sin(-mag*angle):new V(0,0,0));
      V radialUnit=R0.Unit;
      // Liftoff radial acceleration: vertical thrust part, minus gravity, plus the centripetal
      // term from horizontal speed.
      double initialRadialAcceleration=V.Dot(radialUnit,initialThrust)*Vehicle.phases[0].thrust/Vehicle.phases[0].mass-Vehicle.mu/Math.Pow(R0.Norm,2)+(V.Dot(V0,V0)-Math.Pow(V.Dot(radialUnit,V0),2))/R0.Norm;
      return new Prediction{R=r,V=v,UK=uk,W=w,K=angle,Time=total,Av=scale,Ar=av,Jr=ar,Cost=cost,Available=available,GravityV=v-V0-uv0,GravityR=r-R0-total*V0-ur0,Residual=scaled,PhysicalResidual=raw,InitialRadialAcceleration=initialRadialAcceleration,Path=path,MinimumAltitude=radial};
    }
    static double Norm(double[] f)=>Math.Sqrt(f.Sum(a=>a*a));
    /// <summary>
    /// Radius and out-of-plane position must be within 0.01 and the three speeds within 1e-5, in
    /// physical units.
    /// </summary>
    public static bool Accept(Prediction p)=>Math.Abs(p.PhysicalResidual[0])<0.01 && Math.Abs(p.PhysicalResidual[3])<0.01 && new[]{1,2,4}.All(i=>Math.Abs(p.PhysicalResidual[i])<1e-5);
    /// <summary>
    /// Gaussian elimination with partial pivoting on copies of the inputs; returns null when a
    /// pivot falls below 1e-13.
    /// </summary>
    internal static double[] Linear(double[,] a,double[] rhs)
    {
      int n=rhs.Length;double[] x=(double[])rhs.Clone();double[,] m=(double[,])a.Clone();
      for(int r=0;r<n;r++)
      {
        int p=r;for(int q=r+1;q<n;q++)if(Math.Abs(m[q,r])>Math.Abs(m[p,r]))p=q;
        if(Math.Abs(m[p,r])<1e-13)return null;
        // Only columns from r on are swapped, since earlier ones are not read again.
        for(int c=r;c<n;c++){double t=m[r,c];m[r,c]=m[p,c];m[p,c]=t;}
        double tmp=x[r];x[r]=x[p];x[p]=tmp;
        for(int q=r+1;q<n;q++)
        {
          double f=m[q,r]/m[r,r];
          for(int c=r;c<n;c++)m[q,c]-=f*m[r,c];
          x[q]-=f*x[r];
        }
      }
      var s=new double[n];
      for(int r=n-1;r>=0;r--)
      {
        double u=x[r];
        for(int c=r+1;c<n;c++)u-=m[r,c]*s[c];
        s[r]=u/m[r,r];
      }
      return s;
    }

    /// <summary>
    /// Returns the last parameters and prediction whether or not Accept holds.
    /// </summary>
    public (double[] Z,Prediction P) Solve(double[] seed)
    {
      double[] z=(double[])(seed??Seed()).Clone();
      var p=Evaluate(z);
      for(int pass=0;pass<Settings.picardPasses && !Accept(p);pass++)
      {
        Metrics.picardPasses++;
        // Each Picard pass holds the current gravity terms fixed and asks what thrust gains would
        // hit the target at the in-plane final direction rh.
        V rh=(p.R-V.Dot(p.R,Normal)*Normal).Unit;
        V h=TargetRadialSpeed*rh+TargetSpeed*V.Cross(Normal,rh);
        V need=h-V0-p.GravityV;
        V needU=need.Unit;
        V need2=TargetRadius*rh-R0-p.Time*V0-p.GravityR;
        // The position need not along needU is supplied by rotation, whose effect per unit rate is
        // Jr.
        V wNeed=(need2-V.Dot(needU,need2)*needU)/p.Jr;
        double u=Vehicle.phases.Last().thrust/(Vehicle.phases.Last().mass-Vehicle.phases.Last().propellant*z[4])*Math.Cos(p.W.Norm*(p.Time-p.K));
        // Extra burn fraction is the missing Δv over the cutoff acceleration u and LastDuration.
        // Example: 50 m/s short, u 25 m/s², LastDuration 200 s adds 0.01.
        double a=z[4]+(need.Norm-p.Av)/u/LastDuration;
        a=Math.Max(1e-6,Math.Min(1,a));
        bool ok=false;
        // Blends of 1, 1/2, 1/4, 1/8 and 1/16 toward the target are tried; the first that lowers
        // the residual norm is kept, otherwise the Picard stage stops.
        for(double eta=1;eta>=.0625;eta/=2)
        {
          V tu=((1-eta)*p.UK+eta*needU).Unit,tw=(1-eta)*p.W+eta*wNeed;
          tw-=V.Dot(tw,tu)*tu;
          double[] q=Parameters(tu,tw,z[4]+eta*(a-z[4]));
          Metrics.lineSearchTrials++;
          var trial=Evaluate(q);
          if(Norm(trial.Residual)<Norm(p.Residual)){z=q;p=trial;ok=true;break;}
        }
        if(!ok)break;
      }
      for(int pass=0;pass<Settings.newtonPasses && !Accept(p);pass++)
      {
        Metrics.newtonPasses++;
        var jac=new double[5,5];
        for(int c=0;c<5;c++)
        {
          // Forward difference of 1e-5 per parameter; for the cutoff fraction the step turns
          // negative when it would pass 1.
          double h=1e-5;var y=(double[])z.Clone();y[c]+=h;
          if(c==4 && y[c]>1)h=-h;
          y[c]=z[c]+h;
          var q=Evaluate(y);
          for(int r=0;r<5;r++)jac[r,c]=(q.Residual[r]-p.Residual[r])/h;
        }
        double[] step=Linear(jac,p.Residual.Select(a=>-a).ToArray());
        if(step==null)break;
        // Limits the step so no component exceeds 0.4 rad for angles, 0.7 for rates or 0.25 for
        // the fraction. Example: step[0]=0.8 gives max 2, so eta starts at 0.5.
        double max=Math.Max(1,new[]{Math.Abs(step[0])/.4,Math.Abs(step[1])/.4,Math.Abs(step[2])/.7,Math.Abs(step[3])/.7,Math.Abs(step[4])/.25}.Max());
        bool ok=false;
        // Halves eta down to 1e-5/max, skipping trials with the fraction outside [0,1].
        for(double eta=1/max;eta>=1e-5/max;eta/=2)
        {
          var y=z.Zip(step,(a,b)=>a+eta*b).ToArray();
          if(y[4]<0 || y[4]>1)continue;
          Metrics.lineSearchTrials++;
          var trial=Evaluate(y);
          if(Norm(trial.Residual)<Norm(p.Residual)){z=y;p=trial;ok=true;break;}
        }
        if(!ok)break;
      }
      return (z,p);
    }
  }
  /// <summary>
  /// Plain record of a pass flag, residual and state arrays, and scalar margins and differences.
  /// </summary>
  internal sealed class CoupledValidation
  {
    public bool passed;
    public double[] residual=new double[0],r=new double[0],v=new double[0];
    public double massResidual,margin,minimumAltitude,positionDifference,velocityDifference;
  }
}
