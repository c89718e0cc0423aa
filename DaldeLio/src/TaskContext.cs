using System.Text.Json.Serialization;

namespace DaldeLio;

/// <summary>
/// System.Text.Json writes Evidence after the other properties, because its JsonPropertyOrder of 10
/// is higher than the default order of zero.
/// </summary>
public sealed record TaskAnswerCandidate(
string CardId, int CardVersion, string ProfileId, string Title,
string State, string ConditionState, DeepConditionResult[] Conditions,
[property: JsonPropertyOrder(10)] DeepEvidence[] Evidence, RecipeRead Recipe, string EvidenceScope,
TaskAnswerGap[] Gaps, TaskAnswerAlternative[] Alternatives,
string ReadUrl, string PageUrl)
{
    /// <summary>
    /// Connection and DocumentedRecipe are not positional parameters, so they can be set only with
    /// an object initializer.
    /// </summary>
    public DeepConnection Connection { get; init; }
    public DeepRecipe DocumentedRecipe { get; init; }
};
public sealed record TaskKnownSource(
string Url, string State, string? CardId, int? CardVersion,
string? ReadUrl, string Reason, string? SubmissionUrl);
/// <summary>
/// Total, Offset and the nullable NextOffset place one page of candidates within a larger result.
/// </summary>
public sealed record TaskAnswerPage(
int Total, int Offset, TaskAnswerCandidate[] Items, int? NextOffset);
