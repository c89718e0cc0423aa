// intent-task-actions.mjs: the explicit action buttons of the intent panel lead to the existing pages; a reviewed AI
// suggestion prepares the same existing action (public search review, draft editor or page), never executing it.
import { review } from './intent-exploration.mjs';
import { openDraft } from './intent-draft-recovery.mjs';

const pages = {
  capability: '/space?tab=cards#intent-entry-text', need: '/space?tab=needs#intent-entry-text', manage_card: '/space?tab=cards',
  research: '/space?tab=needs', matches: '/space?tab=needs#focus-matches', metrics: '/space?tab=cards'
};

export function bindActions(panel, source) {
  panel.addEventListener('click', (event) => {
    if (event.target.closest('[data-intent-other]')) { source.focus(); return; }
    const button = event.target.closest('[data-intent-action]');
    if (!button) return;
    const action = button.dataset.intentAction;
    if (action === 'search') review(source.value);
    else if (pages[action]) location.href = pages[action];
  });
}

export function prepareAction(reply) {
  const parameters = reply.parameters;
  if (reply.action === 'discover') review(parameters.query, parameters.all, parameters.any);
  else if (reply.action === 'draft_capability' || reply.action === 'draft_need')
    openDraft(reply.action === 'draft_need' ? 'need' : 'capability', parameters.title, parameters.description, reply.summary);
  else if (pages[reply.action]) location.href = pages[reply.action];
}
