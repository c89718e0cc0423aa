using System.Text.Json;

namespace DaldeLio;

/// <summary>
/// Record of one suggested entry awaiting review. Equality is by value over all members, but Fields
/// and Reply are JsonElement, which compare by reference to their document, so two drafts parsed
/// separately never compare equal.
/// </summary>
public sealed record IntentSuggestionDraft
{
    public string State { get; init; }
    public string OriginalInput { get; init; }
    public string RawSuggestion { get; init; }
    public JsonElement Fields { get; init; }
    public JsonElement? Reply { get; init; }
    public IReadOnlyList<IntentDraftIssue> Issues { get; init; }
    public IReadOnlyList<string> Adaptations { get; init; }
    public IReadOnlyList<string> UnknownFields { get; init; }
    public bool RequiresReview { get; init; }
    public bool PublicationAuthorized { get; init; }
    public bool ExecutionAuthorized { get; init; }
    public IntentSuggestionDraft(string State, string OriginalInput, string RawSuggestion, JsonElement Fields,
        JsonElement? Reply, IReadOnlyList<IntentDraftIssue> Issues, IReadOnlyList<string> Adaptations,
        IReadOnlyList<string> UnknownFields, bool RequiresReview = true, bool PublicationAuthorized = false,
        bool ExecutionAuthorized = false)
    {
        this.State = State;
        this.OriginalInput = OriginalInput;
        this.RawSuggestion = RawSuggestion;
        this.Fields = Fields;
        this.Reply = Reply;
        this.Issues = Issues;
        this.Adaptations = Adaptations;
        this.UnknownFields = UnknownFields;
        this.RequiresReview = RequiresReview;
        this.PublicationAuthorized = PublicationAuthorized;
        this.ExecutionAuthorized = ExecutionAuthorized;
    }

    /// <summary>
    /// Hand-written to match the constructor order, so adding a member means updating both lists in
    /// the same position.
    /// </summary>
    public void Deconstruct(out string State, out string OriginalInput, out string RawSuggestion,
        out JsonElement Fields, out JsonElement? Reply, out IReadOnlyList<IntentDraftIssue> Issues,
        out IReadOnlyList<string> Adaptations, out IReadOnlyList<string> UnknownFields, out bool RequiresReview,
        out bool PublicationAuthorized, out bool ExecutionAuthorized)
    {
        State = this.State;
        OriginalInput = this.OriginalInput;
        RawSuggestion = this.RawSuggestion;
        Fields = this.Fields;
        Reply = this.Reply;
        Issues = this.Issues;
        Adaptations = this.Adaptations;
        UnknownFields = this.UnknownFields;
        RequiresReview = this.RequiresReview;
        PublicationAuthorized = this.PublicationAuthorized;
        ExecutionAuthorized = this.ExecutionAuthorized;
    }
}

/// <summary>
/// Thrown when fields need correcting before review; the message states no action was authorized,
/// and Draft carries the rejected suggestion for correction.
/// </summary>
public sealed class IntentSuggestionRecoveryException : Exception
{
    public IntentSuggestionRecoveryException(IntentSuggestionDraft draft)
        : base("The suggestion needs field corrections before review. No action was authorized.") => Draft = draft;
    public IntentSuggestionDraft Draft { get; }
}
