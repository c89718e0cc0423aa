// intent-account-client.mjs: email sign-in with a browser-held ES256 key, and signed requests for the account pages.
const hex = (bytes) => Array.from(new Uint8Array(bytes), (b) => b.toString(16).padStart(2, '0')).join('');
const b64url = (bytes) => btoa(String.fromCharCode(...new Uint8Array(bytes))).replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
const text = (s) => new TextEncoder().encode(s);
const sha256 = async (bytes) => hex(await crypto.subtle.digest('SHA-256', bytes));

// The private key never leaves the browser: it is made non-extractable and kept in IndexedDB.
function store(mode, run) {
  return new Promise((resolve, reject) => {
    const open = indexedDB.open('pelnoro-account', 1);
    open.onupgradeneeded = () => open.result.createObjectStore('keys');
    open.onerror = () => reject(open.error);
    open.onsuccess = () => {
      const request = run(open.result.transaction('keys', mode).objectStore('keys'));
      request.onsuccess = () => resolve(request.result);
      request.onerror = () => reject(request.error);
    };
  });
}
export const saved = () => store('readonly', (keys) => keys.get('device'));
const save = (device) => store('readwrite', (keys) => keys.put(device, 'device'));

async function newKey() {
  const pair = await crypto.subtle.generateKey({ name: 'ECDSA', namedCurve: 'P-256' }, false, ['sign', 'verify']);
  const spki = btoa(String.fromCharCode(...new Uint8Array(await crypto.subtle.exportKey('spki', pair.publicKey))));
  return { pair, pem: `-----BEGIN PUBLIC KEY-----\n${spki.match(/.{1,64}/g).join('\n')}\n-----END PUBLIC KEY-----` };
}

// POST with the proof the site checks: ES256 over header.claims, bound to origin+path, method and body hash.
export async function signedPost(path, body, key, issuer, kid) {
  const bytes = text(JSON.stringify(body));
  const now = Math.floor(Date.now() / 1000);
  const head = b64url(text(JSON.stringify(kid ? { alg: 'ES256', kid } : { alg: 'ES256' })));
  const claims = b64url(text(JSON.stringify({ iss: issuer, jti: hex(crypto.getRandomValues(new Uint8Array(16))), aud: location.origin + path,
    iat: now, exp: now + 120, method: 'POST', body_sha256: await sha256(bytes) })));
  const signature = b64url(await crypto.subtle.sign({ name: 'ECDSA', hash: 'SHA-256' }, key, text(`${head}.${claims}`)));
  const response = await fetch(path, { method: 'POST', headers: { 'Content-Type': 'application/json', Authorization: `Bearer ${head}.${claims}.${signature}` }, body: bytes });
  const answer = await response.json().catch(() => ({}));
  if (!response.ok) throw new Error(answer.message ?? response.statusText);
  return answer;
}

// A signed request of the signed-in device, or an error when this browser has not signed in.
export async function accountPost(path, body) {
  const device = await saved();
  if (!device) throw new Error('sign-in required');
  return signedPost(path, body, device.key, device.accountId, device.deviceKeyId);
}

const section = document.querySelector('[data-intent-account]');
if (section) {
  const result = section.querySelector('[data-account-result]');
  const current = section.querySelector('[data-account-current]');
  const emailForm = section.querySelector('[data-account-email]');
  const codeForm = section.querySelector('[data-account-code]');
  let pending = null;
  saved().then((device) => { current.textContent = device ? `${device.accountId} (${device.email})` : ''; }, () => { current.textContent = ''; });
  emailForm.addEventListener('submit', async (event) => {
    event.preventDefault();
    const email = emailForm.elements.email.value.trim();
    const { pair, pem } = await newKey();
    const issuer = 'reg-' + (await sha256(text(pem))).slice(0, 24);
    try {
      const challenge = await signedPost('/api/v1/account/email/begin', { email, public_key_pem: pem, remember_device: emailForm.elements.remember.checked }, pair.privateKey, issuer);
      pending = { email, pair, pem, issuer, challenge };
      codeForm.hidden = false;
      result.textContent = '';
    } catch (error) { result.textContent = error.message; }
  });
  codeForm.addEventListener('submit', async (event) => {
    event.preventDefault();
    if (!pending) return;
    try {
      const receipt = await signedPost('/api/v1/account/email/complete', { email: pending.email, public_key_pem: pending.pem,
        challenge_id: pending.challenge.challenge_id, code: codeForm.elements.code.value }, pending.pair.privateKey, pending.issuer);
      await save({ key: pending.pair.privateKey, accountId: receipt.account_id, deviceKeyId: receipt.device_key_id, email: pending.email });
      current.textContent = `${receipt.account_id} (${pending.email})`;
      codeForm.hidden = true;
    } catch (error) { result.textContent = error.message; }
  });
}
