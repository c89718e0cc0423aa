/*
 * Declares immutable positional records nested in CatalogStore for publication state, revisions,
 * policy input, factual bindings and source rows. Records that are not partial get
 * compiler-generated value equality over every positional field. PublicFactualPlan and
 * FactualSource both embed a PublicFactualBinding, so they share one card, revision, body-hash and
 * principal tuple.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    private sealed partial record PublicationState(
        int Revision,
        string Hash,
        string CardType,
        bool PublicScope,
        long Generation,
        int? PublishedRevision,
        string? PublishedReviewId,
        int Version);

    /// <summary>
    /// Equality includes FirstSeenAt, DeadlineAt and RetryCount, so two otherwise identical
    /// revisions with different retry counts compare unequal.
    /// </summary>
    private sealed record PublicationRevision(
        int Revision,
        string Hash,
        string Source,
        string CardType,
        string LegacyCardJson,
        DateTimeOffset FirstSeenAt,
        DateTimeOffset DeadlineAt,
        int RetryCount);
    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can build these inputs.
    /// </summary>
    internal sealed record PublicationPolicyInput(
        string Text,
        string Language,
        bool UnsupportedMedia);

    /// <summary>
    /// Two bindings are equal only when card id, revision, body hash and principal all match.
    /// </summary>
    internal sealed record PublicFactualBinding(
        string CardId,
        int Revision,
        string BodyHash,
        string Principal);

    /// <summary>
    /// Pairs the acting principal's ProposalReply request with its binding.
    /// </summary>
    internal sealed record PublicFactualPlan(
        string Actor,
        ProposalReply Request,
        PublicFactualBinding Binding);

    /// <summary>
    /// Private counterpart of PublicFactualPlan that carries a ProposalPayload instead of a reply.
    /// </summary>
    private sealed record FactualSource(
        string Actor,
        ProposalPayload Payload,
        PublicFactualBinding Binding);

    private sealed partial record SourceRow(
        string Id,
        string MappingId,
        CatalogTableDefinition Definition,
        string DefinitionHash,
        int Revision,
        long Version,
        long Sequence,
        string State,
        bool Publish,
        string SnapshotHash,
        string StaticHash,
        int CatalogVersion,
        int? PublicCatalogVersion,
        DateTimeOffset? ReceivedAt,
        string Error,
        string PreviewHash,
        string PreviewJson,
        DateTimeOffset? PreviewAt);
}
