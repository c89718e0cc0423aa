// workspace-card-context.mjs: the owner's signed requests for the workspace scripts (the account client as this page
// loaded it, and signed reads), and one list row for an owned card, linking to its public page when it has one; its
// edit button reads the owner's current version and opens it in the page's draft editor.
// The page links the client under a cache token; importing the same address keeps one module
// instance, so its sign-in forms are bound once.
import { accountGet, accountPost, saved } from './intent-account-client.mjs?v=v22-ui-complete-20261116';
export { accountGet, accountPost, saved };

export function cardRow(card) {
  const row = document.createElement('li');
  const title = card.visibility === 'public' && card.status === 'published' ? document.createElement('a') : document.createElement('span');
  if (title.tagName === 'A') title.href = `/services/${encodeURIComponent(card.card_id)}`;
  title.textContent = card.title;
  const edit = document.createElement('button');
  edit.type = 'button';
  edit.textContent = document.documentElement.lang === 'en' ? 'Edit' : '修改';
  edit.addEventListener('click', async () => {
    try { document.dispatchEvent(new CustomEvent('intent-card-open', { detail: await accountGet(`/api/v1/intent-cards/me/${encodeURIComponent(card.card_id)}`) })); }
    catch (error) { edit.after(` ${error.message}`); }
  });
  row.append(title, ` · v${card.version} · ${card.status} · ${card.visibility} `, edit);
  return row;
}
