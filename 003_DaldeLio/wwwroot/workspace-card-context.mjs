// workspace-card-context.mjs: one list row for an owned card, linking to its public page when it has one.
export function cardRow(card) {
  const row = document.createElement('li');
  const title = card.visibility === 'public' && card.status === 'published' ? document.createElement('a') : document.createElement('span');
  if (title.tagName === 'A') title.href = `/services/${encodeURIComponent(card.card_id)}`;
  title.textContent = card.title;
  row.append(title, ` · v${card.version} · ${card.status} · ${card.visibility}`);
  return row;
}
