// lightweight-catalog.mjs: the catalog editor; reads a JSON file into the editor and checks it for free (nothing is saved).
import { accountPost } from './intent-account-client.mjs';

const root = document.querySelector('[data-lightweight-catalog]');
if (root) {
  const $ = (name) => root.querySelector(`[data-${name}]`);
  const documentText = $('document'), status = $('status'), cards = $('cards');
  $('file').addEventListener('change', async (event) => {
    const chosen = event.target.files[0];
    if (!chosen) return;
    // The text it replaces stays readable on the page until the next replacement.
    if (documentText.value) { $('retained').value = documentText.value; $('retained-panel').hidden = false; }
    documentText.value = await chosen.text();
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
      cards.replaceChildren(...page.items.map((card) => new Option(card.title, card.card_id)));
    } catch (error) { status.textContent = error.message; }
  });
}
