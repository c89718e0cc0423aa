// Owner Card metadata proposal.
//
// Only the service's public name / description are proposable;
// identity, key, domain, and takedown/compromised state are NOT in
// the proposable set.
namespace CalbeNix.Node;

/// <summary>
/// Carries a proposed public title and summary with its digest; nothing else is proposable.
/// </summary>
public sealed record OwnerCardProposal(string ServiceId, string Title, string Summary, string Digest);
