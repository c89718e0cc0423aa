// catalog-evidence-editor.mjs: tells whether the evidence draft is well-formed JSON while it is edited; nothing is sent.
const root = document.querySelector('[data-catalog-evidence]');
if (root) {
  const draft = root.querySelector('[data-ev-draft]');
  const status = root.querySelector('[data-ev-status]');
  draft.addEventListener('input', () => {
    try { if (draft.value.trim()) JSON.parse(draft.value); status.textContent = ''; }
    catch (error) { status.textContent = error.message; }
  });
}
