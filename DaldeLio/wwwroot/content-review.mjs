// content-review.mjs: reads the reviewed object's current target, then sends a report (anonymous) or a signed appeal.
import { accountPost } from './workspace-card-context.mjs';

const root = document.querySelector('[data-content-review]');
if (root) {
  const status = root.querySelector('[data-content-status]');
  const result = root.querySelector('[data-content-result]');
  const key = () => crypto.randomUUID();
  let target = null;
  const revision = root.dataset.revision > 0 ? `?revision=${root.dataset.revision}` : '';
  fetch(`/api/v1/content/${encodeURIComponent(root.dataset.kind)}/${encodeURIComponent(root.dataset.id)}/target${revision}`)
    .then((r) => r.json().then((body) => { if (!r.ok) throw new Error(body.message); return body; }))
    .then((body) => { target = body.target; status.textContent = `${target.kind} ${target.object_id} r${target.revision}`; },
      (error) => { status.textContent = error.message; });
  root.querySelector('[data-content-report]').addEventListener('submit', async (event) => {
    event.preventDefault();
    const form = event.target;
    const response = await fetch('/api/v1/content/reports', { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ target, category: form.elements.category.value, evidence_quote: form.elements.evidence.value, idempotency_key: key() }) });
    const body = await response.json().catch(() => ({}));
    result.textContent = response.ok ? (body.status ?? 'OK') : (body.message ?? response.statusText);
  });
  root.querySelector('[data-content-appeal]').addEventListener('submit', async (event) => {
    event.preventDefault();
    const form = event.target;
    try {
      const body = await accountPost('/api/v1/content/appeals', { target, context_kind: form.elements.context.value, explanation: form.elements.explanation.value, idempotency_key: key() });
      result.textContent = body.status ?? 'OK';
    } catch (error) { result.textContent = error.message; }
  });
}
