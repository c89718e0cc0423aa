// intent-data-requests.mjs: lists this account's data-handling requests (delete/correct) and their status.
import { accountPost } from './workspace-card-context.mjs';

const root = document.querySelector('[data-data-list]')?.closest('section, [data-requests]') ?? document;
const list = root.querySelector('[data-data-list]');
const results = root.querySelector('[data-data-list-results]');
const more = root.querySelector('[data-data-list-more]');
let after = null;

async function read(reset) {
  if (reset) { after = null; results.replaceChildren(); }
  try {
    const page = await accountPost('/api/v1/account/data-requests/list', { after, limit: 20 });
    results.append(...page.items.map((item) => {
      const row = document.createElement('p');
      row.textContent = `${item.request_id} · ${item.action} ${item.object_kind} ${item.object_id} · ${item.status}${item.outcome ? ' · ' + item.outcome : ''}`;
      return row;
    }));
    after = page.next_after;
    more.hidden = more.disabled = page.end;
  } catch (error) {
    results.textContent = error.message;
  }
}
list?.addEventListener('click', () => read(true));
more?.addEventListener('click', () => read(false));
