// intent-exploration.mjs: shows the editable public keywords before any public search.
export function review(text) {
  const section = document.getElementById('intent-entry-review');
  if (!section) return;
  section.hidden = false;
  document.getElementById('intent-entry-query').value = text.trim().slice(0, 1000);
}
