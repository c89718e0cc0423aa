// intent-account-client.mjs: email sign-in and advanced-key registration with browser-held ES256 keys, signed requests for
// the account pages, and resource claims.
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
// 'device' is the e-mail sign-in; 'advanced' an advanced key the owner chose to remember.
export const saved = (name = 'device') => store('readonly', (keys) => keys.get(name));
const save = (device, name = 'device') => store('readwrite', (keys) => keys.put(device, name));
export const requestKey = (kind) => `${kind}-${hex(crypto.getRandomValues(new Uint8Array(16)))}`;

// The issuer the site derives from a key that is not registered yet (IntentAccountProof.RegistrationIssuer).
const registrationIssuer = async (pem) => 'reg-' + (await sha256(text(pem))).slice(0, 24);

async function newKey() {
  const pair = await crypto.subtle.generateKey({ name: 'ECDSA', namedCurve: 'P-256' }, false, ['sign', 'verify']);
  const spki = btoa(String.fromCharCode(...new Uint8Array(await crypto.subtle.exportKey('spki', pair.publicKey))));
  return { pair, pem: `-----BEGIN PUBLIC KEY-----\n${spki.match(/.{1,64}/g).join('\n')}\n-----END PUBLIC KEY-----` };
}

// A request with the proof the site checks: ES256 over header.claims, bound to origin+path, method and body hash
// (a GET signs an empty body; a file read answers its bytes). A refusal throws the site's message with its status.
export async function signedRequest(method, path, body, key, issuer, kid, file = false) {
  const bytes = method === 'GET' ? new Uint8Array() : text(JSON.stringify(body));
  const now = Math.floor(Date.now() / 1000);
  const head = b64url(text(JSON.stringify(kid ? { alg: 'ES256', kid } : { alg: 'ES256' })));
  const claims = b64url(text(JSON.stringify({ iss: issuer, jti: hex(crypto.getRandomValues(new Uint8Array(16))), aud: location.origin + path,
    iat: now, exp: now + 120, method, body_sha256: await sha256(bytes) })));
  const signature = b64url(await crypto.subtle.sign({ name: 'ECDSA', hash: 'SHA-256' }, key, text(`${head}.${claims}`)));
  const authorization = `Bearer ${head}.${claims}.${signature}`;
  const response = await fetch(path, method === 'GET' ? { headers: { Authorization: authorization } }
    : { method, headers: { 'Content-Type': 'application/json', Authorization: authorization }, body: bytes });
  if (file && response.ok) return response.blob();
  const answer = await response.json().catch(() => ({}));
  if (!response.ok) throw Object.assign(new Error(answer.message ?? response.statusText), { status: response.status });
  return answer;
}
export const signedPost = (path, body, key, issuer, kid) => signedRequest('POST', path, body, key, issuer, kid);

