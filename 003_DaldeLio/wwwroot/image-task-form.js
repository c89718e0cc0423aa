// image-task-form.js: previews the chosen image locally and shows the typed request for review; nothing is uploaded.
(function () {
  'use strict';
  var root = document.getElementById('image-task-form');
  var form = root && root.querySelector('form');
  if (!form) return;
  var file = document.getElementById('image-task-file');
  var preview = root.querySelector('[data-image-preview]');
  var review = root.querySelector('[data-image-review]');
  file.addEventListener('change', function () {
    var chosen = file.files[0];
    preview.querySelectorAll('img').forEach(function (img) { URL.revokeObjectURL(img.src); img.remove(); });
    preview.hidden = !chosen;
    review.disabled = !chosen;
    if (!chosen) return;
    document.getElementById('image-task-file-metadata').textContent = chosen.name + ' · ' + chosen.type + ' · ' + chosen.size + ' B';
    var img = document.createElement('img');
    img.alt = chosen.name;
    img.src = URL.createObjectURL(chosen);
    preview.append(img);
  });
  form.addEventListener('submit', function (event) {
    event.preventDefault();
    var request = {};
    new FormData(form).forEach(function (value, name) {
      if (value instanceof File) return;
      request[name] = name in request ? [].concat(request[name], value) : value;
    });
    root.querySelector('[data-image-request]').textContent = JSON.stringify(request, null, 2);
  });
})();
