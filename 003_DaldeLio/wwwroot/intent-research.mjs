// intent-research.mjs: the research panel; shows and clears the recipe kept for reuse in this tab.
import { chosen, clear } from './intent-recipe-reuse.mjs';

const note = document.querySelector('[data-research-reuse-note]');
const clearButton = document.querySelector('[data-research-reuse-clear]');
if (note) note.textContent = chosen() ?? '';
clearButton?.addEventListener('click', () => {
  clear();
  if (note) note.textContent = '';
});
