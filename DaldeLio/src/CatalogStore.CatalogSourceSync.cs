/*
 * Manages the per-card mapping that lets an outside source keep a lightweight catalog up to date,
 * through preview, confirm, sync and control steps. Each public method checks ownership and table
 * readiness and works inside one transaction against the single intent_catalog_sources row for the
 * card. Confirm, sync and control also replay idempotent answers from catalog_requests.
 * SourcePrepare validates and normalizes every payload and yields the hashes that later calls
 * compare. A preview must be stored before it can be confirmed, and a confirmed definition must
 * exist before syncs are accepted; control can pause or revoke the mapping at any point.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace DaldeLio;
public sealed partial class CatalogStore
{
	/// <summary>
	/// Returns null when the card has no mapping row. The reader ordinals must follow the order of
	/// SourceColumns: column 2 is decoded as the approved definition JSON, ordinal 12 is a nullable
	/// integer, and ordinals 13 and 17 are parsed as timestamps.
	/// </summary>
	private static SourceRow? SourceRead(SqliteConnection db, SqliteTransaction tx, string cardId)
	{
		using var c = Store.Cmd(db,"SELECT "+string.Join(',',SourceColumns)+" FROM intent_catalog_sources WHERE service_id=$id",("$id",cardId)); c.Transaction=tx;
		using var r=c.ExecuteReader(); if(!r.Read())return null;
		var def=Text(r,2) is {} d?Decode<CatalogTableDefinition>(d):null;
		return new SourceRow(r.GetString(0),r.GetString(1),def,Text(r,3),r.GetInt32(4),r.GetInt64(5),r.GetInt64(6),r.GetString(7),r.GetInt32(8)!=0,Text(r,9),Text(r,10),r.GetInt32(11),r.IsDBNull(12)?null:r.GetInt32(12),Time(r,13),Text(r,14),Text(r,15),Text(r,16),Time(r,17));
	}
	/// <summary>
	/// Only swaps the argument order to call the existing Text(int, reader) helper.
	/// </summary>
	private static string? Text(SqliteDataReader r,int i)=>Text(i,r);
	/// <summary>Times are stored as round-trip ("O") text.</summary>
	private static DateTimeOffset? Time(SqliteDataReader r,int i)=>r.IsDBNull(i)?null:DateTimeOffset.Parse(r.GetString(i),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind);
	/// <summary>
	/// Receipts built from freshly written rows pass changed=true; replayed, unchanged or read-only
	/// results keep the default false.
	/// </summary>
	private static CatalogSourceReceipt SourceReceipt(SourceRow row,bool changed=false)
		=> new(row.Id,row.MappingId,row.Revision,row.Version,row.Sequence,row.State,row.CatalogVersion,row.Error,row.ReceivedAt,changed);
	/// <summary>
	/// Throws through Check on the first rule that fails and has no database access. Preview calls
	/// it on the caller's request, confirm calls it again on the stored preview JSON, and sync
	/// calls it with placeholder versions. It returns the normalized request, document and states
	/// together with the definition, static and snapshot hashes.
	/// </summary>
	private static CatalogSourcePrepared SourcePrepare(CatalogSourcePrepare request)
	{
		// A card version of at least 1 is required, but a catalog version of 0 is allowed for a
		// card that has no catalog row yet.
		CatalogSourceMappingContract.Check(request is not null&&!string.IsNullOrEmpty(request.CardId)&&Rules.IdRegex().IsMatch(request.CardId)&&request.ExpectedCardVersion>0&&request.ExpectedCatalogVersion>=0,"card_id/versions","an owned capability card and current versions");
		var definition=CatalogSourceMappingContract.Normalize(request.Definition);
		// A relative source URL is accepted only when it names this card. For example, card "abc"
		// may only use "/services/abc".
		CatalogSourceMappingContract.Check(!definition.Defaults.SourceUrl.StartsWith('/')||definition.Defaults.SourceUrl=="/services/"+request.CardId,"definition.defaults.source_url","a public source URL or this exact owned card's relative source reference");
		var document=LightweightCatalogContract.Normalize(request.Document);
		CatalogSourceMappingContract.Check(document.ValidUntil is null,"document.valid_until","null for static source facts; dynamic freshness is independently bounded by the approved mapping");
		CatalogSourceMappingContract.Check(document.Offers.All(o=>o.PriceInfo.Type=="unknown"),"document.offers.price_info","unknown static prices; actual prices belong to the independent state snapshot");
		var columns=definition.Columns;
		// Every field an item fills must have a matching column in the definition. For example, an
		// item with a description fails when the definition has no "description" column.
		foreach(var item in document.Items)
		{
			CatalogSourceMappingContract.Check(columns.ContainsKey("description")||string.IsNullOrEmpty(item.Description),"document.description","the approved description binding");
			CatalogSourceMappingContract.Check(columns.ContainsKey("category")||item.Category==definition.Defaults.Category,"document.category","the approved category default");
			CatalogSourceMappingContract.Check(item.HighlightFeatures.Length==0,"document.highlight_features","no unapproved claim field; use the ordinary explicit card/catalog editor for new claims");
			CatalogSourceMappingContract.Check(columns.ContainsKey("variant_id")||item.Variants.Length==0,"document.variants","the approved variant identity binding");
			// Each variant attribute key must itself be a mapped column name.
			foreach(var variant in item.Variants)CatalogSourceMappingContract.Check(variant.Attributes.Keys.All(columns.ContainsKey),"document.attributes","only attributes included in this mapping");
		}
		CatalogSourceMappingContract.Check(columns.ContainsKey("offer_id")||document.Offers.Length==0,"document.offers","the approved offer identity binding");
		CatalogSourceMappingContract.Check(document.CoveredFields.All(columns.ContainsKey),"document.covered_fields","only covered attributes selected in this mapping");
		CatalogSourceMappingContract.Check(document.ContinueUrl is null||document.ContinueUrl==definition.Defaults.SourceUrl,"document.continue_url","the approved source URL");
		// Comparing the encoded price with a default CatalogPrice is stricter than the type check
		// above, because any extra price detail is rejected.
		CatalogSourceMappingContract.Check(document.Offers.All(o=>o.SourceUrl==definition.Defaults.SourceUrl&&Encode(o.PriceInfo)==Encode(new CatalogPrice())),"document.offers","only the approved source URL and unknown static price");
		var states=CatalogSourceMappingContract.NormalizeStates(request.States,definition,document);
		// 4194304 bytes is 4 MiB, measured over the UTF-8 JSON of the normalized definition,
		// document and states taken together.
		CatalogSourceMappingContract.Check(System.Text.Encoding.UTF8.GetByteCount(
			Encode(new {definition,document,states}))<=4194304,"snapshot","at most4MiB of selected normalized public fields");
		// The static hash ignores source-side version and timing fields. The snapshot hash adds
		// the business projection of the states after a newline, so a price-only change alters the
		// snapshot hash but not the static hash.
		var staticHash=SourceStaticHash(document);
		var snapshotHash=Hash(staticHash+"\n"+Encode(states.Select(CatalogSourceMappingContract.Business)));
		// The returned request carries the normalized definition, and the definition hash is
		// computed over that normalized form.
		return new(request with{Definition=definition},document,states,Hash(Encode(definition)),staticHash,snapshotHash);
	}
	private static string SourceStaticHash(LightweightCatalogDocument document)
		=> Hash(Encode(document with{SourceVersion="static-business-fields",SourceUpdatedAt=DateTimeOffset.UnixEpoch,ValidUntil=null}));
	/// <summary>
	/// Raises a 503 fault when the source tables are not initialized, before any row is read.
	/// </summary>
	private static void SourceReady(SqliteConnection db,SqliteTransaction tx){if(!CatalogSourcesReady(db,tx))throw Fault("catalog_sources_unavailable","Catalog source mapping is not initialized.",503);}
	/// <summary>
	/// Looks up a stored response by the actor, operation and key triple. If none exists it returns
	/// null. If the same key arrives with a different digest it raises a 409, and otherwise it
	/// decodes the earlier response.
	/// </summary>
	private static T? SourceReplay<T>(SqliteConnection db,SqliteTransaction tx,string actor,string operation,string key,string digest) where T:class
	{
		DirectoryPublications.ValidateKey(key);using var c=Store.Cmd(db,"SELECT digest,response FROM catalog_requests WHERE actor=$a AND operation=$o AND request_key=$k",("$a",actor),("$o",operation),("$k",key));c.Transaction=tx;
		using var r=c.ExecuteReader();if(!r.Read())return null;
		if(r.GetString(0)!=digest)throw Fault("catalog_source_request_conflict","This request key already identifies different source content.",409);
		return Decode<T>(r.GetString(1));
	}
	/// <summary>
	/// Runs inside the caller's transaction, so the remembered receipt commits or rolls back
	/// together with the write it describes.
	/// </summary>
	private static void SourceRemember(SqliteConnection db,SqliteTransaction tx,string actor,string operation,string key,string digest,CatalogSourceReceipt receipt)
		=> Run(db,tx,"INSERT INTO catalog_requests(actor,operation,request_key,digest,response) VALUES($a,$o,$k,$d,$r)",("$a",actor),("$o",operation),("$k",key),("$d",digest),("$r",Encode(receipt)));
	/// <summary>
	/// Validates the request before opening the database. It then opens a non-deferred transaction
	/// and checks that the card and catalog versions the caller saw are still current.
	/// </summary>
	public CatalogSourcePreview PreviewCatalogSource(IntentAccountStore accounts,string actor,CatalogSourcePrepare request)
	{
		accounts.RequireStore(store);var p=SourcePrepare(request);using var db=store.Open();using var tx=db.BeginTransaction(false);
		var owner=LightweightCatalogOwner(db,tx,accounts,actor,request.CardId,true);SourceReady(db,tx);
		if(owner!=request.ExpectedCardVersion)throw Fault("catalog_card_changed","Read your current card before preparing this source mapping.",409);
		// A card without a catalog row counts as version 0.
		var catalogVersion=Convert.ToInt32(Scalar(db,tx,"SELECT version FROM intent_lightweight_catalogs WHERE service_id=$id",("$id",request.CardId))??0);
		if(catalogVersion!=request.ExpectedCatalogVersion)throw Fault("catalog_version_conflict","Read the current catalog before previewing this mapping.",409);
		// An existing mapping keeps its mapping id, and only a first preview generates a new one.
		var existing=SourceRead(db,tx,request.CardId);var mappingId=existing?.MappingId??Id("mapping-");
		// The stored body holds the normalized document and states, so confirm revalidates exactly
		// what was previewed. Its hash is the preview hash that confirm must echo back.
		var body=Encode(p.Request with{Document=JsonSerializer.SerializeToElement(p.Document,Json.Options),States=p.States});var hash=Hash(body);
		// A new card gets a row in the preview state with revision, sync version and sequence at
		// 0. For an existing row only the preview columns are replaced, leaving its approved
		// mapping and state untouched.
		Run(db,tx,"INSERT INTO intent_catalog_sources(service_id,mapping_id,mapping_revision,sync_version,source_sequence,state,publish,catalog_version,preview_hash,preview_json,preview_at)\r\n"+
			"VALUES($id,$mapping,0,0,0,'preview',0,$catalog,$hash,$body,$at)\r\n"+
			"ON CONFLICT(service_id) DO UPDATE SET preview_hash=$hash,preview_json=$body,preview_at=$at",
			("$id",request.CardId),("$mapping",mappingId),("$catalog",catalogVersion),("$hash",hash),("$body",body),("$at",DateTimeOffset.UtcNow.ToString("O")));
		tx.Commit();
		// Reports the counts of items, of all variants summed across items, of offers and of
		// states, and samples at most the first three items and states.
		return new(request.CardId,mappingId,existing?.Revision??0,hash,p.Request.Definition,p.Document.Items.Length,p.Document.Items.Sum(i=>i.Variants.Length),
			p.Document.Offers.Length,p.States.Length,p.Document.Items.Take(3).ToArray(),p.States.Take(3).ToArray());
	}
	public CatalogSourceOwned ReadOwnedCatalogSource(IntentAccountStore accounts,string actor,string cardId)
	{
		// BeginTransaction(true) opens a deferred transaction because this path only reads.
		accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(true);
		LightweightCatalogOwner(db,tx,accounts,actor,cardId,false);SourceReady(db,tx);
		var row=SourceRead(db,tx,cardId)??throw Fault("not_found","This owned source mapping is unavailable.",404);
		return new(SourceReceipt(row),row.Definition!);
	}
	public CatalogSourceReceipt ConfirmCatalogSource(IntentAccountStore accounts,string actor,CatalogSourceConfirm input)
	{
		// Rejects the call unless the caller explicitly confirms the scope, before any database
		// work.
		accounts.RequireStore(store);CatalogSourceMappingContract.Check(input.ConfirmScope,"confirm_scope","explicit confirmation of this source, field meanings and disclosure scope");
		using var db=store.Open();using var tx=db.BeginTransaction(false);
		LightweightCatalogOwner(db,tx,accounts,actor,input.CardId,true);SourceReady(db,tx);var digest=Hash(Encode(input));
		// A replayed confirm returns the receipt it gave the first time, even though the preview
		// has since been cleared.
		if(SourceReplay<CatalogSourceReceipt>(db,tx,actor,"catalog-source-confirm-v1",input.IdempotencyKey,digest) is {} replay){tx.Commit();return replay;}
		var row=SourceRead(db,tx,input.CardId)??throw Fault("not_found","This mapping preview is unavailable.",404);
		// The caller must echo the current revision and preview hash, so only the preview that was
		// actually shown can be confirmed.
		if(row.Revision!=input.ExpectedMappingRevision||row.PreviewHash!=input.PreviewHash||row.PreviewJson is null)
			throw Fault("catalog_source_preview_changed","Read the current preview and confirm only its actual source and scope.",409);
		// Revalidates the stored preview, and the checked increment throws on integer overflow of
		// the revision.
		var prepared=SourcePrepare(Decode<CatalogSourcePrepare>(row.PreviewJson));var revision=checked(row.Revision+1);
		// Saves the catalog using the card and catalog versions captured at preview time. Its
		// request key comes deterministically from the first 24 characters of the hashed
		// idempotency key.
		var receipt=SaveLightweightCatalogInTransaction(db,tx,accounts,actor,new(input.CardId,prepared.Request.ExpectedCardVersion,
			prepared.Request.ExpectedCatalogVersion,"source-confirm-"+Hash(input.IdempotencyKey)[..24],prepared.Request.Definition.Publish,
			JsonSerializer.SerializeToElement(prepared.Document,Json.Options)),prepared.Document,
			prepared.Request.Definition.Publish?LightweightCatalogPolicy(prepared.Document):null,true);
		var now=DateTimeOffset.UtcNow;
		// Resets the source sequence to 1 and records the approved definition and its hashes. The
		// state becomes paused when the catalog needs correction and active otherwise. Clearing
		// the preview columns makes a second confirm of the same preview fail the check above.
		Run(db,tx,"UPDATE intent_catalog_sources SET approved_json=$definition,approved_hash=$hash,mapping_revision=$revision,\r\n"+
			" sync_version=sync_version+1,source_sequence=1,state=$state,publish=$publish,snapshot_hash=$snapshot,\r\n"+
			" static_hash=$static,catalog_version=$catalog,public_catalog_version=$public,last_received_at=$now,last_error=$error,\r\n"+
			" preview_hash=NULL,preview_json=NULL,preview_at=NULL WHERE service_id=$id",
			("$definition",Encode(prepared.Request.Definition)),("$hash",prepared.DefinitionHash),("$revision",revision),
			("$state",receipt.State=="needs_correction"?"paused":"active"),("$publish",prepared.Request.Definition.Publish==true?1:0),
			("$snapshot",prepared.SnapshotHash),("$static",prepared.StaticHash),("$catalog",receipt.Version),
			("$public",receipt.State=="public_candidate"?receipt.PublicVersion:null),("$now",now.ToString("O")),
			("$error",receipt.State=="needs_correction"?"source_content_requires_correction":null),("$id",input.CardId));
		// Re-reads the row so the receipt and the written states see the incremented sync version.
		var current=SourceRead(db,tx,input.CardId);SourceWriteStates(db,tx,current,prepared.States,now);
		var result=SourceReceipt(current,true);SourceRemember(db,tx,actor,"catalog-source-confirm-v1",input.IdempotencyKey,digest,result);tx.Commit();return result;
	}
	public CatalogSourceReceipt SyncCatalogSource(IntentAccountStore accounts,string actor,CatalogSourceSync input)
	{
		// A short deferred transaction loads the approved definition and is closed before
		// validation runs. A row that has only been previewed has no definition, so it is rejected
		// here.
		accounts.RequireStore(store);CatalogTableDefinition def;
		using(var check=store.Open()){using var checkTx=check.BeginTransaction(true);LightweightCatalogOwner(check,checkTx,accounts,actor,input.CardId,true);SourceReady(check,checkTx);
			var checkRow=SourceRead(check,checkTx,input.CardId)??throw Fault("not_found","This source mapping is unavailable.",404);
			def=checkRow.Definition??throw Fault("catalog_source_confirmation_required","Confirm the first mapping preview before syncing.",409);}
		// Placeholder versions 1 and 0 only satisfy the version checks in SourcePrepare. The
		// resulting definition hash must still equal the approved one further down.
		var prepared=SourcePrepare(new(input.CardId,1,0,def,input.Document,input.States));
		// 9007199254740991 is 2^53−1, the largest integer a JSON double holds exactly.
		CatalogSourceMappingContract.Check(input.Sequence is>0 and<=9007199254740991L&&input.ExpectedVersion>=0,"sequence/expected_version","positive source sequence and current state version");
		// The write transaction repeats the owner and readiness checks, because the state may have
		// changed since the first transaction.
		using var db=store.Open();using var tx=db.BeginTransaction(false);var owner=LightweightCatalogOwner(db,tx,accounts,actor,input.CardId,true);SourceReady(db,tx);
		var row=SourceRead(db,tx,input.CardId)??throw Fault("not_found","This source mapping is unavailable.",404);
		var digest=Hash(Encode(input));
		if(SourceReplay<CatalogSourceReceipt>(db,tx,actor,"catalog-source-sync-v1",input.IdempotencyKey,digest) is {} replay){tx.Commit();return replay;}
		var grantChanged=row.MappingId!=input.MappingId||row.Revision!=input.MappingRevision||row.DefinitionHash!=prepared.DefinitionHash||row.State is "preview" or "revoked";
		if(grantChanged)throw Fault("catalog_source_grant_changed","This source grant changed or was revoked. Ordinary updates cannot reactivate it.",409);
		if(row.Version!=input.ExpectedVersion)throw Fault("catalog_source_version_conflict","Read the source status before sending a different update.",409);
		// With a stored sequence of 5, input 4 fails. Input 5 with a different snapshot also
		// fails, input 5 with the same snapshot returns the current receipt, and input 6 goes on.
		if(input.Sequence<row.Sequence||input.Sequence==row.Sequence&&row.SnapshotHash!=prepared.SnapshotHash)throw Fault("catalog_source_sequence_conflict","Older or conflicting source sequences cannot overwrite newer state.",409);
		if(input.Sequence==row.Sequence){var same=SourceReceipt(row);SourceRemember(db,tx,actor,"catalog-source-sync-v1",input.IdempotencyKey,digest,same);tx.Commit();return same;}
		var catalogVersion=Convert.ToInt32(Scalar(db,tx,"SELECT version FROM intent_lightweight_catalogs WHERE service_id=$id",("$id",input.CardId))??0);
		// A catalog version that differs from the one this mapping last wrote means another editor
		// changed the catalog.
		if(catalogVersion!=row.CatalogVersion)throw Fault("catalog_source_grant_changed","The catalog was manually changed; the old source cannot overwrite it.",409);
		// A snapshot counts as fresh within half the freshness window. For example, with
		// FreshnessSeconds of 600 the window is 300 seconds after the last receipt.
		var now=DateTimeOffset.UtcNow;var unchanged=row.SnapshotHash==prepared.SnapshotHash;var fresh=row.ReceivedAt is not null&&now<row.ReceivedAt.Value.AddSeconds(def.FreshnessSeconds/2d);
		// An unchanged, fresh and active source only advances its sequence. Sync version and
		// receipt time stay as they were, and the receipt reports changed=false.
		if(unchanged&&fresh&&row.State=="active"){Run(db,tx,"UPDATE intent_catalog_sources SET source_sequence=$seq WHERE service_id=$id",("$seq",input.Sequence),("$id",input.CardId));var u=SourceReceipt(SourceRead(db,tx,input.CardId)!);SourceRemember(db,tx,actor,"catalog-source-sync-v1",input.IdempotencyKey,digest,u);tx.Commit();return u;}
		int? publicVersion=row.PublicCatalogVersion;string? error=null;
		// The catalog is rewritten only when the static hash differs, so updates that touch only
		// the states skip the save and keep the previous public version.
		if(row.StaticHash!=prepared.StaticHash)
		{
			var receipt=SaveLightweightCatalogInTransaction(db,tx,accounts,actor,new(input.CardId,owner,catalogVersion,"source-sync-"+Hash(input.IdempotencyKey)[..24],
				def.Publish,JsonSerializer.SerializeToElement(prepared.Document,Json.Options)),prepared.Document,
				def.Publish?LightweightCatalogPolicy(prepared.Document):null,true);
			catalogVersion=receipt.Version;publicVersion=receipt.State=="public_candidate"?receipt.PublicVersion:null;
			if(receipt.State=="needs_correction")error="source_content_requires_correction";
		}
		// With no correction error the state is set to active, which also reactivates a paused
		// mapping.
		Run(db,tx,"UPDATE intent_catalog_sources SET sync_version=sync_version+1,source_sequence=$seq,state=$state,\r\n"+
			" snapshot_hash=$snapshot,static_hash=$static,catalog_version=$catalog,public_catalog_version=$public,\r\n"+
			" last_received_at=$now,last_error=$error WHERE service_id=$id",("$seq",input.Sequence),("$state",error is null?"active":"paused"),
			("$snapshot",prepared.SnapshotHash),("$static",prepared.StaticHash),("$catalog",catalogVersion),("$public",publicVersion),
			("$now",now.ToString("O")),("$error",error),("$id",input.CardId));
		// Re-reads the row so the states and the receipt carry the new sync version.
		var current=SourceRead(db,tx,input.CardId);SourceWriteStates(db,tx,current,prepared.States,now);
		var result=SourceReceipt(current,true);SourceRemember(db,tx,actor,"catalog-source-sync-v1",input.IdempotencyKey,digest,result);tx.Commit();return result;
	}
	public CatalogSourceReceipt ControlCatalogSource(IntentAccountStore accounts,string actor,CatalogSourceControl input)
	{
		accounts.RequireStore(store);using var db=store.Open();using var tx=db.BeginTransaction(false);
		LightweightCatalogOwner(db,tx,accounts,actor,input.CardId,true);SourceReady(db,tx);var digest=Hash(Encode(input));
		if(SourceReplay<CatalogSourceReceipt>(db,tx,actor,"catalog-source-control-v1",input.IdempotencyKey,digest) is {} replay){tx.Commit();return replay;}
		var row=SourceRead(db,tx,input.CardId)??throw Fault("not_found","This source mapping is unavailable.",404);
		// Every check must pass against the caller's view, and a revoked row accepts no further
		// control.
		if(row.MappingId!=input.MappingId||row.Revision!=input.MappingRevision||row.Version!=input.ExpectedVersion||row.State=="revoked")
			throw Fault("catalog_source_grant_changed","The source grant or state version changed.",409);
		if(input.Action is not("pause" or "revoke"))
			throw Fault("catalog_source_control_invalid","Use pause for a technical failure or revoke this mapping.",400);
		// Pausing requires one of the fixed error codes listed here, while revoke always records
		// owner_revoked.
		if(input.Action=="pause"&&input.ErrorCode is null or
			not("file_unavailable" or "column_changed" or "type_invalid" or "currency_or_unit_changed" or "unsupported_file" or "local_permission_unavailable" or "source_timeout" or "source_content_requires_correction"))
			throw Fault("catalog_source_control_invalid","Use a documented fixed error code; never send private cell values or paths.",400);
		// Both actions bump the sync version and drop any pending preview, so callers holding an
		// older expected version or preview hash get conflicts.
		Run(db,tx,"UPDATE intent_catalog_sources SET state=$state,last_error=$error,sync_version=sync_version+1,preview_hash=NULL,preview_json=NULL,preview_at=NULL WHERE service_id=$id",
			("$state",input.Action=="revoke"?"revoked":"paused"),("$error",input.Action=="revoke"?"owner_revoked":input.ErrorCode),("$id",input.CardId));
		var result=SourceReceipt(SourceRead(db,tx,input.CardId)!,true);SourceRemember(db,tx,actor,"catalog-source-control-v1",input.IdempotencyKey,digest,result);tx.Commit();return result;
	}
	/// <summary>
	/// Does nothing when the source tables are not initialized. With onlyPublic it affects only
	/// publishing mappings, and rows already revoked keep their sync version.
	/// </summary>
	private static void RevokeCatalogSource(SqliteConnection db,SqliteTransaction tx,string cardId,bool onlyPublic=false)
	{if(!CatalogSourcesReady(db,tx))return;Run(db,tx,"UPDATE intent_catalog_sources SET state='revoked',last_error='owner_scope_changed',sync_version=sync_version+1,preview_hash=NULL,preview_json=NULL,preview_at=NULL WHERE service_id=$id AND state<>'revoked' AND ($all=1 OR publish=1)",("$id",cardId),("$all",onlyPublic?0:1));}
}
