// intent-entry.mjs: opens the "I want to…" panel from the bar and prepares the packet for the user's own AI.
import { plan } from './intent-entry-plan.mjs';
import { packet } from './intent-task-contract.mjs';
import { prepareDraft, showDraft } from './intent-draft-recovery.mjs';
import { bindActions } from './intent-task-actions.mjs';
import { assistantStatus } from './intent-site-assistant.mjs';

const panel = document.getElementById('intent-entry-panel');
const bar = document.getElementById('intent-entry-bar');
if (panel) {
  const source = document.getElementById('intent-guide-source');
  const status = document.getElementById('intent-entry-status');
  let current = null;
  const refresh = () => {
    current = source.value.trim() ? packet(source.value) : null;
    document.getElementById('intent-entry-ai-packet').value = current ? JSON.stringify(current, null, 2) : '';
  };
  bar?.addEventListener('submit', (event) => {
    event.preventDefault();
    source.value = document.getElementById('intent-entry-text').value;
    refresh();
    panel.showModal();
  });
  source.addEventListener('change', refresh);
  panel.querySelector('[data-intent-close]').addEventListener('click', () => panel.close());
  panel.addEventListener('click', (event) => {
    const direction = event.target.closest('[data-intent-direction]');
    if (!direction || !source.value.trim()) return;
    document.getElementById('intent-guide-ready').hidden = false;
    document.getElementById('intent-guide-overview').textContent = plan(direction.dataset.intentDirection, source.value).overview;
  });
  document.getElementById('intent-entry-ai-review').addEventListener('click', async () => {
    if (!current) return;
    try { showDraft(await prepareDraft(current, document.getElementById('intent-entry-ai-return').value)); }
    catch (error) { status.textContent = error.message; }
  });
  bindActions(panel, source);
  assistantStatus(document.getElementById('intent-site-assistant'));
}
