using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using static System.Net.Mime.MediaTypeNames;

namespace DaldeLio;

// Consumer query: ALL and ANY condition lists, paging limit and an
// optional card id and version. The Q/Task/ProfileId/Offset extension
// carries the text query, task, named profile and list offset.
public sealed record DeepQuery(
    DeepCondition[] All,
    DeepCondition[] Any,
    int Limit = 20,
    string CardId = null,
    int? CardVersion = null)
{
    /// <summary>
    /// Free-text query, carried as an init-only property rather than a constructor parameter, so
    /// the positional shape stays unchanged.
    /// </summary>
    public string Q { get; init; }
    public TaskAnswerNeed Task { get; init; }
    public string ProfileId { get; init; }
    /// <summary>
    /// Defaults to zero, so an unset offset starts at the first item; it pairs with Limit, which
    /// defaults to 20.
    /// </summary>
    public int Offset { get; init; }
    public string Snapshot { get; init; }
}
