using System.Text.Json.Nodes;

namespace DaldeLio;

/// <summary>
/// Public capability reads and contribution helpers for the web pages: hands each read on to the
/// catalog with this site's origin. Enabled is the public-contribution switch, ReadEnabled the
/// public fixed-record read switch.
/// </summary>
public sealed class PublicContributionService
{
    private readonly Store _store;
    private readonly string _origin;

    public PublicContributionService(Store store, string origin, bool enabled, bool readEnabled, GrowthTelemetryStore growth)
    {
        _store = store;
        _origin = origin;
        Enabled = enabled;
        ReadEnabled = readEnabled;
        Growth = growth;
    }

    public bool Enabled { get; }
    public bool ReadEnabled { get; }
    public GrowthTelemetryStore Growth { get; }

    private CatalogStore Catalog => ReadEnabled && _store.Catalog is { } catalog ? catalog
        : throw new ApiFault(404, "public_records_unavailable", "此实例未启用固定公共事实读取；不回退到最新来源页。");

    public object ResolveDeep(DeepQuery query) => Catalog.ResolveDeep(query, _origin);

    public JsonObject ObservationContext(string serviceId, int version, string? profile = null, string? recipe = null, int? revision = null)
        => Catalog.ReadObservationContext(serviceId, version, profile, recipe, revision);

    /// <summary>The stable deep read of one exact card version (null: the current one), narrowed to one profile when given.</summary>
    public JsonObject CapabilityVersion(string id, int? version, string? profile = null)
        => CapabilityReadProjection.Apply(Catalog.ReadCapabilityVersion(id, _origin, version), _origin, profile, Reference);

    /// <summary>The card version whose attachments bound a public material read; null is the active version.</summary>
    public JsonObject MaterialCapabilityScope(string id, int? version) => Catalog.ReadCapabilityVersion(id, _origin, version);

    /// <summary>
    /// Every current public capability with its deep read. A card whose stored depth cannot be
    /// read under the contract is left out of discovery instead of failing the whole list.
    /// </summary>
    public JsonObject[] DiscoveryCards()
    {
        var cards = new List<JsonObject>();
        foreach (var (body, _) in Catalog.DeepPublished(_origin, tolerateUnreadableDepth: true))
        {
            try { cards.Add(CapabilityReadProjection.Apply(body, _origin, null, Reference)); }
            catch (ApiFault) { }
        }
        return cards.ToArray();
    }

    public PublicGapLink? FindGap(PublicGapSubject subject, string code, string? key = null) => Catalog.FindPublicGap(subject, code, key, _origin);

    public PublicRelatedGapWindow RelatedGaps(PublicGapSubject subject) => Catalog.ReadRelatedPublicGaps(subject, _origin);

    public string[] BundleSitemap(HashSet<string>? visibleIds = null) => Catalog.PublicBundleSitemap(_origin, visibleIds);

    /// <summary>Sitemap entries of the legacy /services/{id} pages of every public listing.</summary>
    public string[] LegacyServiceSitemap()
    {
        var origin = _origin.TrimEnd('/');
        return _store.All().Where(r => !r.Withdrawn).Select(r =>
            $"<url><loc>{System.Security.SecurityElement.Escape(origin + "/services/" + Uri.EscapeDataString(r.Card.ServiceId))}</loc><lastmod>{r.UpdatedAt.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}</lastmod></url>").ToArray();
    }

    /// <summary>A referenced card that is no longer public resolves as unknown (null), not as a failed read.</summary>
    private JsonObject? Reference(RecipeReference reference)
    {
        try { return _store.Catalog!.ReadCapabilityVersion(reference.CardId, _origin, reference.CardVersion); }
        catch (ApiFault fault) when (fault.Status == 404) { return null; }
    }
}
