/*
 * Immutable record carrying five strings; instances with equal strings compare equal.
 */
namespace DaldeLio;

public sealed record SyntheticSourceDeclaration(
    string SchemaVersion,
    string Component,
    string SourceVersion,
    string Operation,
    string Conclusion);
