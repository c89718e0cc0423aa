// intent-card-draft.js: checks the page's card draft against POST /api/v1/intent-card/validate; nothing is saved.
(function () {
  'use strict';
  var form = document.getElementById('intent-draft-form');
  if (!form) return;
  var byId = function (id) { return document.getElementById(id); };
  var lines = function (id) { return byId(id).value.split('\n').map(function (s) { return s.trim(); }).filter(Boolean); };
  var fact = function (id) { var v = byId(id).value.trim(); return v ? { state: 'known', value: v } : { state: 'unknown' }; };
  var check = byId('intent-check');
  form.addEventListener('input', function () {
    check.disabled = !(byId('intent-title').value.trim() && byId('intent-description').value.trim());
    byId('intent-price').disabled = byId('intent-price-state').value !== 'known';
  });
  form.addEventListener('submit', function (event) {
    event.preventDefault();
    var now = new Date().toISOString().replace(/\.\d+Z$/, 'Z');
    // Only the fields this form states plainly are sent; declarations it cannot type stay unknown.
    var card = {
      schema_version: 'pelnoro.intent-card.v1', card_id: null, principal_ref: null,
      card_type: byId('intent-type').value, title: byId('intent-title').value.trim(), description: byId('intent-description').value.trim(),
      category: lines('intent-category'), inputs: [], outputs: [], hard_constraints: [], flexible_conditions: [],
      location_or_service_region: fact('intent-region'),
      availability: { state: 'unknown' },
      price_or_budget: byId('intent-price').disabled ? { state: 'unknown' } : fact('intent-price'),
      evidence_refs: [], contact_policy: fact('intent-contact'), inquiry_policy: 'disabled',
      visibility: 'private', status: 'draft', created_at: now, updated_at: now
    };
    fetch(form.action, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(card) })
      .then(function (r) { return r.json().then(function (body) { return { ok: r.ok, body: body }; }); })
      .then(function (result) {
        var errors = result.body.errors || (result.ok ? [] : [result.body.message || result.body.error]);
        byId('intent-result').textContent = result.ok && errors.length === 0 ? 'OK' : '';
        byId('intent-errors').replaceChildren.apply(byId('intent-errors'), errors.map(function (e) {
          var li = document.createElement('li');
          li.textContent = typeof e === 'string' ? e : (e.field || e.path || '') + ' ' + (e.message || e.code || '');
          return li;
        }));
      }, function (error) { byId('intent-result').textContent = error.message; });
  });
})();
