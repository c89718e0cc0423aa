/*
 * Pairs a media resource view with its grant revision, preview kind and image model call count.
 */
namespace PelnoRo.Reference;
public sealed record MediaPreview(MediaResourceView Resource, long GrantRevision, string PreviewKind, int ImageModelCalls);
