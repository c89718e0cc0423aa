/*
 * Defines the JSON contracts for reviewing a discovery candidate and for turning a review into an
 * inspection plan. The validators reject any off-schema input with a 400 fault. A review session
 * holds the HTTP context and origin, and runs the catalog authorization check again when
 * RequireAsync is called.
 */
using Microsoft.AspNetCore.Http; using System.Text.Json;
namespace DaldeLio;
/// <summary>
/// The constructor is private, so instances come only from AuthorizeAsync, which awaits
/// authorization first. RequireAsync checks again before returning the reviewer; Current does not
/// check.
/// </summary>
public sealed class DiscoveryReviewSession{readonly HttpContext context;internal string Origin{get;}DiscoveryReviewSession(HttpContext context,string origin){this.context=context;Origin=origin;}public static async Task<DiscoveryReviewSession> AuthorizeAsync(HttpContext context,string origin){await CatalogApi.AuthorizeDiscoveryReviewAsync(context,origin);return new(context,origin);}internal async Task<string>RequireAsync(){await CatalogApi.AuthorizeDiscoveryReviewAsync(context,Origin);return Current();}internal string Current()=>CatalogApi.CurrentDiscoveryReviewer(context,Origin);}
public sealed record DiscoveryCandidateReview(string SchemaVersion,string RequestId,string CandidateId,string CandidateSha256,int ExpectedReviewVersion,string Action,string SourceSha256);
public sealed record DiscoveryInspectionTransfer(string SchemaVersion,string RequestId,string CandidateId,string ReviewReceiptId,int ReviewVersion,string ScenarioId,string CardId,int? CardVersion,bool CreateSyntheticIdentity);
public static class DiscoveryInspectionContract{public const string ReviewSchema="pelnoro.discovery-review.v1",PlanSchema="pelnoro.discovery-inspection-plan.v1",Scenario="table-cli-fixture.v1",Profile="fixture-table-cli";
/// <summary>
/// Null input gives a null length, which is not 64, so the check returns false; hex digits of
/// either case pass.
/// </summary>
internal static bool Sha(string s)=>s?.Length==64&&s.All(Uri.IsHexDigit);
/// <summary>
/// ExpectedReviewVersion may be zero. A null CandidateId is matched as an empty string.
/// SourceSha256 may be omitted, but if present it must be a valid digest.
/// </summary>
public static DiscoveryCandidateReview Review(JsonElement e){var r=UnknownDiscoveryContract.Parse<DiscoveryCandidateReview>(e);UnknownDiscoveryContract.Id(r.RequestId);if(r.SchemaVersion!=ReviewSchema||!Rules.IdRegex().IsMatch(r.CandidateId??"")||!Sha(r.CandidateSha256)||r.ExpectedReviewVersion<0||r.Action is not ("allow_inspection" or "reject" or "needs_evidence" or "revoke")||(r.SourceSha256!=null&&!Sha(r.SourceSha256)))throw new ApiFault(400,"discovery_review_invalid","Use the fixed candidate digest/version and a registered review action; no actor, instructions or execution grant.");return r;}
/// <summary>
/// CardId and CardVersion must be given together or not at all: a CardId of "x" with no version
/// gives false equal to false, so it is rejected. If given, CardVersion must be positive. A
/// synthetic identity is allowed only when there is no card.
/// </summary>
public static DiscoveryInspectionTransfer Transfer(JsonElement e){var r=UnknownDiscoveryContract.Parse<DiscoveryInspectionTransfer>(e);UnknownDiscoveryContract.Id(r.RequestId);if(r.SchemaVersion!=PlanSchema||!Rules.IdRegex().IsMatch(r.CandidateId??"")||!Rules.IdRegex().IsMatch(r.ReviewReceiptId??"")||r.ReviewVersion<1||r.ScenarioId!=Scenario||((r.CardId==null)==r.CardVersion.HasValue)||(r.CardId!=null&&(!Rules.IdRegex().IsMatch(r.CardId)||r.CardVersion is null or<=0))||(r.CreateSyntheticIdentity&&r.CardId!=null))throw new ApiFault(400,"discovery_transfer_invalid","Use one exact review and registered scenario with an optional exact target; no auto-execute or authority fields.");return r;}
}
