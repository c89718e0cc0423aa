// intent-matches.mjs: reads the signed-in owner's match candidates; a candidate is not a contact or a deal.
import { accountPost } from './workspace-card-context.mjs';

const refresh = document.querySelector('[data-match-refresh]');
const status = document.querySelector('[data-match-status]');
const results = document.querySelector('[data-match-results]');
refresh?.addEventListener('click', async () => {
  try {
    const page = await accountPost('/api/v1/intent-matches/events/list', { after: 0, limit: 50 });
    status.textContent = `${page.items.length} / ${page.total}`;
    results.replaceChildren(...page.items.map((event) => {
      const row = document.createElement('p');
      const link = document.createElement('a');
      link.href = `/services/${encodeURIComponent(event.capability_service_id)}`;
      link.textContent = event.capability_service_id;
      row.append(link, ` · ${event.match_class} · ${event.status} · ${event.matched_at}`);
      return row;
    }));
  } catch (error) { status.textContent = error.message; }
});
