// intent-data-requests.mjs: the owner's data-handling requests (delete/correct): reads the owner's objects of one kind,
// reviews one request and submits it only on confirmation; lists this account's requests and their status.
import { accountGet, accountPost } from './workspace-card-context.mjs';

const root = document.getElementById('intent-data-requests');
const hook = (name) => root?.querySelector(`[data-data-${name}]`);
const list = hook('list');
const results = hook('list-results');
const more = hook('list-more');
const en = root?.dataset.language === 'en';
const t = (zh, english) => (en ? english : zh);
let after = null;
let targetsAfter = null;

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

const kind = hook('kind');
if (kind) {
  const target = hook('target');
  const targetMore = hook('target-more');
  const state = hook('target-state');
  const review = hook('review');
  const panel = hook('review-panel');
  const confirm = hook('confirm');
  const pending = hook('pending');
  const retry = hook('retry');
  const status = hook('status');
  const option = (id, version, text) => { const item = new Option(text, id); item.title = text; item.dataset.version = version; return item; };
  const choose = () => { review.disabled = !target.value; panel.hidden = true; confirm.disabled = true; };
  const kindChanged = () => {
    hook('card-kind-label').hidden = kind.value !== 'card';
    target.replaceChildren(new Option(t('请先读取本人资料', 'Read your objects first'), ''));
    target.disabled = true; targetMore.hidden = targetMore.disabled = true; targetsAfter = null;
    choose();
  };
  // Only the owner's objects of the chosen kind are read: cards a page at a time, research tasks, or the account itself.
  const load = async (reset) => {
    try {
      let options, end = true;
      if (kind.value === 'card') {
        const page = await accountPost('/api/v1/intent-cards/me/list', { card_type: hook('card-kind').value, after: reset ? null : targetsAfter, limit: 20 });
        options = page.items.map((card) => option(card.card_id, card.version, `${card.title} · ${card.card_id} · v${card.version}`));
        targetsAfter = page.next_after; end = page.end;
      } else if (kind.value === 'research_task') {
        options = (await accountGet('/api/v1/research/me')).map((task) => option(task.task_id, task.version, `${task.goal_summary} · ${task.task_id} · v${task.version}`));
      } else {
        const me = await accountGet('/api/v1/account/me');
        options = [option(me.account_id, me.version, `${me.email} · ${me.account_id} · v${me.version}`)];
      }
      if (reset) target.replaceChildren(new Option(t('选择一项', 'Choose one'), ''));
      target.append(...options);
      target.disabled = false;
      targetMore.hidden = targetMore.disabled = end;
      state.textContent = `${target.options.length - 1}`;
    } catch (error) { state.textContent = error.message; }
    choose();
  };
  kind.addEventListener('change', kindChanged);
  hook('card-kind').addEventListener('change', kindChanged);
  hook('load').addEventListener('click', () => load(true));
  targetMore.addEventListener('click', () => load(false));
  target.addEventListener('change', choose);
  review.addEventListener('click', () => {
    const selected = target.selectedOptions[0];
    hook('review-text').textContent = `${hook('action').selectedOptions[0].text} · ${kind.selectedOptions[0].text} · ${selected.title}` +
      (hook('description').value.trim() ? ` · ${hook('description').value.trim()}` : '');
    panel.hidden = false;
    confirm.disabled = false;
  });
  hook('cancel').addEventListener('click', choose);
  // One request keeps its key, so a retry after a lost answer is the same request, not a second one.
  const send = async (body) => {
    pending.hidden = true; retry.disabled = true;
    try {
      const receipt = await accountPost('/api/v1/account/data-requests/create', body);
      status.textContent = `${receipt.request_id} · ${receipt.status}`;
      hook('receipt').textContent = `${receipt.action} ${receipt.object_kind} ${receipt.object_id} · v${receipt.target_version} · ${receipt.created_at}`;
    } catch (error) {
      if (!(error instanceof TypeError)) { status.textContent = error.message; return; }
      hook('pending-text').textContent = t('申请结果未确认，请核对或重试同一次申请。', 'The request has no confirmed result; reconcile or retry the same request.');
      pending.hidden = false; retry.disabled = false;
      retry.onclick = () => send(body);
    }
  };
  confirm.addEventListener('click', () => {
    const selected = target.selectedOptions[0];
    panel.hidden = true; confirm.disabled = true;
    send({ idempotency_key: `data-request-${crypto.randomUUID()}`, object_kind: kind.value, object_id: selected.value, action: hook('action').value,
      expected_version: Number(selected.dataset.version), description: hook('description').value.trim() });
  });
  kindChanged();
}
