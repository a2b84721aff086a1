/*
 * Searches how to split an adjustable launch-mass budget among the active rocket phases. In
 * Payload mode it maximizes payload while meeting a delta-v target; in the other non-orbit mode it
 * maximizes delta-v with a fixed payload. Optimize validates the request, holds inactive phases at
 * their baseline, then runs ALGLIB's SQP solver from up to eight starting points over budget
 * fractions. Local functions share the budget, the frozen allocation and the best-so-far state.
 * Expand maps fractions to masses, Function feeds the solver, and Accept re-checks every evaluated
 * point, so the best feasible candidate survives a failed or early-stopped solve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BetterRocket.Numerics;

namespace BetterRocket.Core {
/// <summary>
/// Immutable snapshot of one allocation's evaluation; the arrays are exposed through read-only
/// wrappers, and total delta-v is re-summed from the per-phase values on each access.
/// </summary>
public sealed class Evaluation {
    public double LaunchMass { get; }
    public double Payload { get; }
    public double DeltaV { get { return PhaseDeltaV.Sum(); } }
    public IReadOnlyList<double> StartMasses { get; }
    public IReadOnlyList<double> EndMasses { get; }
    public IReadOnlyList<double> DryMasses { get; }
    public IReadOnlyList<double> PhaseDeltaV { get; }
    public IReadOnlyList<double> DeltaVGradient { get; }
    internal Evaluation(double launch,double payload,double[] starts,double[] ends,double[] dry,double[] dv,double[] gradient){
        LaunchMass=launch;Payload=payload;StartMasses=Array.AsReadOnly(starts);EndMasses=Array.AsReadOnly(ends);DryMasses=Array.AsReadOnly(dry);PhaseDeltaV=Array.AsReadOnly(dv);DeltaVGradient=Array.AsReadOnly(gradient);}
}

public static class Optimizer {
    /// <summary>
    /// Thrown when the time limit is reached to unwind out of the solver callback and the start
    /// loop; it is caught below, which sets the stopped flag instead of discarding the best
    /// candidate.
    /// </summary>
    private sealed class BudgetStop:Exception{}
    public static OptimizationResult Optimize(OptimizationRequest request,CancellationToken token=default,Action<string> progress=null){
        var watch=Stopwatch.StartNew();
        if(request.Mode==OptimizationMode.Orbit)return new OptimizationResult(ResultStatus.InvalidInput,"Use the orbit optimizer for Mode C.",null,null,false,false,0,0,0);
        var m=request.Model;
        if(!Numbers.Finite(request.TargetMass)||request.TargetMass<=0||!Numbers.Finite(request.TargetDeltaV)||request.TargetDeltaV<0
            ||!Numbers.Finite(request.FixedPayload)||request.FixedPayload<0||!Numbers.Finite(request.PhaseCutoff)||request.PhaseCutoff<0||request.MaxIterations<=0||request.TimeLimit<=TimeSpan.Zero)
            return new OptimizationResult(ResultStatus.InvalidInput,"Masses, delta-v, cutoff, and solver limits must be valid finite values.",null,null,false,false,0,0,0);
        if(request.FixedPhases!=null&&request.FixedPhases.Count!=m.Count)
            return new OptimizationResult(ResultStatus.InvalidInput,"Fixed-stage selections do not match the captured phases.",null,null,false,false,0,0,0);
        // Adjustable phases are those whose captured delta-v reaches the cutoff when no
        // fixed-phase list is given, otherwise those not marked fixed; either way they also need a
        // positive launch coefficient, which is later a divisor, and a positive exhaust velocity.
        var active=Enumerable.Range(0,m.Count).Where(i=>(request.FixedPhases==null?m.Trace.Phases[i].DeltaV>=request.PhaseCutoff:!request.FixedPhases[i])&&m.LaunchCoefficients[i]>0&&m.ExhaustVelocity(i)>0).ToArray();
        var zero=m.Baseline.ToArray();
        foreach(int i in active)zero[i]=0;
        bool modeA=request.Mode==OptimizationMode.Payload;
        // Budget is the target minus the launch mass with active phases emptied, so a 100000
        // target with 62000 of frozen mass leaves 38000; in Payload mode payload counts as zero
        // here because it is paid from this budget.
        double budget=request.TargetMass-m.LaunchMass(zero,modeA?0:request.FixedPayload);
        // A shortfall within the mass tolerance is treated as rounding and clamped to zero just
        // below.
        if(budget<-Numbers.MassTolerance(request.TargetMass))return new OptimizationResult(ResultStatus.InvalidInput,"Target mass is below fixed hardware, frozen propellant, reserves, and required payload mass.",null,null,false,false,0,0,0);
        budget=Math.Max(0,budget);
        // Keeps delta-v terms near unit size for the solver and never below 1000, so a 9400 target
        // gives 9400 and a 500 target gives 1000.
        double scale=Math.Max(1000,modeA?request.TargetDeltaV:m.Trace.DeltaV);
        Evaluation bestEval=null;double[] best=null;bool converged=false;bool stopped=false;int calls=0;
        // Re-evaluates a candidate from scratch and keeps it only if strictly better than the
        // current best, more payload in Payload mode or more delta-v otherwise; a new best clears
        // converged, so that flag only reflects the solve that produced or matched the final best.
        bool Accept(double[] x,double p){
            if(!Numbers.Finite(p)||p<0||x.Any(q=>!Numbers.Finite(q)||q<0))return false;
            Evaluation e;try{e=m.Evaluate(x,p);}catch(ArgumentException){return false;}
            if(!Numbers.Finite(e.DeltaV)||Math.Abs(e.LaunchMass-request.TargetMass)>Numbers.MassTolerance(request.TargetMass))return false;
            if(modeA&&e.DeltaV+Numbers.VelocityTolerance(request.TargetDeltaV)<request.TargetDeltaV)return false;
            if(!modeA&&Math.Abs(p-request.FixedPayload)>Numbers.MassTolerance(request.TargetMass))return false;
            if(bestEval==null||(modeA?p>bestEval.Payload:e.DeltaV>bestEval.DeltaV)){best=(double[])x.Clone();bestEval=e;converged=false;return true;}return false;
        }
        // Maps fractions to masses as max(0,y)·budget/coefficient, so each phase's launch-mass
        // share is y·budget; y 0.25, budget 40000 and coefficient 2 give 5000. In Payload mode the
        // payload is what the target mass leaves over.
        void Expand(double[]y,out double[]x,out double p){
            x=(double[])zero.Clone();for(int a=0;a<active.Length;a++)x[active[a]]=Math.Max(0,y[a])*budget/m.LaunchCoefficients[active[a]];
            p=modeA?m.PayloadAtMass(x,request.TargetMass):request.FixedPayload;
        }
        // Rescales in place: an all-zero vector becomes uniform, summing to 0.8 in Payload mode to
        // leave room for payload; the other mode always ends up summing to 1, and Payload mode
        // only shrinks sums above 1.
        void Normalize(double[] y){
            double s=y.Sum();
            if(s==0){for(int i=0;i<y.Length;i++)y[i]=(modeA?0.8:1)/y.Length;return;}
            if(!modeA||s>1)for(int i=0;i<y.Length;i++)y[i]/=s;
        }
        if(token.IsCancellationRequested)return new OptimizationResult(ResultStatus.Cancelled,"Optimization cancelled.",null,null,false,false,0,0,0);
        if(active.Length==0||budget==0){
            // With no active phase or zero adjustable-mass budget, the fixed allocation is the only candidate.
            // Verify it once rather than running the multistart search.
            Accept(zero,modeA?m.PayloadAtMass(zero,request.TargetMass):request.FixedPayload);
            if(bestEval==null)return new OptimizationResult(ResultStatus.NoFeasibleSolution,"No adjustable phases or mass budget remain at this cutoff; the fixed allocation does not meet the constraints.",null,null,false,false,0,0,0);
            return new OptimizationResult(ResultStatus.Feasible,"No adjustable mass remains; the fixed allocation meets the constraints.",best,bestEval,true,false,0,0,0);
        }
        // Two deterministic starts: the baseline allocation expressed as budget fractions, and an
        // even split.
        var seed=active.Select(i=>m.LaunchCoefficients[i]*m.Baseline[i]/budget).ToArray();var starts=new List<double[]>{seed,Enumerable.Repeat((modeA?0.8:1)/active.Length,active.Length).ToArray()};
        // Normalizes the same array already stored in starts, so that entry changes too.
        Normalize(seed);
        // A fixed seed makes the six random starts identical on every run.
        var random=new Random(702019);
        // Normalized exponential draws give a uniform point on the simplex, scaled to sum to 1, or
        // in Payload mode to a random value from 0.2 to 1 so some budget remains for payload.
        for(int k=0;k<6;k++){var y=active.Select(a=>-Math.Log(Math.Max(1e-12,random.NextDouble()))).ToArray();double s=y.Sum();double target=modeA?0.2+0.8*random.NextDouble():1;for(int i=0;i<y.Length;i++)y[i]*=target/s;starts.Add(y);}
        // Solver callback: fi[0] is the negated payload or delta-v because the solver minimizes,
        // and in Payload mode fi[1] ≤ 0 requires delta-v to reach the target; cancellation and the
        // time limit are thrown from here to abort the solve.
        void Function(double[] y,double[] fi,double[,] jac,object obj){
            token.ThrowIfCancellationRequested();if(watch.Elapsed>=request.TimeLimit)throw new BudgetStop();
            double[] x;double p;Expand(y,out x,out p);
            ++calls;
            // An invalid allocation reports NaN values and a zero Jacobian instead of throwing.
            Evaluation e;try{e=m.Evaluate(x,p);}catch(ArgumentException){for(int i=0;i<fi.Length;i++){fi[i]=double.NaN;for(int j=0;j<active.Length;j++)jac[i,j]=0;}return;}
            // Every evaluated point is offered to Accept, so feasible iterates are kept even if
            // the solve later fails.
            Accept(x,p);
            fi[0]=modeA?-p/request.TargetMass:-e.DeltaV/scale;
            if(modeA)fi[1]=(request.TargetDeltaV-e.DeltaV)/scale;
            double dp=modeA?m.PayloadDeltaVDerivative(e):0;
            // raw is delta-v's slope with respect to one fraction, less the payload loss in
            // Payload mode; moving budget from payload to propellant lowers payload by budget,
            // hence jac[0,a] = budget/TargetMass.
            for(int a=0;a<active.Length;++a){int i=active[a];double raw=e.DeltaVGradient[i]*budget/m.LaunchCoefficients[i]-dp*budget;jac[0,a]=modeA?budget/request.TargetMass:-raw/scale;if(modeA)jac[1,a]=-raw/scale;}
        }
        try{
            foreach(var start in starts){
                token.ThrowIfCancellationRequested();
                if(watch.Elapsed>=request.TimeLimit)throw new BudgetStop();
                // Progress text is 1-based, so the third of eight starts shows "SQP start 3/8".
                if(progress!=null)progress("SQP start "+(Array.IndexOf(starts.ToArray(),start)+1)+"/"+starts.Count);
                token.ThrowIfCancellationRequested();
                alglib.minnlcstate state;alglib.minnlccreate(start,out state);alglib.minnlcsetalgosqp(state);alglib.minnlcsetbc(state,new double[active.Length],Enumerable.Repeat(1.0,active.Length).ToArray());
                alglib.minnlcsetcond(state,1e-8,request.MaxIterations);
                // Each constraint row holds coefficients followed by its right-hand side in the
                // last column, and u gives its type: -1 for ≤, 0 for =, 1 for ≥.
                var A=new double[m.Count+1,active.Length+1];var u=new int[m.Count+1];
                // Row 0 bounds the fraction sum by 1, as an upper limit in Payload mode and as an
                // equality otherwise.
                for(int j=0;j<active.Length;j++)A[0,j]=1;A[0,active.Length]=1;
                u[0]=modeA?-1:0;
                Evaluation e0=m.Evaluate(zero,modeA?budget:request.FixedPayload);
                // Each later row keeps one phase's end mass at or above 1e-9, using a linear model
                // built from StartDerivative slopes around the zero allocation, with the whole
                // budget as payload in Payload mode.
                for(int r=0;r<m.Count;r++){
                    for(int j=0;j<active.Length;j++){int i=active[j];A[r+1,j]=((m.StartDerivative(r,i)-(r==i?1:0))*budget/m.LaunchCoefficients[i]-(modeA?budget:0))/request.TargetMass;}
                    A[r+1,active.Length]=(1e-9-e0.EndMasses[r])/request.TargetMass;u[r+1]=1;
                }
                alglib.minnlcsetlc(state,A,u);alglib.minnlcsetnlc(state,0,modeA?1:0);
                alglib.minnlcoptimize(state,Function,null,null);
                token.ThrowIfCancellationRequested();
                if(watch.Elapsed>=request.TimeLimit)throw new BudgetStop();
                double[] y;alglib.minnlcreport rep;alglib.minnlcresults(state,out y,out rep);
                // Termination codes of 800 and above are reduced by 800 before codes 1 and 2 are
                // taken as convergence.
                double[] x;double p;Expand(y,out x,out p);bool improved=Accept(x,p);int term=rep.terminationtype>=800?rep.terminationtype-800:rep.terminationtype;
                // A start counts as converged only if its result is the best or matches it within
                // 1e-7 and the solver reported code 1 or 2; a failed re-evaluation leaves the flag
                // as it was.
                try{if(bestEval!=null&&p>=0&&x.All(q=>Numbers.Finite(q)&&q>=0)&&(improved||(modeA?Math.Abs(p-bestEval.Payload)<1e-7:Math.Abs(m.Evaluate(x,p).DeltaV-bestEval.DeltaV)<1e-7))&&(term==1||term==2))converged=true;}catch(ArgumentException){}
            }
        }catch(OperationCanceledException){return new OptimizationResult(ResultStatus.Cancelled,"Optimization cancelled.",best,bestEval,false,false,calls,0,0);}
        catch(BudgetStop){stopped=true;}
        catch(alglib.alglibexception x){if(token.IsCancellationRequested)return new OptimizationResult(ResultStatus.Cancelled,"Optimization cancelled.",best,bestEval,false,false,calls,0,0);bool time=watch.Elapsed>=request.TimeLimit;return new OptimizationResult(bestEval==null?ResultStatus.NoFeasibleSolution:ResultStatus.Feasible,(time?"Time limit reached":"SQP stopped: "+x.msg)+(bestEval==null?". No feasible candidate was found.":". Returning the best validated candidate."),best,bestEval,false,time,calls,0,0);}
        // The last two values are the launch-mass error and the delta-v difference from
        // TargetDeltaV, both zero when nothing feasible was found.
        return new OptimizationResult(bestEval==null?ResultStatus.NoFeasibleSolution:ResultStatus.Feasible,
            bestEval==null?"No feasible allocation found. This is not proof that the target is unreachable; try Mode B or revise the inputs.":
                stopped?"Time limit reached; showing the best feasible allocation found.":
                converged?"SQP converged; showing the best feasible allocation across the starts.":"Search finished; showing the best feasible allocation found.",
            best,bestEval,converged,stopped,calls,bestEval==null?0:bestEval.LaunchMass-request.TargetMass,bestEval==null?0:bestEval.DeltaV-request.TargetDeltaV);
    }
}
}
