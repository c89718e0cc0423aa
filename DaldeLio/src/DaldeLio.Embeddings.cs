namespace DaldeLio;

/// <summary>A reference point in embedding space with a fixed position in the layout.</summary>
/// <param name="AnchorId">Anchor Id of this anchor.</param>
/// <param name="Description">The description of this anchor.</param>
/// <param name="Vector">Vector of this anchor.</param>
/// <param name="X">X value of this anchor.</param>
/// <param name="Y">Y value of this anchor.</param>
/// <param name="Z">Z value of this anchor.</param>
public sealed record class EmbeddingAnchor(
    string AnchorId,
    string Description,
    float[] Vector,
    double X,
    double Y,
    double Z);

/// <summary>Settings that control how embeddings are placed relative to anchors.</summary>
/// <param name="AnchorVersion">Anchor version of this embedding layout options.</param>
/// <param name="LayoutVersion">Layout version of this embedding layout options.</param>
/// <param name="TopK">TopK of this embedding layout options.</param>
/// <param name="Temperature">Temperature of this embedding layout options.</param>
/// <param name="MinimumRadius">MinimumRadius of this embedding layout options.</param>
/// <param name="MaximumRadius">MaximumRadius of this embedding layout options.</param>
public sealed record class EmbeddingLayoutOptions(
    string AnchorVersion,
    string LayoutVersion,
    int TopK = 4,
    double Temperature = 0.2,
    double MinimumRadius = 99.2,
    double MaximumRadius = 100.8);

/// <summary>The computed layout position of a card's embedding.</summary>
/// <param name="CardId">Card Id of this embedding position.</param>
/// <param name="ProviderId">Provider Id of this embedding position.</param>
/// <param name="ModelVersion">Model version of this embedding position.</param>
/// <param name="NormalizationVersion">Normalization version of this embedding position.</param>
/// <param name="Dimensions">The dimensions of this embedding position.</param>
/// <param name="AnchorVersion">Anchor version of this embedding position.</param>
/// <param name="LayoutVersion">Layout version of this embedding position.</param>
/// <param name="X">X value of this embedding position.</param>
/// <param name="Y">Y value of this embedding position.</param>
/// <param name="Z">Z value of this embedding position.</param>
/// <param name="Longitude">Longitude of this embedding position.</param>
/// <param name="Latitude">Latitude of this embedding position.</param>
/// <param name="ShellDepth">ShellDepth of this embedding position.</param>
/// <param name="Radius">Radius of this embedding position.</param>
/// <param name="SelectedAnchorIds">SelectedAnchorIds of this embedding position.</param>
/// <param name="HighestCosine">The highest cosine of this embedding position.</param>
/// <param name="DegenerateFallback">Degenerate fallback of this embedding position.</param>
/// <param name="State">The state of this embedding position.</param>
public sealed record class EmbeddingPosition(
    string CardId,
    string ProviderId,
    string ModelVersion,
    string NormalizationVersion,
    int Dimensions,
    string AnchorVersion,
    string LayoutVersion,
    double X,
    double Y,
    double Z,
    double Longitude,
    double Latitude,
    double ShellDepth,
    double Radius,
    string[] SelectedAnchorIds,
    double HighestCosine,
    bool DegenerateFallback,
    string State = "prototype_unverified");
