/*
 * Immutable record that groups a schema, a required capability, compatibility flags, a state and a
 * target DLL SHA-256.
 */
namespace DaldeLio;

public sealed record IntentReaderReview(string Schema,string RequiredCapability,bool Required,bool Compatible,string State,string TargetDllSha256);
