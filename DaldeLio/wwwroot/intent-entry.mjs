// intent-entry.mjs: opens the "I want to…" panel from the bar and prepares the packet for the user's own AI or the site
// AI; a reviewed reply becomes an editable draft, clarifying answers go into the next packet, and public searches run
// only on an explicit click.
import { plan } from './intent-entry-plan.mjs';
import { packet } from './intent-task-contract.mjs';
import { prepareDraft, showDraft, bindRecovery, openDraft } from './intent-draft-recovery.mjs';
import { bindActions, prepareAction } from './intent-task-actions.mjs';
import { assistantStatus } from './intent-site-assistant.mjs';
import { review, find, bindCheckpoint } from './intent-exploration.mjs';
import { readable } from './intent-readable-preview.mjs';

const panel = document.getElementById('intent-entry-panel');
const bar = document.getElementById('intent-entry-bar');
if (panel) {
  const byId = (id) => document.getElementById(id);
  const source = byId('intent-guide-source');
  const status = byId('intent-entry-status');
  let current = null, answers = [], reply = null, chosen = null;
  const refresh = () => {
    current = source.value.trim() ? packet(source.value, answers) : null;
    byId('intent-entry-ai-packet').value = current ? JSON.stringify(current, null, 2) : '';
  };
  // A reviewed reply: its clarifying questions take answers; a ready one can prepare its existing action.
  const received = (draft) => {
    reply = draft?.reply ?? null;
    byId('intent-entry-ai-prepare').disabled = reply?.status !== 'ready';
    const questions = reply?.status === 'clarify' ? reply.questions : [];
    byId('intent-entry-ai-questions').replaceChildren(...questions.map((question) => {
      const label = Object.assign(document.createElement('label'), { textContent: question.text });
      const answer = question.choices ? document.createElement('select') : document.createElement('input');
      for (const choice of question.choices ?? []) answer.append(new Option(choice, choice));
      answer.dataset.question = JSON.stringify(question);
      label.append(answer);
      return label;
    }));
    byId('intent-entry-ai-answers').hidden = questions.length === 0;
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
    chosen = plan(direction.dataset.intentDirection, source.value);
    byId('intent-guide-ready').hidden = false;
    byId('intent-guide-overview').textContent = chosen.overview;
  });
  byId('intent-guide-revise').addEventListener('click', () => { byId('intent-guide-ready').hidden = true; source.focus(); });
  // The prepared action opens the draft editor with this wording, or the public keywords for review; nothing is sent.
  byId('intent-guide-prepare').addEventListener('click', () => {
    const text = source.value.trim();
    if (chosen.action === 'draft_capability' || chosen.action === 'draft_need')
      openDraft(chosen.action === 'draft_need' ? 'need' : 'capability', text.split('\n')[0], text, chosen.overview);
    else if (chosen.action === 'discover') review(text);
    else byId('intent-entry-advanced').open = true;
  });
  byId('intent-guide-public-search').addEventListener('click', () => {
    const query = byId('intent-guide-public-query').value.trim();
    if (query) find({ query, all: [], any: [] });
  });
  byId('intent-entry-ai-file').addEventListener('change', async (event) => {
    if (event.target.files[0]) byId('intent-entry-ai-return').value = await event.target.files[0].text();
  });
  byId('intent-entry-ai-review').addEventListener('click', async () => {
    if (!current) return;
    try { const draft = await prepareDraft(current, byId('intent-entry-ai-return').value); showDraft(draft); received(draft); }
    catch (error) { status.textContent = error.message; }
  });
  byId('intent-entry-ai-answers').addEventListener('click', () => {
    answers = answers.concat(Array.from(byId('intent-entry-ai-questions').querySelectorAll('[data-question]'), (field) => ({ question: JSON.parse(field.dataset.question), answer: field.value.trim() }))
      .filter((row) => row.answer)).slice(-12);
    refresh();
  });
  byId('intent-entry-ai-prepare').addEventListener('click', () => { if (reply) prepareAction(reply); });
  bindRecovery(() => current, received);
  bindActions(panel, source);
  bindCheckpoint();
  // Each site-AI attempt is its own request; the next one gets a new packet id.
  assistantStatus(byId('intent-site-assistant'), () => current, (receipt) => {
    if (receipt.draft) showDraft(receipt.draft);
    else byId('intent-entry-ai-summary').textContent = readable(receipt.reply);
    received(receipt.draft ?? { reply: receipt.reply });
    refresh();
  });
}
