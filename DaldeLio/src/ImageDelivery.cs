/*
 * Records holding optional image transformation settings and a stored image object's id, media
 * type, byte count and Sha256 string.
 */
using System.Security.Cryptography;

namespace DaldeLio;

public sealed record ImageSpecification(
 int? Width,int? Height,string? Fit,string? CropAnchor,string? PaddingColor,
 bool? AllowUpscale,string? Transparency,string? ColorSpace,string? Orientation);

public sealed record ImageObjectReference(string ObjectId,string MediaType,long Bytes,string Sha256);
