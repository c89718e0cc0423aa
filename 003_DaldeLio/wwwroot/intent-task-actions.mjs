// intent-task-actions.mjs: the explicit action buttons of the intent panel lead to the existing pages.
import { review } from './intent-exploration.mjs';

const pages = {
  capability: '/space?tab=cards#intent-entry-text', need: '/space?tab=needs#intent-entry-text', manage_card: '/space?tab=cards',
  research: '/space?tab=needs', matches: '/space?tab=needs#focus-matches', metrics: '/space?tab=cards'
};

export function bindActions(panel, source) {
  panel.addEventListener('click', (event) => {
    const button = event.target.closest('[data-intent-action]');
    if (!button) return;
    const action = button.dataset.intentAction;
    if (action === 'search') review(source.value);
    else if (pages[action]) location.href = pages[action];
  });
}
