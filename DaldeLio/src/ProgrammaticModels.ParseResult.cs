/*
 * Immutable records hold one parse outcome: extracted data, link candidates, bridges, warnings, a
 * service-candidate flag and an optional cursor that defaults to null. The record-level parse
 * pairs that outcome with its source input.
 */
namespace DaldeLio;

public sealed record ProgrammaticLinkCandidate(string Url, string Anchor, string Rule, string Selector, int Ordinal, string Kind = "document");
public sealed record ProgrammaticParseResult(ProgrammaticParsedData Data, ProgrammaticLinkCandidate[] Links, ProgrammaticBridgeResult[] Bridges, string[] Warnings, bool ServiceCandidate, string? NextCursor = null);
public sealed record ProgrammaticRecordParse(ProgrammaticSourceInput Source, ProgrammaticParseResult Result);
