// intent-workspace.mjs: "my space"; reads the signed-in owner's saved cards of each list, page by page.
import { accountPost, cardRow } from './workspace-card-context.mjs';
import { openAddressed } from './workspace-relation-view.mjs';

openAddressed();
for (const list of document.querySelectorAll('[data-intent-owner-list]')) {
  const status = list.querySelector('[data-owner-status]');
  const items = list.querySelector('[data-owner-items]');
  const next = list.querySelector('[data-owner-next]');
  let after = null;
  const read = async (reset) => {
    if (reset) { after = null; items.replaceChildren(); }
    try {
      const page = await accountPost('/api/v1/intent-cards/me/list', { card_type: list.dataset.cardType, after, limit: 20 });
      items.append(...page.items.map(cardRow));
      status.textContent = `${page.total}`;
      after = page.next_after;
      next.hidden = page.end;
    } catch (error) { status.textContent = error.message; }
  };
  list.querySelector('[data-owner-load]').addEventListener('click', () => read(true));
  next.addEventListener('click', () => read(false));
}
