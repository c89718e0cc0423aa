/*
 * Builds a browsable public snapshot of the directory in a new folder. It writes cards.jsonl with
 * one JSON row per record from store.ReadIndexSource, then manifest.json with that file's row
 * count, byte length and lowercase SHA-256 hex, then index.html and mirror.mjs. The records and
 * layouts are read inside one database transaction, so they come from the same database state. The
 * manifest is computed only after the writer is disposed, and the page's script refuses to render
 * rows whose hash or count disagree with it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DaldeLio;

/// <summary>
/// One line of cards.jsonl; mirror.mjs reads its serialized fields as card_id, version, title,
/// summary, description and tags.
/// </summary>
public sealed record PublicMirrorRow(string CardId, int Version, string Title, string Summary,
    string Description, string Category, string[] Tags, string SourceUrl,
    DeepCard? DeepCard, CandidateRow PublicFacts, PublicLayout Layout);
public sealed record PublicMirrorReceipt(string Schema, string CreatedAt, int RowCount, string JsonlSha256,
    long JsonlBytes, string Scope, string Retention);
public static class PublicDirectoryMirror {
    /// <summary>
    /// FileMode.CreateNew below throws if cards.jsonl already exists in destination, so repeated
    /// runs need a fresh folder.
    /// </summary>
    public static PublicMirrorReceipt Create(Store store, string origin, string destination) {
        LocalArtifactBackup.NewDirectory(destination);
        var path = Path.Combine(destination, "cards.jsonl");
        int count = 0;
        using (var connection = store.Open())
        using (var transaction = connection.BeginTransaction(true)) {
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(output, new UTF8Encoding(false), 65536);
            var layouts = Store.Layouts(connection, transaction);
            foreach (var record in store.ReadIndexSource(connection, transaction)) {
                // When Catalog is null or has no matching version, version stays null, depth stays
                // null and the card's own SourceUrl is used.
                var version = store.Catalog?.ReadCapabilityListVersion(connection, transaction,
                    record.Card.ServiceId, origin, record.Version);
                DeepCard? depth = null;
                try { if (version is not null) depth = CatalogStore.ReadDepthData(version); }
                catch (Exception ex) when (ex is ApiFault or JsonException) { depth = null; }
                // The card is round-tripped through JSON so the projector receives a mutable
                // JsonObject.
                var card = JsonNode.Parse(Json.String(record.Card))!.AsObject();
                var facts = CandidateHardMatcher.Project(record.Card.ServiceId, record.Version, version,
                    card, record.UpdatedAt.ToString("O"), [], []);
                var row = new PublicMirrorRow(record.Card.ServiceId, record.Version, record.Card.Title,
                    record.Card.Summary, record.Card.Description, record.Card.Category, record.Card.Tags,
                    version?["source_url"]?.GetValue<string>() ?? record.Card.SourceUrl, depth, facts,
                    layouts.TryGetValue(record.Card.ServiceId, out var visibleLayout)
                        ? visibleLayout : Store.DefaultLayout(record));
                // WriteLine keeps exactly one JSON object per line, which the script relies on
                // when splitting on newlines.
                writer.WriteLine(Json.String(row));
                count++;
            }
        }
        // The writer's using scope has closed here, so the buffered output is flushed. Hashing
        // starts at offset 0, and Length then reports the full file size.
        using var final = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var manifest = new PublicMirrorReceipt("pelnoro.public-mirror.v1", DateTimeOffset.UtcNow.ToString("O"),
            count, Convert.ToHexStringLower(SHA256.HashData(final)), final.Length,
            "Current public published unrestricted capability identities; whitelist fields and public fixed-version depth only. No account, need, private research trace/recipe, feed token, mailbox or original database.",
            "Immutable public snapshot; later withdrawal does not recall downloaded copies. Refresh from the live service before relying on availability.");
        File.WriteAllText(Path.Combine(destination, "manifest.json"), Json.String(manifest), new UTF8Encoding(false));
        // The page is static text; all loading and filtering happen in mirror.mjs.
        File.WriteAllText(Path.Combine(destination, "index.html"), """
<!doctype html><html lang="en"><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>PELNORO public directory mirror</title><style>body{max-width:65rem;margin:2rem auto;padding:1rem;font-family:system-ui}input{width:95%;padding:.7rem}article{border-bottom:1px solid #ddd;padding:1rem 0}pre{white-space:pre-wrap;overflow-wrap:anywhere}</style><h1>PELNORO public directory mirror</h1><p>Versioned public snapshot. This mirror has no private accounts or messaging. Check the original fixed-version card and current availability before use.</p><p id="status">Loading local snapshot…</p><label>Filter public title, description and tags <input id="query" type="search"></label><main id="cards"></main><button id="more" type="button">Show more</button><script type="module" src="mirror.mjs"></script></html>
""", new UTF8Encoding(false));
        // The script decodes with fatal UTF-8 and keeps only rows whose joined id, title, summary,
        // description and tags contain every search term. It shows 50 per click: with 120 matches,
        // the first render shows 0–49 and page becomes 1. The next clicks show 50–99, then
        // 100–119, and page becomes 3, so 150 ≥ 120 hides the button. Text goes in through
        // textContent, not as HTML.
        File.WriteAllText(Path.Combine(destination, "mirror.mjs"), """
const manifest=await(await fetch('./manifest.json')).json(),bytes=await(await fetch('./cards.jsonl')).arrayBuffer();
const hash=Array.from(new Uint8Array(await crypto.subtle.digest('SHA-256',bytes)),b=>b.toString(16).padStart(2,'0')).join('');
if(hash!==manifest.jsonl_sha256)throw Error('Snapshot hash mismatch');
const rows=new TextDecoder('utf-8',{fatal:true}).decode(bytes).trim().split('\n').filter(Boolean).map(x=>JSON.parse(x));
if(rows.length!==manifest.row_count)throw Error('Snapshot count mismatch');
let page=0;const q=document.querySelector('#query'),list=document.querySelector('#cards'),more=document.querySelector('#more');
function render(reset=false){if(reset){page=0;list.replaceChildren();}const terms=q.value.toLowerCase().trim().split(/\s+/).filter(Boolean),matched=rows.filter(r=>terms.every(t=>[r.card_id,r.title,r.summary,r.description,...r.tags].join(' ').toLowerCase().includes(t)));const next=matched.slice(page*50,++page*50);for(const row of next){const article=document.createElement('article'),title=document.createElement('h2'),text=document.createElement('p'),details=document.createElement('details'),summary=document.createElement('summary'),body=document.createElement('pre');title.textContent=row.title;text.textContent=row.summary;summary.textContent=`${row.card_id} · v${row.version} · public evidence and structured facts`;body.textContent=JSON.stringify(row,null,2);details.append(summary,body);article.append(title,text,details);list.append(article);}document.querySelector('#status').textContent=`${matched.length} matching / ${rows.length} snapshot cards · ${manifest.created_at} · keyword/category fallback, no semantic model`;more.hidden=page*50>=matched.length;}
q.addEventListener('input',()=>render(true));more.addEventListener('click',()=>render());render(true);
""".ReplaceLineEndings("\r\n"), new UTF8Encoding(false));
        // The returned receipt equals the manifest.json just written.
        return manifest;
    }
}
