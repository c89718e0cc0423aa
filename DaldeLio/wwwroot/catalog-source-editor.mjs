// catalog-source-editor.mjs: picks a local CSV, lets the owner bind columns and previews the chosen columns on this computer
// only; then walks the card's source mapping on the site: preview, confirm, status, sync of the same source (by hand or, with
// a file handle, while this page is visible), pause on a technical failure, and revoke. Only the selected fields are sent.
import { readCsv } from './catalog-table-reader.mjs';
import { columnChoices, chosenColumns, snapshot } from './catalog-table-mapping.mjs';
import { accountGet, accountPost, requestKey } from './intent-account-client.mjs?v=v22-ui-complete-20261116';

const root = document.querySelector('[data-catalog-source]');
if (root) {
  const $ = (name) => root.querySelector(`[data-source-${name}]`);
  const say = (zh, en) => (root.dataset.lang === 'en' ? en : zh);
  const cards = document.querySelector('[data-cards]');
  let rows = [], updatedAt = new Date(), sourceRef = '', handle = null, timer = null, preview = null, last = null, publishes = false;
  const read = async (chosen) => {
    $('name').textContent = chosen.name;
    // Only CSV is read here; an .xlsx file is named as not read rather than guessed at.
    if (!chosen.name.toLowerCase().endsWith('.csv')) { rows = []; $('status').textContent = 'CSV only'; return false; }
    rows = readCsv(await chosen.text());
    updatedAt = new Date(chosen.lastModified);
    return true;
  };
  const choose = async (chosen) => {
    stop();
    if (!await read(chosen)) return;
    sourceRef = requestKey('source');
    columnChoices($('columns'), rows[0] ?? []);
    $('status').textContent = `${Math.max(rows.length - 1, 0)} rows`;
  };
  $('file').addEventListener('change', async (event) => {
    handle = null;
    if (event.target.files[0]) await choose(event.target.files[0]);
  });
  // A read-only file handle (File System Access) lets this page read the same file again while it stays open.
  $('open').hidden = !('showOpenFilePicker' in window);
  $('open').addEventListener('click', async () => {
    [handle] = await showOpenFilePicker({ types: [{ description: 'CSV', accept: { 'text/csv': ['.csv'] } }] });
    await choose(await handle.getFile());
  });
  $('local').addEventListener('click', () => {
    const columns = chosenColumns($('columns'), rows[0] ?? []);
    const sample = rows.slice(1, 6).map((row) => Object.fromEntries(Object.entries(columns).map(([field, c]) => [field, row[c.index] ?? ''])));
    $('sample').textContent = JSON.stringify(sample, null, 2);
  });

  const card = () => encodeURIComponent(cards.value);
  const definition = () => ({ schema_version: 'pelnoro.catalog.table-mapping.v1', source_ref: sourceRef, format: 'csv', sheet: null,
    columns: chosenColumns($('columns'), rows[0] ?? []), defaults: { category: $('category').value.trim(), currency: $('currency').value || null,
      unit: $('unit').value.trim() || null, source_url: $('url').value.trim() || `/services/${cards.value}` },
    freshness_seconds: Number($('freshness').value), publish: $('public').checked });
  const show = (receipt) => {
    $('status').textContent = `${receipt.state} · v${receipt.version} · #${receipt.sequence} · ${say('目录', 'catalog')} v${receipt.catalog_version}${receipt.error_code ? ' · ' + receipt.error_code : ''}`;
    $('public-link').href = `/cards/${encodeURIComponent(receipt.card_id)}/catalog`;
    $('public-link').hidden = !publishes || receipt.state !== 'active';
  };
  // Each source request is kept until it answers, so the owner can resend exactly it (same idempotency key).
  const send = async (path, body) => {
    last = { path, body };
    const answer = await accountPost(path, body);
    $('retry').hidden = true;
    return answer;
  };
  const run = (step) => async () => {
    try { await step(); } catch (error) { $('status').textContent = error.message; $('retry').hidden = !last; }
  };
  const owned = () => accountGet(`/api/v1/intent-catalogs/source/me/${card()}`);
  const control = (receipt, action, errorCode) => send('/api/v1/intent-catalogs/source/control', { card_id: receipt.card_id, mapping_id: receipt.mapping_id,
    mapping_revision: receipt.mapping_revision, expected_version: receipt.version, action, error_code: errorCode, idempotency_key: requestKey('source-control') });
  // A sync sends the current rows through the approved mapping; a table whose bound headers moved pauses the mapping instead.
  const sync = async () => {
    const current = await owned();
    const approved = current.definition ?? definition();
    if (Object.values(approved.columns).some((column) => (rows[0] ?? [])[column.index] !== column.header)) {
      stop();
      show(await control(current.receipt, 'pause', 'column_changed'));
      return;
    }
    publishes = approved.publish;
    const { receipt } = current;
    show(await send('/api/v1/intent-catalogs/source/sync', { card_id: receipt.card_id, mapping_id: receipt.mapping_id, mapping_revision: receipt.mapping_revision,
      expected_version: receipt.version, sequence: receipt.sequence + 1, idempotency_key: requestKey('source-sync'), ...snapshot(rows, approved, updatedAt) }));
  };
  function stop() {
    clearInterval(timer);
    timer = null;
    $('stop').disabled = true;
  }
  cards.addEventListener('change', stop);

  $('preview').addEventListener('click', run(async () => {
    // The catalog version the mapping starts from: the card's saved catalog, or 0 when it has none.
    const catalog = await accountGet(`/api/v1/intent-catalogs/me/${card()}`).catch((error) => { if (error.status === 404) return null; throw error; });
    const mapping = definition();
    preview = await send('/api/v1/intent-catalogs/source/preview', { card_id: cards.value, expected_card_version: Number(cards.selectedOptions[0]?.dataset.version),
      expected_catalog_version: catalog?.receipt.version ?? 0, definition: mapping, ...snapshot(rows, mapping, updatedAt) });
    $('sample').textContent = JSON.stringify(preview, null, 2);
    $('status').textContent = `${preview.item_count} items · ${preview.variant_count} variants · ${preview.offer_count} offers · ${preview.state_count} states`;
    $('confirm').hidden = false;
  }));
  $('confirm').addEventListener('click', run(async () => {
    publishes = preview.definition.publish;
    show(await send('/api/v1/intent-catalogs/source/confirm', { card_id: preview.card_id, preview_hash: preview.preview_hash,
      expected_mapping_revision: preview.mapping_revision, idempotency_key: requestKey('source-confirm'), confirm_scope: true }));
    $('confirm').hidden = true;
  }));
  $('read').addEventListener('click', run(async () => {
    const current = await owned();
    publishes = current.definition?.publish ?? false;
    $('sample').textContent = JSON.stringify(current.definition, null, 2);
    show(current.receipt);
  }));
  $('sync').addEventListener('click', run(sync));
  $('revoke').addEventListener('click', run(async () => {
    stop();
    show(await control((await owned()).receipt, 'revoke', null));
  }));
  $('retry').addEventListener('click', run(async () => show(await send(last.path, last.body))));
  // While this page is visible it reads the file again through its handle and syncs, at half the approved freshness;
  // a file it can no longer read pauses the mapping. Without a handle the owner reselects the same file and syncs.
  $('auto').addEventListener('click', () => {
    if (!handle) { $('status').textContent = say('本浏览器未取得文件句柄；请重新选择同一文件后同步。', 'No file handle here; reselect the same file and sync.'); return; }
    stop();
    timer = setInterval(run(async () => {
      if (document.visibilityState !== 'visible') return;
      try { await read(await handle.getFile()); }
      catch { stop(); show(await control((await owned()).receipt, 'pause', 'file_unavailable')); return; }
      await sync();
    }), Math.max(15, Number($('freshness').value) / 2) * 1000);
    $('stop').disabled = false;
  });
  $('stop').addEventListener('click', stop);
}
