// focus-space.mjs: the focus page; the node breathes and opens its details in place. Once this browser is signed in,
// the owner's nodes (needs, then supply cards) fill the rail a page at a time, and the chosen one becomes the current node.
import { t } from './focus-space-state.mjs';
import { breathe } from './focus-node-shape.mjs';
import { bindDetails } from './focus-card-details.mjs';
import { accountGet, accountPost, saved } from './workspace-card-context.mjs';

const root = document.querySelector('[data-focus-space]');
const open = document.querySelector('[data-focus-open]');
const dialog = document.querySelector('[data-focus-details]');
const rail = document.querySelector('[data-focus-rail]');
const items = document.querySelector('[data-focus-rail-items]');
const more = document.querySelector('[data-focus-more]');
const status = document.querySelector('[data-focus-status]');
const pages = [{ type: 'need', after: null, end: false }, { type: 'capability', after: null, end: false }];
let selected = null;
if (root) breathe(root);
if (open && dialog) bindDetails(open, dialog, () => selected);

async function choose(card) {
  try { selected = await accountGet(`/api/v1/intent-cards/me/${encodeURIComponent(card.card_id)}`); } catch (error) { status.textContent = error.message; return; }
  root.dataset.phase = 'owned';
  status.textContent = `${card.title} · ${card.status}`;
  open.setAttribute('aria-label', `${t('打开当前节点：', 'Open current node: ')}${card.title}`);
  document.getElementById('focus-node-title').textContent = card.title;
}
async function read() {
  const page = pages.find((entry) => !entry.end);
  const answer = await accountPost('/api/v1/intent-cards/me/list', { card_type: page.type, after: page.after, limit: 20 });
  page.after = answer.next_after; page.end = answer.end;
  items.append(...answer.items.map((card) => {
    const node = Object.assign(document.createElement('button'), { type: 'button', textContent: card.title });
    node.addEventListener('click', () => choose(card));
    return node;
  }));
  rail.hidden = items.children.length === 0;
  more.hidden = pages.every((entry) => entry.end);
}
more?.addEventListener('click', () => read().catch((error) => { status.textContent = error.message; }));
if (rail && await saved()) {
  try { do await read(); while (items.children.length === 0 && pages.some((entry) => !entry.end)); }
  catch (error) { status.textContent = error.message; }
}
