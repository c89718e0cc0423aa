// intent-draft-recovery.mjs: sends pasted AI output to prepare-draft and shows the editable fields and issues; the edited
// fields can be checked again the same way and continued in the page's need or capability draft.
import { readable } from './intent-readable-preview.mjs';

export async function prepareDraft(packet, suggestion) {
  const response = await fetch('/api/v1/intent-assistant/prepare-draft', {
    method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ packet, suggestion })
  });
  const body = await response.json();
  if (!response.ok) throw new Error(body.message ?? response.statusText);
  return body.draft;
}

export function showDraft(draft) {
  const section = document.getElementById('intent-draft-recovery');
  section.hidden = false;
  section.querySelector('[data-draft-original]').value = draft.raw_suggestion;
  section.querySelector('[data-draft-fields]').value = JSON.stringify(draft.fields, null, 2);
  section.querySelector('[data-draft-issues]').replaceChildren(...draft.issues.map((issue) => {
    const item = document.createElement('li');
    item.textContent = `${issue.field}: ${issue.message}`;
    return item;
  }));
  document.getElementById('intent-entry-ai-summary').textContent = readable(draft.reply);
}

// The page's draft editor (its own, or the panel's hidden one) takes the title, description and card type; nothing is saved.
export function openDraft(type, title, description, overview = '') {
  const editor = document.getElementById('intent-draft');
  if (!editor) return;
  document.getElementById('intent-type').value = type;
  document.getElementById('intent-title').value = title.slice(0, 200);
  document.getElementById('intent-description').value = description.slice(0, 4000);
  document.getElementById('intent-draft-form').dispatchEvent(new Event('input'));
  const note = editor.querySelector('[data-intent-draft-overview]');
  note.textContent = overview;
  note.hidden = editor.querySelector('[data-intent-check-shortcut]').hidden = !overview;
  const hidden = document.getElementById('intent-entry-draft');
  if (hidden) hidden.hidden = false;
  for (let node = editor; node; node = node.parentElement) if (node.tagName === 'DETAILS') node.open = true;
  editor.scrollIntoView();
}

export function bindRecovery(packet, shown) {
  const section = document.getElementById('intent-draft-recovery');
  const status = section.querySelector('[role=status]');
  section.querySelector('[data-draft-recheck]').addEventListener('click', async () => {
    try { const draft = await prepareDraft(packet(), section.querySelector('[data-draft-fields]').value); showDraft(draft); shown(draft); }
    catch (error) { status.textContent = error.message; }
  });
  for (const open of section.querySelectorAll('[data-draft-open]')) open.addEventListener('click', () => {
    try {
      const fields = JSON.parse(section.querySelector('[data-draft-fields]').value);
      const parameters = fields.parameters ?? fields;
      openDraft(open.dataset.draftOpen, parameters.title ?? '', parameters.description ?? fields.summary ?? '', fields.summary ?? '');
    } catch (error) { status.textContent = error.message; }
  });
}