// An advanced key this page registered or resumed; it signs instead of the e-mail device until the next e-mail sign-in.
let pageKey = null;
// A signed request of this page's key or the signed-in device, or an error when this browser has not signed in.
async function accountRequest(method, path, body, file) {
  const device = pageKey ?? await saved();
  if (!device) throw new Error('sign-in required');
  return signedRequest(method, path, body, device.key, device.accountId, device.deviceKeyId, file);
}
export const accountPost = (path, body) => accountRequest('POST', path, body);
export const accountGet = (path, file = false) => accountRequest('GET', path, undefined, file);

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
    const issuer = await registrationIssuer(pem);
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
      pageKey = null;
      current.textContent = `${receipt.account_id} (${pending.email})`;
      codeForm.hidden = true;
    } catch (error) { result.textContent = error.message; }
  });

  // Advanced keys: the site's entry status, a pending registration signed by a new key that stays in this page
  // (or, when chosen, is remembered non-exportable), that remembered key, and the owner's own assurance status.
  const say = (zh, en) => (section.dataset.language === 'en' ? en : zh);
  const registration = section.querySelector('[data-account-registration]');
  let registering = null;
  registration.querySelector('button[type=submit]').disabled = false;
  section.querySelector('[data-account-status]').addEventListener('click', async () => {
    const response = await fetch('/api/v1/account/status');
    const status = await response.json().catch(() => ({}));
    result.textContent = response.ok ? `${status.active_login_method} · ${status.email_delivery} · ${status.access_semantics}. ${status.statement}` : status.message ?? response.statusText;
  });
  section.querySelector('[data-account-resume]').addEventListener('click', async () => {
    const advanced = await saved('advanced');
    if (!advanced) { result.textContent = say('本浏览器没有记住的高级密钥。', 'This browser has no remembered advanced key.'); return; }
    pageKey = advanced;
    current.textContent = `${advanced.accountId} (${advanced.email})`;
    result.textContent = '';
  });
  section.querySelector('[data-account-refresh]').addEventListener('click', async () => {
    try {
      const me = await accountGet('/api/v1/account/me');
      result.textContent = [`${me.account_id} · ${me.status} · ${me.assurance} · ${me.contact_status}`,
        ...me.principals.map((p) => `${p.display_name} · ${p.kind} · ${p.verification_status} · ${p.assurance}`)].join('; ');
    } catch (error) { result.textContent = error.message; }
  });
  registration.addEventListener('submit', async (event) => {
    event.preventDefault();
    const form = registration.elements;
    const fields = { email: form.email.value.trim(), display_name: form.display_name.value.trim(), principal_kind: form.principal_kind.value };
    // A retry of the same entries resends the same key and idempotency key, so the site answers with the same receipt.
    if (!registering || JSON.stringify(registering.fields) !== JSON.stringify(fields))
      registering = { ...(await newKey()), fields, idempotency_key: requestKey('register') };
    const { pair, pem, idempotency_key } = registering;
    try {
      const receipt = await signedPost('/api/v1/account/register', { public_key_pem: pem, ...fields, idempotency_key }, pair.privateKey, await registrationIssuer(pem));
      pageKey = { key: pair.privateKey, accountId: receipt.account_id, email: fields.email };
      if (form.remember.checked) await save(pageKey, 'advanced');
      current.textContent = `${receipt.account_id} (${fields.email}) · ${receipt.status} · ${receipt.assurance}`;
      result.textContent = '';
    } catch (error) { result.textContent = error.message; }
  });

  // Resource claims: a control challenge for an existing resource card, the site's own check of the marker, then
  // the claimed resource's public text and inquiry policy.
  const claimForm = section.querySelector('[data-resource-claim]');
  const proof = section.querySelector('[data-resource-proof]'), verify = section.querySelector('[data-resource-verify]');
  const readClaimed = section.querySelector('[data-resource-read]'), maintenance = section.querySelector('[data-resource-maintenance]');
  const maintenanceStatus = section.querySelector('[data-resource-maintenance-status]');
  let claim = null, resource = null, principals = [];
  const showClaim = (answer) => {
    // Only the begin answer carries the challenge; a later read of the same claim keeps it on the page.
    claim = { ...answer.claim, challenge: answer.claim.challenge ?? (claim?.claim_id === answer.claim.claim_id ? claim.challenge : null) };
    proof.textContent = [answer.proof_url, claim.challenge, `${claim.status} · ${answer.proof_instructions}`].filter(Boolean).join('\n');
    proof.hidden = false;
    verify.hidden = claim.status !== 'pending';
    readClaimed.disabled = false;
  };
  const showResource = (view) => {
    resource = view;
    const form = maintenance.elements, inquiry = view.inquiry?.inquiry;
    section.querySelector('[data-resource-source]').textContent = view.source_url;
    section.querySelector('[data-resource-versions]').textContent = `v${view.service_version} · r${view.revision}`;
    section.querySelector('[data-resource-text-policy]').textContent = view.can_edit_text ? say('标题、说明和联系网址可由你修改。', 'You can edit the title, description and contact URL.')
      : say('原发布者的标题和说明保持不变；可修改联系网址和接洽方式。', "The original publisher's title and description stay unchanged; the contact URL and inquiry policy can change.");
    form.title.value = view.title; form.description.value = view.description; form.contact_entry.value = view.contact_entry;
    form.title.readOnly = form.description.readOnly = !view.can_edit_text;
    form.inquiry_principal.replaceChildren(...principals.map((p) => new Option(p.display_name, p.principal_id)));
    if (inquiry) { form.inquiry_policy.value = inquiry.inquiry_policy; form.inquiry_principal.value = inquiry.principal_ref; form.agent_endpoint.value = inquiry.agent_endpoint ?? ''; }
    maintenance.hidden = false;
    section.querySelector('[data-resource-save]').disabled = false;
  };
  claimForm.addEventListener('input', () => { readClaimed.disabled = !claimForm.elements.service_id.value.trim(); });
  claimForm.addEventListener('submit', async (event) => {
    event.preventDefault();
    try {
      showClaim(await accountPost('/api/v1/resource-claims/begin', { service_id: claimForm.elements.service_id.value.trim(), idempotency_key: requestKey('claim') }));
      result.textContent = '';
    } catch (error) { result.textContent = error.message; }
  });
  verify.addEventListener('click', async () => {
    try { showClaim(await accountPost('/api/v1/resource-claims/verify', { claim_id: claim.claim_id })); result.textContent = ''; }
    catch (error) { result.textContent = error.message; }
  });
  readClaimed.addEventListener('click', async () => {
    try {
      if (claim) showClaim(await accountPost('/api/v1/resource-claims/read', { claim_id: claim.claim_id }));
      principals = (await accountGet('/api/v1/account/me')).principals;
      showResource(await accountPost('/api/v1/resource-claims/maintenance/read', { service_id: claim?.service_id ?? claimForm.elements.service_id.value.trim() }));
      result.textContent = '';
    } catch (error) { result.textContent = error.message; }
  });
  maintenance.addEventListener('submit', async (event) => {
    event.preventDefault();
    const form = maintenance.elements, current = resource.inquiry;
    const settings = { principal_ref: form.inquiry_principal.value, inquiry_policy: form.inquiry_policy.value, agent_endpoint: form.agent_endpoint.value.trim() || null };
    // The inquiry policy is sent only when the owner changed it; without a saved choice the original contact stands.
    const changed = current ? ['principal_ref', 'inquiry_policy', 'agent_endpoint'].some((k) => settings[k] !== (current.inquiry[k] ?? null)) : settings.inquiry_policy !== 'contact_only';
    try {
      showResource(await accountPost('/api/v1/resource-claims/maintenance/save', { service_id: resource.service_id, idempotency_key: requestKey('resource-edit'),
        expected_version: resource.service_version, expected_revision: resource.revision, title: form.title.value, description: form.description.value,
        contact_entry: form.contact_entry.value, confirm_public_update: true, ...(changed ? { inquiry: { expected_policy_version: current?.policy_version ?? 0, settings } } : {}) }));
      maintenanceStatus.textContent = say('已保存公开修改。', 'Public changes saved.');
    } catch (error) { maintenanceStatus.textContent = error.message; }
  });
}
