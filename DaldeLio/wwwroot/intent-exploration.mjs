// intent-exploration.mjs: shows the editable public keywords and conditions before any public search; only an explicit
// click sends them to POST /api/v1/semantic/search. The last search (keywords, checked conditions, next-page cursor)
// can be downloaded as a local checkpoint and imported again to continue its next page.
const byId = (id) => document.getElementById(id);
const en = byId('intent-entry-panel')?.dataset.language === 'en';
const t = (zh, english) => (en ? english : zh);
let last = null;

// Conditions an AI proposed start unchecked; the owner checks what the search may use.
function conditions(id, items) {
  byId(id).replaceChildren(...items.map((condition) => {
    const label = document.createElement('label');
    const box = Object.assign(document.createElement('input'), { type: 'checkbox' });
    box.dataset.condition = JSON.stringify(condition);
    label.append(box, ` ${condition.key}: ${condition.value}`);
    return label;
  }));
}
const checked = (id) => Array.from(byId(id).querySelectorAll('input:checked'), (box) => JSON.parse(box.dataset.condition));

export function review(text, all = [], any = []) {
  const section = byId('intent-entry-review');
  if (!section) return;
  section.hidden = false;
  byId('intent-entry-query').value = text.trim().slice(0, 1000);
  byId('intent-entry-mode').textContent = t('公开检索：只发送下面的关键词和勾选的条件。', 'Public search: only the keywords and checked conditions below are sent.');
  conditions('intent-entry-condition-items', all);
  conditions('intent-entry-any-items', any);
  const search = Object.assign(document.createElement('button'), { type: 'button', textContent: t('查询公开目录', 'Search the public directory') });
  search.addEventListener('click', () => find({ query: byId('intent-entry-query').value.trim(), all: checked('intent-entry-condition-items'), any: checked('intent-entry-any-items') }));
  byId('intent-entry-task-actions').replaceChildren(search);
}

export async function find(request, cursor = null) {
  const status = byId('intent-entry-status');
  const results = byId('intent-entry-results');
  try {
    const response = await fetch('/api/v1/semantic/search', { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ ...request, cursor, limit: 20 }) });
    const page = await response.json();
    if (!response.ok) throw new Error(page.message ?? response.statusText);
    status.textContent = `${page.mode} · ${page.eligible_count} · ${page.hard_match_count}/${page.partial_or_unknown_count}`;
    if (!cursor) results.replaceChildren();
    results.querySelector('[data-intent-next]')?.remove();
    results.append(...page.items.map(({ candidate }) => {
      const row = document.createElement('p');
      const link = Object.assign(document.createElement('a'), { href: candidate.read_path, textContent: candidate.title });
      row.append(link, ` · ${candidate.match_class} · ${candidate.inquiry_policy}`);
      return row;
    }));
    last = { ...request, cursor: page.next_cursor };
    byId('intent-entry-export').disabled = false;
    if (!page.end) {
      const next = Object.assign(document.createElement('button'), { type: 'button', textContent: t('下一页', 'Next page') });
      next.dataset.intentNext = '';
      next.addEventListener('click', () => find(request, page.next_cursor));
      results.append(next);
    }
  } catch (error) { status.textContent = error.message; }
}

export function bindCheckpoint() {
  const resume = byId('intent-entry-resume');
  byId('intent-entry-export').addEventListener('click', () => {
    const file = new Blob([JSON.stringify({ schema_version: 'pelnoro.intent-exploration.v1', ...last }, null, 2)], { type: 'application/json' });
    Object.assign(document.createElement('a'), { href: URL.createObjectURL(file), download: 'intent-exploration.json' }).click();
  });
  byId('intent-entry-import').addEventListener('change', async (event) => {
    try {
      const saved = JSON.parse(await event.target.files[0].text());
      review(saved.query, saved.all, saved.any);
      // Imported conditions were the search's own, so they stay checked; nothing is requested until Continue.
      byId('intent-entry-review').querySelectorAll('input[type=checkbox]').forEach((box) => { box.checked = true; });
      last = { query: saved.query, all: saved.all ?? [], any: saved.any ?? [], cursor: saved.cursor ?? null };
      resume.hidden = !last.cursor;
    } catch (error) { byId('intent-entry-status').textContent = error.message; }
  });
  resume.addEventListener('click', () => { const { cursor, ...request } = last; find(request, cursor); });
}
