/*
 * Enums naming the optimization target and the outcome of a run.
 */
namespace BetterRocket.Core;

public enum OptimizationMode { Payload, DeltaV, Orbit }
public enum ResultStatus { Feasible, InvalidInput, NoFeasibleSolution, Cancelled, SimulationFailure }
