/*
 * Immutable data shapes for saving an intent card and for reporting a card's outcome and metrics,
 * meant to travel as JSON through System.Text.Json. Each record keeps its values in private
 * readonly fields that both the constructor and the init accessors write. A value can therefore be
 * set at construction, in an object initializer or in a with-expression, and never afterwards. The
 * save request carries the card itself as raw JSON, while the receipt and metrics records echo the
 * card's id, version, type, visibility, status and test flag. Nothing here validates or computes
 * values; callers decide what the strings and numbers hold.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio;

public sealed record IntentCardSave
{
    /// <summary>
    /// Card is held as an untyped JsonElement, so any card shape passes through unchanged. A
    /// JsonElement reads from the JsonDocument it came from, so that document must not be disposed
    /// while Card is still read, unless the element was cloned first.
    /// </summary>
    private readonly JsonElement _card;
    private readonly string _idempotencyKey;
    private readonly int _expectedVersion;
    private readonly bool _confirmPublicPublication;

    /// <summary>
    /// The parameter names match the property names, which lets System.Text.Json bind JSON
    /// properties to this single public constructor. ConfirmPublicPublication falls back to false
    /// when a caller leaves it out.
    /// </summary>
    public IntentCardSave(JsonElement Card, string IdempotencyKey, int ExpectedVersion, bool ConfirmPublicPublication = false)
    {
        _card = Card;
        _idempotencyKey = IdempotencyKey;
        _expectedVersion = ExpectedVersion;
        _confirmPublicPublication = ConfirmPublicPublication;
    }

    public JsonElement Card
    {
        get { return _card; }
        init { _card = value; }
    }

    public string IdempotencyKey
    {
        get { return _idempotencyKey; }
        init { _idempotencyKey = value; }
    }

    public int ExpectedVersion
    {
        get { return _expectedVersion; }
        init { _expectedVersion = value; }
    }

    public bool ConfirmPublicPublication
    {
        get { return _confirmPublicPublication; }
        init { _confirmPublicPublication = value; }
    }
}

public sealed record IntentCardReceipt
{
    private readonly string _cardId;
    private readonly int _version;
    private readonly string _cardType;
    private readonly string _visibility;
    private readonly string _status;
    private readonly bool _testOnly;
    private readonly string _publicationState;
    private readonly int? _publishedRevision;

    /// <summary>
    /// PublicationState and PublishedRevision are optional and default to null, so a receipt built
    /// without publication details carries neither value.
    /// </summary>
    public IntentCardReceipt(string CardId, int Version, string CardType, string Visibility, string Status,
        bool TestOnly, string PublicationState = null, int? PublishedRevision = null)
    {
        _cardId = CardId;
        _version = Version;
        _cardType = CardType;
        _visibility = Visibility;
        _status = Status;
        _testOnly = TestOnly;
        _publicationState = PublicationState;
        _publishedRevision = PublishedRevision;
    }

    public string CardId
    {
        get { return _cardId; }
        init { _cardId = value; }
    }

    public int Version
    {
        get { return _version; }
        init { _version = value; }
    }

    public string CardType
    {
        get { return _cardType; }
        init { _cardType = value; }
    }

    public string Visibility
    {
        get { return _visibility; }
        init { _visibility = value; }
    }

    public string Status
    {
        get { return _status; }
        init { _status = value; }
    }

    public bool TestOnly
    {
        get { return _testOnly; }
        init { _testOnly = value; }
    }

    /// <summary>
    /// With WhenWritingNull, a null value drops this key from the serialized JSON instead of
    /// writing it with a null value. PublishedRevision below works the same way, so a receipt with
    /// PublishedRevision 3 and no state writes only the revision.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PublicationState
    {
        get { return _publicationState; }
        init { _publicationState = value; }
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PublishedRevision
    {
        get { return _publishedRevision; }
        init { _publishedRevision = value; }
    }
}

public sealed record IntentCardMetricGroup
{
    private readonly string _kind;
    private readonly string _state;
    private readonly IReadOnlyDictionary<string, long> _counts;
    private readonly string _basis;

    public IntentCardMetricGroup(string Kind, string State, IReadOnlyDictionary<string, long> Counts, string Basis)
    {
        _kind = Kind;
        _state = State;
        // The dictionary is stored as passed, not copied, so later changes made through the
        // caller's own reference show up in Counts.
        _counts = Counts;
        _basis = Basis;
    }

    public string Kind
    {
        get { return _kind; }
        init { _kind = value; }
    }

    public string State
    {
        get { return _state; }
        init { _state = value; }
    }

    public IReadOnlyDictionary<string, long> Counts
    {
        get { return _counts; }
        init { _counts = value; }
    }

    public string Basis
    {
        get { return _basis; }
        init { _basis = value; }
    }
}

public sealed record IntentCardMetrics
{
    private readonly string _schemaVersion;
    private readonly string _cardId;
    private readonly int _cardVersion;
    private readonly string _cardType;
    private readonly string _visibility;
    private readonly string _status;
    /// <summary>
    /// GeneratedAt is a plain string, and no timestamp format is checked here.
    /// </summary>
    private readonly string _generatedAt;
    private readonly bool _testOnly;
    private readonly IntentCardMetric[] _metrics;
    private readonly IntentCardMetricGroup[] _groups;
    private readonly string[] _limitations;

    public IntentCardMetrics(string SchemaVersion, string CardId, int CardVersion, string CardType, string Visibility,
        string Status, string GeneratedAt, bool TestOnly,
        IntentCardMetric[] Metrics, IntentCardMetricGroup[] Groups, string[] Limitations)
    {
        _schemaVersion = SchemaVersion;
        _cardId = CardId;
        _cardVersion = CardVersion;
        _cardType = CardType;
        _visibility = Visibility;
        _status = Status;
        _generatedAt = GeneratedAt;
        _testOnly = TestOnly;
        // The arrays are stored as passed. readonly stops these fields from being reassigned but
        // not their elements from being replaced. Record equality compares arrays by reference, so
        // two metrics records whose arrays hold equal contents in distinct instances are not
        // equal.
        _metrics = Metrics;
        _groups = Groups;
        _limitations = Limitations;
    }

    public string SchemaVersion
    {
        get { return _schemaVersion; }
        init { _schemaVersion = value; }
    }

    public string CardId
    {
        get { return _cardId; }
        init { _cardId = value; }
    }

    public int CardVersion
    {
        get { return _cardVersion; }
        init { _cardVersion = value; }
    }

    public string CardType
    {
        get { return _cardType; }
        init { _cardType = value; }
    }

    public string Visibility
    {
        get { return _visibility; }
        init { _visibility = value; }
    }

    public string Status
    {
        get { return _status; }
        init { _status = value; }
    }

    public string GeneratedAt
    {
        get { return _generatedAt; }
        init { _generatedAt = value; }
    }

    public bool TestOnly
    {
        get { return _testOnly; }
        init { _testOnly = value; }
    }

    public IntentCardMetric[] Metrics
    {
        get { return _metrics; }
        init { _metrics = value; }
    }

    public IntentCardMetricGroup[] Groups
    {
        get { return _groups; }
        init { _groups = value; }
    }

    public string[] Limitations
    {
        get { return _limitations; }
        init { _limitations = value; }
    }
}
