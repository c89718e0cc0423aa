// publisher.js: the publisher workspace. A P-256 key made in this browser (not extractable, kept in
// IndexedDB) is the publisher identity; with an operator's invitation it enrolls locally, then signs the
// card, status and withdrawal records and each write request in the forms the node's key signs them
// (PublisherEnrollment, PublisherAuth, SignedDirectoryRecord). A draft also travels as a local JSON file.
(function () {
  'use strict';
  var form = document.getElementById('draft-form');
  if (!form) return;
  var byId = function (id) { return document.getElementById(id); };
  var workspace = byId('publisher-workspace'), base = workspace.dataset.baseUrl.replace(/\/+$/, '');
  var status = byId('publisher-draft-status'), preview = byId('publisher-draft-preview');
  var identityStatus = byId('publisher-identity-status'), recordStatus = byId('publisher-record-status'), result = byId('publisher-result');
  var dialog = byId('publisher-confirmation');
  var loaded = null, identity = null, current = null;

  var text = function (s) { return new TextEncoder().encode(s); };
  var hex = function (bytes) { return Array.from(new Uint8Array(bytes), function (b) { return b.toString(16).padStart(2, '0'); }).join(''); };
  var b64 = function (bytes) { return btoa(Array.from(new Uint8Array(bytes), function (b) { return String.fromCharCode(b); }).join('')); };
  var b64url = function (bytes) { return b64(bytes).replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_'); };
  var random = function () { return hex(crypto.getRandomValues(new Uint8Array(16))); };
  var value = function (name) { return form.elements[name].value.trim(); };
  var lines = function (name) { return value(name).split('\n').map(function (s) { return s.trim(); }).filter(Boolean); };
  var number = function (name, scale) { return value(name) === '' ? null : Number(value(name)) * scale; };
  var label = function (state) { var option = form.elements.availability.querySelector('option[value="' + state + '"]'); return option ? option.textContent : state; };

  if (workspace.dataset.writeEnabled !== 'true') ['publisher-submit', 'publisher-status-update', 'publisher-withdraw'].forEach(function (id) { byId(id).disabled = true; });

  // The identity record { publisherId, key, pem, epoch, registered }; the private key never leaves this browser.
  function keys(mode, run) {
    return new Promise(function (resolve, reject) {
      var open = indexedDB.open('pelnoro-publisher', 1);
      open.onupgradeneeded = function () { open.result.createObjectStore('keys'); };
      open.onerror = function () { reject(open.error); };
      open.onsuccess = function () {
        var request = run(open.result.transaction('keys', mode).objectStore('keys'));
        request.onsuccess = function () { resolve(request.result); };
        request.onerror = function () { reject(request.error); };
      };
    });
  }
  var save = function () { return keys('readwrite', function (store) { return store.put(identity, 'identity'); }); };
  function showIdentity() {
    if (!identity) { identityStatus.textContent = '本浏览器尚无发布身份。填写提供者标识后建立。'; return; }
    form.elements.provider_id.value = identity.publisherId;
    form.elements.provider_id.readOnly = true;
    identityStatus.textContent = '本浏览器的发布身份：' + identity.publisherId + (identity.registered ? '（已登记）' : '');
  }
  keys('readonly', function (store) { return store.get('identity'); }).then(function (saved) { identity = saved || null; showIdentity(); },
    function (error) { identityStatus.textContent = error.message; });

  // A compact JWS over the exact JSON bytes: ES256, raw r||s, each part unpadded base64url.
  async function sign(header, payload) {
    var input = b64url(text(JSON.stringify(header))) + '.' + b64url(text(JSON.stringify(payload)));
    return input + '.' + b64url(await crypto.subtle.sign({ name: 'ECDSA', hash: 'SHA-256' }, identity.key, text(input)));
  }
  // A JSON request; a write carries its own request key and the bearer proof bound to origin+path, method and body hash.
  async function call(method, path, body, write) {
    var bytes = body === undefined ? undefined : text(JSON.stringify(body)), headers = {};
    if (bytes) headers['Content-Type'] = 'application/json';
    if (write) {
      var now = Math.floor(Date.now() / 1000);
      headers['Idempotency-Key'] = 'publisher-' + random();
      headers.Authorization = 'Bearer ' + await sign({ alg: 'ES256', kid: identity.publisherId, typ: 'JWT' }, { iss: identity.publisherId, jti: random(),
        aud: base + path, iat: now, exp: now + 60, method: method, body_sha256: hex(await crypto.subtle.digest('SHA-256', bytes)) });
    }
    var response = await fetch(path, { method: method, headers: headers, body: bytes });
    var answer = await response.json().catch(function () { return {}; });
    if (!response.ok) { var error = new Error(answer.safe_message || answer.message || response.statusText); error.status = response.status; throw error; }
    return answer;
  }
  function confirmed(message) {
    byId('publisher-confirmation-message').textContent = message;
    dialog.returnValue = '';
    dialog.showModal();
    return new Promise(function (resolve) { dialog.addEventListener('close', function () { resolve(dialog.returnValue === 'accept'); }, { once: true }); });
  }
  byId('publisher-confirmation-cancel').addEventListener('click', function () { dialog.close('cancel'); });
  byId('publisher-confirmation-accept').addEventListener('click', function () { dialog.close('accept'); });
  function download(draft, name) {
    var link = document.createElement('a');
    link.href = URL.createObjectURL(new Blob([JSON.stringify(draft, null, 2)], { type: 'application/json' }));
    link.download = name;
    link.click();
    URL.revokeObjectURL(link.href);
  }

  byId('publisher-enroll').addEventListener('click', async function () {
    if (identity) { showIdentity(); return; }
    if (!form.elements.provider_id.reportValidity()) return;
    try {
      var pair = await crypto.subtle.generateKey({ name: 'ECDSA', namedCurve: 'P-256' }, false, ['sign', 'verify']);
      var spki = b64(await crypto.subtle.exportKey('spki', pair.publicKey));
      identity = { publisherId: value('provider_id'), key: pair.privateKey, pem: '-----BEGIN PUBLIC KEY-----\n' + spki.match(/.{1,64}/g).join('\n') + '\n-----END PUBLIC KEY-----',
        epoch: 'browser-' + random(), registered: false };
      await save();
      showIdentity();
    } catch (error) { identityStatus.textContent = error.message; }
  });
  byId('publisher-key-download').addEventListener('click', function () {
    if (!identity) { showIdentity(); return; }
    download({ publisher_id: identity.publisherId, provider_name: value('provider_name'), public_key_pem: identity.pem }, identity.publisherId + '.public-identity.json');
  });
  // Local enrollment: the invitation opens a challenge, and a proof signed by this key registers it.
  if (byId('publisher-register')) byId('publisher-register').addEventListener('click', async function () {
    if (!identity) { showIdentity(); return; }
    var invitation = byId('publisher-invitation').value.trim(), id = identity.publisherId;
    try {
      var challenge = await call('POST', '/api/v1/publishers/challenge', { publisher_id: id, identity_fingerprint_sha256: invitation });
      await call('POST', '/api/v1/publishers/enroll', { publisher_id: id, public_key_pem: identity.pem, identity_fingerprint_sha256: invitation, challenge_id: challenge.challenge_id,
        proof_signature_pem: await sign({ alg: 'ES256', kid: id, typ: 'osn-publisher-enrollment+jws' }, { purpose: 'publisher-enrollment', directory: base, publisher_id: id, challenge_id: challenge.challenge_id }) });
      identity.registered = true;
      await save();
      byId('publisher-invitation').value = '';
      showIdentity();
    } catch (error) { identityStatus.textContent = error.message; }
  });

  // The public signed record of the service id in the form: { id, card, availability, state }; a card of null is a new id.
  async function load() {
    var id = value('service_id');
    try {
      var view = await call('GET', '/api/v1/services/' + id);
      current = { id: id, card: view.card, availability: view.availability, state: view.effective_state };
    } catch (error) {
      current = null;
      if (error.status !== 404) throw error;
      current = { id: id, card: null, availability: null };
    }
    if (current.card && (!identity || current.card.publisher_id !== identity.publisherId)) { current = null; throw new Error('此标识已由其他发布者使用，请换一个服务标识。'); }
    recordStatus.textContent = current.card ? '当前公告第 ' + current.card.record_revision + ' 版，接单状态：' + label(current.state) + '。' : '这是新的服务标识，发布后为第 1 版。';
  }
  function fill(card, availability) {
    var set = function (name, v) { form.elements[name].value = v === null || v === undefined ? '' : v; };
    var p = card.pricing, until = p.valid_until ? new Date(p.valid_until) : null;
    if (until) until.setMinutes(until.getMinutes() - until.getTimezoneOffset());
    set('provider_name', card.provider_id); set('title', card.title); set('summary', card.input_summary); set('description', card.description);
    set('category', card.category); set('runtime_kind', card.execution_mode); set('work_id', card.work_id); set('execution_provider', card.execution_provider_id);
    set('outputs', card.output_summary); set('limitations', card.limitations.join('\n')); set('tags', card.actions.join('\n')); set('source_url', card.public_page_url);
    set('data_policy', card.data_recipients.join('\n')); set('protection', card.verification_summary);
    set('price_mode', p.mode === 'quote_required' ? 'quote' : p.mode); set('unit', p.unit); set('amount', p.amount ? (p.amount.amount_minor / 100).toFixed(2) : null);
    if (p.amount) set('currency', p.amount.currency);
    set('includes', p.includes.join('\n')); set('excludes', p.excludes.join('\n')); set('formula', p.formula_ref); set('valid_until', until && until.toISOString().slice(0, 16));
    if (!availability) return;
    set('availability', availability.state); set('capacity', availability.capacity_available);
    set('status_ttl_seconds', (Date.parse(availability.expires_at) - Date.parse(availability.observed_at)) / 1000);
    set('queue_minutes_min', availability.queue_min_seconds === null ? null : availability.queue_min_seconds / 60);
    set('queue_minutes_max', availability.queue_max_seconds === null ? null : availability.queue_max_seconds / 60);
  }
  byId('publisher-read').addEventListener('click', async function () {
    if (!form.elements.service_id.reportValidity()) return;
    try {
      await load();
      if (current.card) fill(current.card, current.availability);
    } catch (error) { recordStatus.textContent = error.message; }
  });
  byId('publisher-list-mine').addEventListener('click', async function () {
    var list = byId('publisher-my-cards');
    if (!identity) { list.textContent = '本浏览器尚无发布身份。'; return; }
    try {
      var mine = [], cursor = null;
      do {
        var page = await call('GET', '/api/v1/services?limit=50' + (cursor ? '&cursor=' + encodeURIComponent(cursor) : ''));
        mine = mine.concat(page.items.filter(function (view) { return view.card.publisher_id === identity.publisherId; }));
        cursor = page.next_cursor;
      } while (cursor);
      list.replaceChildren.apply(list, mine.map(function (view) {
        var item = document.createElement('button');
        item.type = 'button';
        item.className = 'button outline';
        item.textContent = view.card.title + '（' + view.card.service_id + '）· ' + label(view.effective_state);
        item.addEventListener('click', function () { form.elements.service_id.value = view.card.service_id; byId('publisher-read').click(); });
        return item;
      }));
      if (!mine.length) list.textContent = '本浏览器身份暂无公开名片。';
    } catch (error) { list.textContent = error.message; }
  });

  function ready(published) {
    var problem = !identity ? '请先建立本浏览器的发布身份。' : !current || current.id !== value('service_id') ? '请先读取此服务标识的当前公告。'
      : published && !current.card ? '此标识尚无公告。' : null;
    if (problem) result.textContent = problem;
    return !problem;
  }
  // The card as the site projects it back: summary is the input summary, the provider name its provider.
  function record(revision) {
    var old = current.card, amount = value('amount'), now = new Date().toISOString();
    var pricing = { mode: value('price_mode') === 'quote' ? 'quote_required' : value('price_mode'), unit: value('unit'),
      amount: amount ? { currency: value('currency'), amount_minor: Math.round(Number(amount) * 100) } : null, revision: 1,
      includes: lines('includes'), excludes: lines('excludes'), valid_until: value('valid_until') ? new Date(value('valid_until')).toISOString() : null, formula_ref: value('formula') || null };
    // Unchanged terms keep their pricing revision; changed terms take the next one.
    var terms = function (p) { return JSON.stringify(p, function (key, v) { return key === 'revision' ? undefined : v && typeof v === 'object' && !Array.isArray(v) ? Object.keys(v).sort().reduce(function (o, k) { o[k] = v[k]; return o; }, {}) : v; }); };
    if (old) pricing.revision = old.pricing.revision + (terms(old.pricing) === terms(pricing) ? 0 : 1);
    return { issuer: identity.publisherId, issued_at: now, record: { service_id: current.id, publisher_id: identity.publisherId, record_revision: revision + 1, updated_at: now,
      service_version: old ? old.service_version : '1', provider_id: value('provider_name'), execution_provider_id: value('execution_provider'), work_id: value('work_id') || null,
      title: value('title'), description: value('description'), input_summary: value('summary'), output_summary: value('outputs'), category: value('category'),
      execution_mode: value('runtime_kind'), actions: lines('tags'), limitations: lines('limitations'), pricing: pricing,
      public_page_url: value('source_url') || base + '/services/' + current.id, data_recipients: [value('data_policy')], endpoint_ref: null, verification_policy_ref: null,
      verification_summary: value('protection') } };
  }
  // The status continues this browser's epoch; another epoch's status is followed by a new epoch from seq 1.
  async function publishStatus() {
    var last = current.availability, now = Date.now();
    var payload = { service_id: current.id, service_version: current.card.service_version, node_epoch: identity.epoch, seq: last && last.node_epoch === identity.epoch ? last.seq + 1 : 1,
      state: value('availability'), observed_at: new Date(now).toISOString(), expires_at: new Date(now + number('status_ttl_seconds', 1000)).toISOString(),
      capacity_total: null, capacity_available: number('capacity', 1), queue_min_seconds: number('queue_minutes_min', 60), queue_max_seconds: number('queue_minutes_max', 60) };
    await call('PUT', '/api/v1/services/' + current.id + '/availability', { expected_revision: current.card.record_revision,
      record_jws: await sign({ alg: 'ES256', typ: 'availability', kid: identity.publisherId }, payload) }, true);
  }
  byId('publisher-submit').addEventListener('click', async function () {
    if (!ready(false) || !form.reportValidity()) return;
    var revision = current.card ? current.card.record_revision : 0;
    if (!await confirmed('发布“' + value('title') + '”第 ' + (revision + 1) + ' 版，并把接单状态设为“' + label(value('availability')) + '”？')) return;
    try {
      await call('PUT', '/api/v1/services/' + current.id, { expected_revision: revision, record_jws: await sign({ alg: 'ES256', typ: 'service-card', kid: identity.publisherId }, record(revision)) }, true);
      await load();
      await publishStatus();
      await load();
      result.textContent = '已发布第 ' + current.card.record_revision + ' 版。';
    } catch (error) { result.textContent = error.message; }
  });
  byId('publisher-status-update').addEventListener('click', async function () {
    if (!ready(true)) return;
    if (!await confirmed('把“' + current.card.title + '”的接单状态设为“' + label(value('availability')) + '”？')) return;
    try {
      await publishStatus();
      await load();
      result.textContent = '接单状态已更新：' + label(current.state) + '。';
    } catch (error) { result.textContent = error.message; }
  });
  byId('publisher-withdraw').addEventListener('click', async function () {
    if (!ready(true)) return;
    if (!await confirmed('撤回“' + current.card.title + '”？撤回后不再接受新的推荐，也不会自动重新发布。')) return;
    var revision = current.card.record_revision;
    try {
      await call('POST', '/api/v1/services/' + current.id + '/withdraw', { expected_revision: revision, reason_code: 'owner_withdraw',
        record_jws: await sign({ alg: 'ES256', typ: 'withdraw', kid: identity.publisherId },
          { service_id: current.id, previous_revision: revision, record_revision: revision + 1, reason_code: 'owner_withdraw', issued_at: new Date().toISOString() }) }, true);
      current = null;
      recordStatus.textContent = result.textContent = '公告已撤回。';
    } catch (error) { result.textContent = error.message; }
  });

  function draft() {
    var fields = {};
    new FormData(form).forEach(function (field, name) { if (!(field instanceof File)) fields[name] = field; });
    return fields;
  }
  function check(chosen) {
    if (!chosen) return;
    chosen.text().then(function (content) {
      try { loaded = JSON.parse(content); } catch (error) { loaded = null; status.textContent = error.message; return; }
      preview.textContent = JSON.stringify(loaded, null, 2);
      preview.hidden = false;
      byId('publisher-draft-load').disabled = false;
      status.textContent = chosen.name;
    });
  }
  byId('publisher-draft-file').addEventListener('change', function (event) { check(event.target.files[0]); });
  byId('publisher-draft-check').addEventListener('click', function () { check(byId('publisher-draft-file').files[0]); });
  byId('publisher-draft-check-current').addEventListener('click', function () {
    preview.textContent = JSON.stringify(draft(), null, 2);
    preview.hidden = false;
    byId('publisher-draft-export').disabled = false;
  });
  byId('publisher-draft-load').addEventListener('click', function () {
    Object.keys(loaded || {}).forEach(function (name) {
      var field = form.elements[name];
      if (field && typeof loaded[name] !== 'object') field.value = loaded[name];
    });
    byId('publisher-draft-export').disabled = false;
  });
  form.addEventListener('input', function () { byId('publisher-draft-export').disabled = false; });
  byId('publisher-draft-export').addEventListener('click', function () { download(draft(), 'publisher-draft.json'); });
  form.addEventListener('submit', function (event) { event.preventDefault(); download(draft(), 'publisher-draft.json'); byId('draft-result').textContent = '草稿已下载，未上传。'; });
})();
