// intent-card-draft.js: the card draft editor. It checks the draft against POST /api/v1/intent-card/validate and, with the
// signed-in account of this browser, saves, publishes, pauses, archives and deletes the owner's card through the signed
// intent-card routes; nothing is sent without an explicit click.
(function () {
  'use strict';
  var form = document.getElementById('intent-draft-form');
  if (!form) return;
  var byId = function (id) { return document.getElementById(id); };
  var en = byId('intent-draft').dataset.language === 'en';
  var t = function (zh, english) { return en ? english : zh; };
  var session = import('/assets/workspace-card-context.mjs');
  var lines = function (id) { return byId(id).value.split('\n').map(function (s) { return s.trim(); }).filter(Boolean); };
  var fact = function (id) { var v = byId(id).value.trim(); return v ? { state: 'known', value: v } : { state: 'unknown' }; };
  var key = function (kind) { return kind + '-' + Array.from(crypto.getRandomValues(new Uint8Array(12)), function (b) { return b.toString(16).padStart(2, '0'); }).join(''); };
  var show = function (id, text) { byId(id).textContent = text; };
  var check = byId('intent-check');
  // The saved card this page edits (id, version and the visibility it keeps), and whether the JSON box was edited by hand.
  var saved = { id: null, version: 0, visibility: 'private', title: '' };
  var deleted = null, deletionsAfter = null, jsonEdited = false;

  // Each declared line is one known condition; its wording is the owner's, not a test result.
  function conditions(id, prefix) { return lines(id).map(function (line, i) { return { key: prefix + '_' + (i + 1), state: 'known', value: line }; }); }
  function card() {
    var now = new Date().toISOString().replace(/\.\d+Z$/, 'Z');
    var type = byId('intent-type').value, title = byId('intent-title').value.trim(), policy = byId('intent-inquiry').value;
    // Only the fields this form states plainly are sent; declarations it cannot type stay unknown.
    var draft = {
      schema_version: 'pelnoro.intent-card.v1', card_id: null, principal_ref: null,
      card_type: type, title: title, description: byId('intent-description').value.trim(),
      category: lines('intent-category'), inputs: conditions('intent-inputs', 'input'), outputs: conditions('intent-outputs', 'output'), hard_constraints: [], flexible_conditions: [],
      location_or_service_region: fact('intent-region'),
      availability: { state: 'unknown' },
      price_or_budget: byId('intent-price').disabled ? { state: 'unknown' } : fact('intent-price'),
      evidence_refs: [], contact_policy: fact('intent-contact'), inquiry_policy: policy,
      visibility: 'private', status: 'draft', created_at: now, updated_at: now
    };
    // The title states what the card offers, or the outcome it looks for.
    draft[type === 'need' ? 'desired_outcomes' : 'capabilities'] = title ? [title] : [];
    if (policy === 'agent_auto') draft.agent_endpoint = byId('intent-endpoint').value.trim();
    if (type === 'capability' && byId('intent-rules-enabled').checked) draft.inquiry_rules = {
      allowed_message_types: Array.from(byId('intent-rules-types').selectedOptions, function (o) { return o.value; }),
      minimum_inquiry_interval_seconds: Number(byId('intent-rules-inquiry-seconds').value), minimum_message_interval_seconds: Number(byId('intent-rules-message-seconds').value),
      maximum_payload_bytes: Number(byId('intent-rules-bytes').value)
    };
    if (type === 'capability' && byId('intent-facts-enabled').checked) draft.public_facts_reception = { schema_version: 'pelnoro.public-facts-reception.v1', enabled: true,
      fields: Array.from(form.querySelectorAll('[data-public-fact]:checked'), function (box) { return box.dataset.publicFact; }) };
    return draft;
  }
  // The edited JSON wins over the form; the principal, the card id and the requested state stay the page's own choice.
  function current(visibility, status) {
    var draft = jsonEdited ? JSON.parse(byId('intent-json').value) : card();
    draft.card_id = saved.id;
    draft.principal_ref = byId('intent-principal').value || null;
    if (visibility) { draft.visibility = visibility; draft.status = status; }
    return draft;
  }
  function assessment(value) { return value && value.state === 'known' ? String(value.value) : value ? value.state : ''; }
  function readable(draft) {
    var rows = [[t('类型', 'Type'), draft.card_type], [t('标题', 'Title'), draft.title], [t('说明', 'Description'), draft.description],
      [draft.card_type === 'need' ? t('期望结果', 'Desired outcomes') : t('声明能力', 'Declared capabilities'), (draft.desired_outcomes || draft.capabilities || []).join(' / ')],
      [t('分类', 'Categories'), (draft.category || []).join(' / ')], [t('输入', 'Inputs'), (draft.inputs || []).map(assessment).join(' / ')],
      [t('输出', 'Outputs'), (draft.outputs || []).map(assessment).join(' / ')], [t('服务范围', 'Service region'), assessment(draft.location_or_service_region)],
      [t('价格或预算', 'Price or budget'), assessment(draft.price_or_budget)], [t('联系说明', 'Contact'), assessment(draft.contact_policy)],
      [t('接洽', 'Inquiries'), draft.inquiry_policy + (draft.agent_endpoint ? ' · ' + draft.agent_endpoint : '')], [t('公开范围与状态', 'Visibility and state'), draft.visibility + ' · ' + draft.status]];
    var list = document.createElement('dl');
    rows.forEach(function (row) {
      var term = document.createElement('dt'), value = document.createElement('dd');
      term.textContent = row[0]; value.textContent = row[1] || t('未知', 'unknown');
      list.append(term, value);
    });
    byId('intent-readable-content').replaceChildren(list);
    byId('intent-readable-preview').hidden = false;
  }
  function validate(draft) {
    return fetch(form.action, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(draft) })
      .then(function (r) { return r.json().then(function (body) { return { ok: r.ok, body: body }; }); })
      .then(function (result) {
        var errors = result.body.errors || (result.ok ? [] : [result.body.message || result.body.error]);
        show('intent-result', result.ok && errors.length === 0 ? 'OK' : '');
        byId('intent-errors').replaceChildren.apply(byId('intent-errors'), errors.map(function (e) {
          var li = document.createElement('li');
          li.textContent = typeof e === 'string' ? e : (e.field || e.path || '') + ' ' + (e.message || e.code || '');
          return li;
        }));
        if (result.ok && errors.length === 0) readable(draft);
        // The validate route previews the automatic factual reply of the selected public fields.
        byId('intent-facts-preview').hidden = !result.body.public_facts_preview;
        if (result.body.public_facts_preview) show('intent-facts-preview', result.body.public_facts_preview.summary);
        return result.ok && errors.length === 0;
      }, function (error) { show('intent-result', error.message); return false; });
  }
  function ready() {
    var filled = !!(byId('intent-title').value.trim() && byId('intent-description').value.trim()) || jsonEdited;
    check.disabled = !filled;
    byId('intent-save').disabled = byId('intent-prepare-public').disabled = !(filled && byId('intent-principal').value) || !byId('intent-save-pending').hidden;
    ['intent-pause', 'intent-archive', 'intent-delete'].forEach(function (id) { byId(id).disabled = !saved.id; });
    byId('intent-delete-read').disabled = !(saved.id || deleted);
  }
  function fields() {
    var type = byId('intent-type').value;
    byId('intent-price').disabled = byId('intent-price-state').value !== 'known';
    byId('intent-endpoint-label').hidden = byId('intent-endpoint').hidden = byId('intent-endpoint').disabled = byId('intent-inquiry').value !== 'agent_auto';
    byId('intent-rules-panel').hidden = type === 'need';
    byId('intent-facts-enabled').closest('details').hidden = type === 'need';
  }
  form.addEventListener('input', function () {
    fields();
    jsonEdited = false;
    byId('intent-json').value = JSON.stringify(card(), null, 2);
    byId('intent-public-review').hidden = true;
    ready();
  });
  byId('intent-json').addEventListener('input', function () { jsonEdited = true; byId('intent-public-review').hidden = true; ready(); });
  form.addEventListener('submit', function (event) {
    event.preventDefault();
    try { validate(current()); } catch (error) { show('intent-result', error.message); }
  });

  // The account's principals, read with the browser's signed-in key; the list follows a sign-in on this page.
  function principals() {
    session.then(function (s) { return s.saved().then(function (device) { return device ? s.accountGet('/api/v1/account/me') : null; }); }).then(function (me) {
      var select = byId('intent-principal');
      if (!me) return;
      select.replaceChildren.apply(select, me.principals.map(function (p) { return new Option(p.display_name + ' · ' + p.kind + ' · ' + p.assurance, p.principal_id); }));
      select.disabled = false;
      byId('intent-principal-summary').hidden = false;
      show('intent-principal-summary', me.email + ' · ' + me.assurance);
      byId('intent-signin-to-save').hidden = true;
      byId('intent-delete-list').disabled = false;
      ready();
    }, function (error) { show('intent-save-state', error.message); });
  }
  var account = document.querySelector('[data-account-current]');
  if (account) new MutationObserver(principals).observe(account, { childList: true, characterData: true, subtree: true });
  principals();
  byId('intent-principal').addEventListener('change', ready);
  byId('intent-signin-to-save').addEventListener('click', function () {
    var section = document.querySelector('[data-intent-account]');
    for (var node = section; node; node = node.parentElement) if (node.tagName === 'DETAILS') node.open = true;
    if (section) { section.scrollIntoView(); section.querySelector('input[name=email]').focus(); }
  });

  // A signed write; a request whose answer never arrived keeps its body and key for an explicit retry of the same request.
  function send(path, body, pending, retry, done) {
    byId(pending).hidden = true;
    ready();
    session.then(function (s) { return s.accountPost(path, body); }).then(done, function (error) {
      if (!(error instanceof TypeError)) { done(null, error); return; }
      byId(pending).hidden = false;
      byId(retry).disabled = false;
      byId(retry).onclick = function () { byId(retry).disabled = true; send(path, body, pending, retry, done); };
      ready();
    });
  }
  function save(visibility, status, confirm) {
    var draft;
    try { draft = current(visibility, status); } catch (error) { show('intent-save-state', error.message); return; }
    show('intent-save-state', '…');
    send('/api/v1/intent-cards/save', { card: draft, idempotency_key: key('card-save'), expected_version: saved.version, confirm_public_publication: confirm },
      'intent-save-pending', 'intent-save-retry', function (receipt, error) {
        if (error) { show('intent-save-state', error.message); return; }
        saved = { id: receipt.card_id, version: receipt.version, visibility: receipt.visibility, title: draft.title };
        show('intent-save-state', t('已保存第 ' + receipt.version + ' 版', 'Saved version ' + receipt.version) + ' · ' + receipt.card_id + ' · ' + receipt.visibility + ' · ' + receipt.status +
          (receipt.publication_state ? ' · ' + receipt.publication_state : ''));
        byId('intent-return-space').hidden = false;
        byId('intent-public-review').hidden = true;
        ready();
      });
  }
  byId('intent-save').addEventListener('click', function () { save('private', 'draft', false); });
  byId('intent-pause').addEventListener('click', function () { save(saved.visibility, 'paused', false); });
  byId('intent-archive').addEventListener('click', function () { save(saved.visibility, 'archived', false); });
  byId('intent-prepare-public').addEventListener('click', function () {
    var draft;
    try { draft = current('public', 'published'); } catch (error) { show('intent-result', error.message); return; }
    validate(draft).then(function (valid) {
      byId('intent-public-review').hidden = !valid;
      byId('intent-public-confirm').checked = false;
      byId('intent-publish').disabled = true;
    });
  });
  byId('intent-public-confirm').addEventListener('change', function () { byId('intent-publish').disabled = !this.checked; });
  byId('intent-publish').addEventListener('click', function () { byId('intent-publish').disabled = true; save('public', 'published', true); });

  byId('intent-delete').addEventListener('click', function () {
    show('intent-delete-target', saved.title + ' · ' + saved.id + ' · v' + saved.version);
    byId('intent-delete-review').hidden = false;
    byId('intent-delete-confirm').disabled = false;
  });
  byId('intent-delete-cancel').addEventListener('click', function () { byId('intent-delete-review').hidden = true; });
  byId('intent-delete-confirm').addEventListener('click', function () {
    byId('intent-delete-confirm').disabled = true;
    byId('intent-delete-review').hidden = true;
    show('intent-delete-pending-text', t('删除结果未确认，请重试同一次删除。', 'The deletion has no confirmed result; retry the same deletion.'));
    send('/api/v1/intent-cards/delete', { card_id: saved.id, expected_version: saved.version, idempotency_key: key('card-delete'), confirm_deletion: true },
      'intent-delete-pending', 'intent-delete-retry', function (receipt, error) {
        if (error) { show('intent-delete-result', error.message); return; }
        show('intent-delete-result', t('已删除', 'Deleted') + ' · ' + receipt.card_id + ' · ' + receipt.deletion_id + ' · ' + receipt.deleted_at);
        deleted = receipt.card_id;
        saved = { id: null, version: 0, visibility: 'private', title: '' };
        ready();
      });
  });
  function receiptRow(receipt) {
    var row = document.createElement('p');
    row.textContent = receipt.card_id + ' · v' + receipt.previous_version + ' · ' + receipt.deleted_at + ' · ' + receipt.scope;
    return row;
  }
  byId('intent-delete-read').addEventListener('click', function () {
    session.then(function (s) { return s.accountGet('/api/v1/intent-cards/me/' + encodeURIComponent(saved.id || deleted) + '/deletion'); })
      .then(function (receipt) { byId('intent-delete-result').replaceChildren(receiptRow(receipt)); }, function (error) { show('intent-delete-result', error.message); });
  });
  function deletions(reset) {
    if (reset) { deletionsAfter = null; byId('intent-delete-list-results').replaceChildren(); }
    session.then(function (s) { return s.accountPost('/api/v1/intent-cards/deletions/list', { after: deletionsAfter, limit: 20 }); }).then(function (page) {
      byId('intent-delete-list-results').append.apply(byId('intent-delete-list-results'), page.items.map(receiptRow));
      show('intent-delete-list-state', String(page.total));
      deletionsAfter = page.next_after;
      byId('intent-delete-list-next').hidden = byId('intent-delete-list-next').disabled = page.end;
    }, function (error) { show('intent-delete-list-state', error.message); });
  }
  byId('intent-delete-list').addEventListener('click', function () { deletions(true); });
  byId('intent-delete-list-next').addEventListener('click', function () { deletions(false); });

  // An owned card read from "my space" opens here for editing: its form fields, its id and version.
  document.addEventListener('intent-card-open', function (event) {
    var owned = event.detail, draft = owned.intent_card, known = function (value) { return value && value.state === 'known' ? String(value.value) : ''; };
    byId('intent-type').value = draft.card_type;
    byId('intent-title').value = draft.title;
    byId('intent-description').value = draft.description;
    byId('intent-category').value = draft.category.join('\n');
    byId('intent-region').value = known(draft.location_or_service_region);
    byId('intent-inputs').value = draft.inputs.map(known).filter(Boolean).join('\n');
    byId('intent-outputs').value = draft.outputs.map(known).filter(Boolean).join('\n');
    byId('intent-price-state').value = known(draft.price_or_budget) ? 'known' : 'unknown';
    byId('intent-price').value = known(draft.price_or_budget);
    byId('intent-contact').value = known(draft.contact_policy);
    byId('intent-inquiry').value = draft.inquiry_policy;
    byId('intent-endpoint').value = draft.agent_endpoint || '';
    byId('intent-rules-enabled').checked = !!draft.inquiry_rules;
    byId('intent-facts-enabled').checked = !!draft.public_facts_reception;
    form.querySelectorAll('[data-public-fact]').forEach(function (box) { box.checked = !!draft.public_facts_reception && draft.public_facts_reception.fields.indexOf(box.dataset.publicFact) >= 0; });
    form.dispatchEvent(new Event('input'));
    byId('intent-principal').value = draft.principal_ref;
    saved = { id: owned.service_id, version: owned.version, visibility: draft.visibility, title: draft.title };
    show('intent-save-state', t('已读取第 ' + owned.version + ' 版', 'Read version ' + owned.version) + ' · ' + owned.service_id + ' · ' + draft.visibility + ' · ' + draft.status);
    ready();
    for (var node = byId('intent-draft'); node; node = node.parentElement) if (node.tagName === 'DETAILS') node.open = true;
    byId('intent-draft').scrollIntoView();
  });
  fields();
  byId('intent-json').value = JSON.stringify(card(), null, 2);
})();
