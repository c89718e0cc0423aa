// intent-draft-recovery.mjs: sends pasted AI output to prepare-draft and shows the editable fields and issues.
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
