// workspace-card-context.mjs: the owner's signed requests for the workspace scripts (the account client as this page
// loaded it, and signed reads), and one list row for an owned card, linking to its public page when it has one; its
// edit button reads the owner's current version and opens it in the page's draft editor.
// The page links the client under a cache token; importing the same address keeps one module
// instance, so its sign-in forms are bound once.
const script = document.querySelector("script[src*='/assets/intent-account-client.mjs']");
export const { accountPost, saved } = await import(script ? script.src : './intent-account-client.mjs');

const hex = (bytes) => Array.from(new Uint8Array(bytes), (b) => b.toString(16).padStart(2, '0')).join('');
const b64url = (bytes) => btoa(String.fromCharCode(...new Uint8Array(bytes))).replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const json = (value) => b64url(new TextEncoder().encode(JSON.stringify(value)));

// A read carries the same proof as a signed POST, over an empty body and with method GET; a file read answers its bytes.
export async function accountGet(path, file = false) {
  const device = await saved();
  if (!device) throw new Error('sign-in required');
  const now = Math.floor(Date.now() / 1000);
  const head = json({ alg: 'ES256', kid: device.deviceKeyId });
  const claims = json({ iss: device.accountId, jti: hex(crypto.getRandomValues(new Uint8Array(16))), aud: location.origin + path,
    iat: now, exp: now + 120, method: 'GET', body_sha256: hex(await crypto.subtle.digest('SHA-256', new Uint8Array(0))) });
  const signature = b64url(await crypto.subtle.sign({ name: 'ECDSA', hash: 'SHA-256' }, device.key, new TextEncoder().encode(`${head}.${claims}`)));
  const response = await fetch(path, { headers: { Authorization: `Bearer ${head}.${claims}.${signature}` } });
  if (file && response.ok) return response.blob();
  const answer = await response.json().catch(() => ({}));
  if (!response.ok) throw new Error(answer.message ?? response.statusText);
  return answer;
}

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
