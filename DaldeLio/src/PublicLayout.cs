/*
 * Two immutable records: a region id paired with its spatial projection, and a semantic batch
 * run's state, counters and error.
 */
using Microsoft.Data.Sqlite;
namespace DaldeLio;
public sealed record PublicLayout(string RegionId, SphereReadProjection.Spatial Spatial);
public sealed record SemanticBatchResult(string State, int Examined, int Computed,
    int Reused, int Failed, string After, string? Error);
