// publisher.js: keeps a publisher draft as a local JSON file: load one into the form, or export the form.
(function () {
  'use strict';
  var form = document.getElementById('draft-form');
  if (!form) return;
  var byId = function (id) { return document.getElementById(id); };
  var status = byId('publisher-draft-status'), preview = byId('publisher-draft-preview');
  var loaded = null;
  byId('publisher-draft-file').addEventListener('change', function (event) {
    var chosen = event.target.files[0];
    if (!chosen) return;
    chosen.text().then(function (text) {
      try { loaded = JSON.parse(text); } catch (error) { loaded = null; status.textContent = error.message; return; }
      preview.textContent = JSON.stringify(loaded, null, 2);
      preview.hidden = false;
      byId('publisher-draft-load').disabled = false;
      status.textContent = chosen.name;
    });
  });
  byId('publisher-draft-load').addEventListener('click', function () {
    Object.keys(loaded || {}).forEach(function (name) {
      var field = form.elements[name];
      if (field && typeof loaded[name] !== 'object') field.value = loaded[name];
    });
    byId('publisher-draft-export').disabled = false;
  });
  form.addEventListener('input', function () { byId('publisher-draft-export').disabled = false; });
  byId('publisher-draft-export').addEventListener('click', function () {
    var draft = {};
    new FormData(form).forEach(function (value, name) { if (!(value instanceof File)) draft[name] = value; });
    var link = document.createElement('a');
    link.href = URL.createObjectURL(new Blob([JSON.stringify(draft, null, 2)], { type: 'application/json' }));
    link.download = 'publisher-draft.json';
    link.click();
    URL.revokeObjectURL(link.href);
  });
})();
