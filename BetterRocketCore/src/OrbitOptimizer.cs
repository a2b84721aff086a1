/*
 * Runs the Mode C ascent search and turns its exceptions into results: cancellation becomes
 * Cancelled, argument errors become InvalidInput carrying their message, and arithmetic failures
 * become NoFeasibleSolution. Each of these results carries the elapsed time, with NaN in the
 * following slot.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BetterRocket.Core.AscentInternal;

namespace BetterRocket.Core {
public static class OrbitOptimizer {
    public static OrbitResult Optimize(OrbitRequest request,CancellationToken token=default,Action<string> progress=null){
        // Started before the search so that failed runs still report how long they took.
        var clock=Stopwatch.StartNew();
        try{
            token.ThrowIfCancellationRequested();
            if(progress!=null)progress("Mode C: initializing ascent...");
            return new OrbitSearch(request,token,progress).Run();
        }catch(OperationCanceledException){return new OrbitResult(new OptimizationResult(
            ResultStatus.Cancelled,"Mode C optimization cancelled.",null,null,false,false,0,0,0),
            clock.Elapsed.TotalMilliseconds,double.NaN,0,null,null,null);
        }catch(ArgumentException ex){return new OrbitResult(new OptimizationResult(
            ResultStatus.InvalidInput,ex.Message,null,null,false,false,0,0,0),
            clock.Elapsed.TotalMilliseconds,double.NaN,0,null,null,null);
        }catch(ArithmeticException ex){return new OrbitResult(new OptimizationResult(
            ResultStatus.NoFeasibleSolution,"Mode C numerical solve stopped: "+ex.Message,null,null,false,false,0,0,0),
            clock.Elapsed.TotalMilliseconds,double.NaN,0,null,null,null);
        }
    }
}
}
