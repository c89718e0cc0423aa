// lightweight-catalog.mjs: the catalog editor; reads a JSON file or the owner's saved catalog into the editor, checks it for
// free (nothing is saved) and saves it to the chosen capability card, privately or for public reading.
import { accountGet, accountPost, requestKey } from './intent-account-client.mjs?v=v22-ui-complete-20261116';

const root = document.querySelector('[data-lightweight-catalog]');
if (root) {
  const $ = (name) => root.querySelector(`[data-${name}]`);
  const documentText = $('document'), status = $('status'), cards = $('cards'), publicLink = $('public-link');
  // The catalog version the next save expects: the one last read or saved, 0 for a card without a catalog.
  let catalogVersion = 0, lastSave = null;
  const replace = (text) => {
    // The text it replaces stays readable on the page until the next replacement.
    if (documentText.value) { $('retained').value = documentText.value; $('retained-panel').hidden = false; }
    documentText.value = text;
  };
  $('file').addEventListener('change', async (event) => {
    const chosen = event.target.files[0];
    if (!chosen) return;
    replace(await chosen.text());
  });
  $('check').addEventListener('click', async () => {
    const response = await fetch('/api/v1/intent-catalogs/prepare', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: documentText.value });
    const body = await response.json().catch(() => ({ message: response.statusText }));
    $('preview').textContent = response.ok ? JSON.stringify(body.document, null, 2) : '';
    status.textContent = response.ok ? 'OK' : body.message;
  });
  $('load').addEventListener('click', async () => {
    try {
      const page = await accountPost('/api/v1/intent-cards/me/list', { card_type: 'capability', after: null, limit: 100 });
      cards.replaceChildren(...page.items.map((card) => {
        const option = new Option(card.title, card.card_id);
        option.dataset.version = card.version;
        return option;
      }));
    } catch (error) { status.textContent = error.message; }
  });
  $('read').addEventListener('click', async () => {
    try {
      const owned = await accountGet(`/api/v1/intent-catalogs/me/${encodeURIComponent(cards.value)}`);
      catalogVersion = owned.receipt.version;
      replace(JSON.stringify(owned.document, null, 2));
      documentText.closest('details').open = true;
      status.textContent = `${owned.receipt.state} · v${owned.receipt.version} · ${owned.receipt.reason_code}`;
    } catch (error) {
      // A card without a catalog reads as not found; its first save expects version 0.
      if (error.status === 404) catalogVersion = 0;
      status.textContent = error.message;
    }
  });
  const send = async (request) => {
    try {
      const receipt = await accountPost('/api/v1/intent-catalogs/save', request);
      catalogVersion = receipt.version;
      $('retry').hidden = true;
      status.textContent = `${receipt.state} · v${receipt.version} · ${receipt.reason_code}`;
      publicLink.href = `/cards/${encodeURIComponent(receipt.card_id)}/catalog`;
      publicLink.hidden = receipt.state !== 'public_candidate';
    } catch (error) { status.textContent = error.message; $('retry').hidden = false; }
  };
  $('save').addEventListener('click', async () => {
    let parsed;
    try { parsed = JSON.parse(documentText.value); } catch (error) { status.textContent = error.message; return; }
    lastSave = { card_id: cards.value, expected_card_version: Number(cards.selectedOptions[0]?.dataset.version), expected_catalog_version: catalogVersion,
      idempotency_key: requestKey('catalog-save'), publish: $('public').checked, document: parsed };
    await send(lastSave);
  });
  // The same request again, with its idempotency key, so a save that did arrive is not made twice.
  $('retry').addEventListener('click', () => send(lastSave));
}
