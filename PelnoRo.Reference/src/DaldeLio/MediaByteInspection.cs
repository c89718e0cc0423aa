/*
 * Immutable record holding one media inspection result: hash, detected type, length, state,
 * dimensions, text.
 */
using PelnoRo.Reference;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeLio
{
    internal sealed record MediaByteInspection(string? Sha256, string? DetectedMime, int ByteLength,
        string ByteState, string? ReasonCode, int? Width, int? Height, string? Text);
}
