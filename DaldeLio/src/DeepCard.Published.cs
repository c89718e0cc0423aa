using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using static System.Net.Mime.MediaTypeNames;

namespace DaldeLio;

// One published card: component profiles plus their shared evidence
// table.
public sealed record DeepCard(
    string SchemaVersion,
    string DictionaryVersion,
    int CardVersion,
    DateTimeOffset UpdatedAt,
    string ReviewState,
    DeepProfile[] Profiles,
    DeepEvidence[] Evidence);
