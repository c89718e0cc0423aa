// intent-matches.mjs: reads the signed-in owner's watches, match candidates and private feeds; a candidate is not a
// contact or a deal. An explicit click creates a private feed token, shown once in this page only.
import { accountGet, accountPost } from './workspace-card-context.mjs';

const root = document.getElementById('intent-matches-workspace');
const refresh = document.querySelector('[data-match-refresh]');
const status = document.querySelector('[data-match-status]');
const results = document.querySelector('[data-match-results]');
const row = (text) => Object.assign(document.createElement('p'), { textContent: text });
refresh?.addEventListener('click', async () => {
  try {
    const watches = await accountGet('/api/v1/intent-matches/watch/me');
    const page = await accountPost('/api/v1/intent-matches/events/list', { after: 0, limit: 50 });
    const feeds = await accountGet('/api/v1/intent-matches/feeds/me');
    status.textContent = `${watches.length} · ${page.items.length} / ${page.total} · ${feeds.length}`;
    results.replaceChildren(...watches.map((watch) => row(`${watch.need_service_id} · r${watch.need_revision} · ${watch.status} · ${watch.known_conditions}`)),
      ...page.items.map((event) => {
        const line = document.createElement('p');
        const link = document.createElement('a');
        link.href = `/services/${encodeURIComponent(event.capability_service_id)}`;
        link.textContent = event.capability_service_id;
        line.append(link, ` · ${event.match_class} · ${event.status} · ${event.matched_at}`);
        return line;
      }),
      ...feeds.map((feed) => row(`${feed.subscription_id} · ${feed.scope} · ${feed.status} · ${feed.expires_at}`)));
  } catch (error) { status.textContent = error.message; }
});

const box = root?.querySelector('[data-feed-token-box]');
const token = root?.querySelector('[data-feed-token]');
root?.querySelector('[data-feed-create]').addEventListener('click', async () => {
  try {
    const receipt = await accountPost('/api/v1/intent-matches/feeds/create', { scope: root.querySelector('[data-feed-scope]').value });
    // A repeated create answers the existing subscription without a new secret.
    root.querySelector('[data-feed-token-scope]').textContent = `${receipt.subscription.subscription_id} · ${receipt.subscription.scope} · ${receipt.subscription.expires_at} · ${receipt.notice}`;
    token.value = receipt.token;
    box.hidden = false;
  } catch (error) { status.textContent = error.message; }
});
root?.querySelector('[data-feed-close]').addEventListener('click', () => { token.value = ''; box.hidden = true; });
