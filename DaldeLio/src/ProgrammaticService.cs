namespace DaldeLio;

/// <summary>
/// Immutable permit record compared by value; Replay defaults to false when a caller omits it.
/// </summary>
public sealed record ProgrammaticPermit(
    string RequestId,
    int Allowance,
    string SubBudget,
    string State,
    bool Replay = false);

/// <summary>
/// Immutable snapshot record where request counts are int and byte totals are long.
/// </summary>
public sealed record ProgrammaticBudgetSnapshot(
    int Requests,
    long ActualBytes,
    long ReservedBytes,
    long UncertainReservedBytes,
    int PlanReservedRequests,
    long PlanReservedBytes,
    int E2Requests,
    long E2ActualBytes,
    long E2ReservedBytes,
    long RemainingBytes);
