// intent-proposals.mjs: reads the signed-in owner's proposals and messages, a batch at a time.
import { accountPost } from './workspace-card-context.mjs';

const root = document.getElementById('intent-proposals');
if (root) {
  const status = root.querySelector('[data-proposal-status]');
  const list = root.querySelector('[data-proposal-list]');
  const more = root.querySelector('[data-proposal-more]');
  let cursor = null;
  const read = async (reset) => {
    if (reset) { cursor = null; list.replaceChildren(); }
    try {
      const page = await accountPost('/api/v1/proposals/inbox/read', { cursor, limit: 50, kind: root.querySelector('[data-proposal-kind]').value });
      list.append(...page.items.map((item) => {
        const row = document.createElement('li');
        row.textContent = `${item.created_at} · ${item.message_type} · ${item.delivery_status}`;
        return row;
      }));
      status.textContent = `${list.children.length} / ${page.total}`;
      cursor = page.next_cursor;
      more.hidden = page.end;
    } catch (error) { status.textContent = error.message; }
  };
  root.querySelector('[data-proposal-refresh]').addEventListener('click', () => read(true));
  more.addEventListener('click', () => read(false));
}
