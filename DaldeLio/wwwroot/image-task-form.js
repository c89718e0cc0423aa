// image-task-form.js: checks the chosen image locally (signature, header size, browser decode, SHA-256), shows the typed
// request for review and, on an explicit click, searches existing records through GET /api/v1/resolve with it; the
// image itself is never uploaded.
(function () {
  'use strict';
  var root = document.getElementById('image-task-form');
  var form = root && root.querySelector('form');
  if (!form) return;
  var file = document.getElementById('image-task-file');
  var preview = root.querySelector('[data-image-preview]');
  var review = root.querySelector('[data-image-review]');
  var query = root.querySelector('[data-image-query]');
  var results = root.querySelector('[data-image-results]');
  var status = document.getElementById('image-task-status');
  var en = root.dataset.language === 'en';
  var t = function (zh, english) { return en ? english : zh; };
  var checked = null, task = null;
  var hex = function (buffer) { return Array.from(new Uint8Array(buffer), function (b) { return b.toString(16).padStart(2, '0'); }).join(''); };

  // PNG and JPEG only: the signature names the type, the header its size, and the browser's decode must agree.
  function header(bytes) {
    var view = new DataView(bytes.buffer);
    if (bytes.length > 24 && hex(bytes.slice(0, 8)) === '89504e470d0a1a0a') return { type: 'image/png', width: view.getUint32(16), height: view.getUint32(20) };
    if (bytes[0] === 0xff && bytes[1] === 0xd8) {
      for (var at = 2; at + 9 < bytes.length; at += 2 + view.getUint16(at + 2)) {
        if (bytes[at] !== 0xff) break;
        if (bytes[at + 1] >= 0xc0 && bytes[at + 1] <= 0xcf && [0xc4, 0xc8, 0xcc].indexOf(bytes[at + 1]) < 0)
          return { type: 'image/jpeg', width: view.getUint16(at + 7), height: view.getUint16(at + 5) };
      }
    }
    return null;
  }
  function metadata(rows) {
    var list = document.getElementById('image-task-file-metadata');
    list.replaceChildren.apply(list, [].concat.apply([], rows.map(function (row) {
      var term = document.createElement('dt'), value = document.createElement('dd');
      term.textContent = row[0]; value.textContent = row[1];
      return [term, value];
    })));
    list.hidden = false;
  }
  file.addEventListener('change', function () {
    var chosen = file.files[0];
    checked = null;
    preview.querySelectorAll('img').forEach(function (img) { URL.revokeObjectURL(img.src); img.remove(); });
    preview.hidden = review.disabled = query.disabled = true;
    document.getElementById('image-task-file-metadata').hidden = true;
    if (!chosen) { document.getElementById('image-task-file-status').textContent = t('尚未选择图片。', 'No image selected.'); return; }
    chosen.arrayBuffer().then(function (buffer) {
      var bytes = new Uint8Array(buffer), head = header(bytes);
      if (chosen.size > 16 * 1024 * 1024 || !head || head.width * head.height > 16777216) throw new Error(t('不是16 MiB、16,777,216像素以内的PNG或JPEG图片。', 'Not a PNG or JPEG within 16 MiB and 16,777,216 pixels.'));
      return Promise.all([createImageBitmap(chosen), crypto.subtle.digest('SHA-256', buffer)]).then(function (done) {
        if (done[0].width !== head.width || done[0].height !== head.height) throw new Error(t('解码尺寸与头部不符。', 'Decoded size differs from the header.'));
        checked = { media_type: head.type, bytes: chosen.size, sha256: hex(done[1]), width: head.width, height: head.height };
        metadata([[t('格式', 'Format'), head.type], [t('大小', 'Size'), chosen.size + ' B'], [t('尺寸', 'Dimensions'), head.width + ' × ' + head.height], ['SHA-256', checked.sha256]]);
        var img = document.createElement('img');
        img.alt = chosen.name;
        img.src = URL.createObjectURL(chosen);
        preview.append(img);
        document.getElementById('image-task-file-status').textContent = t('图片已在本页核实。', 'Image checked in this page.');
        review.disabled = false;
      });
    }).catch(function (error) { document.getElementById('image-task-file-status').textContent = error.message; });
  });
  function fit() {
    var value = document.getElementById('image-task-fit').value;
    root.querySelector('[data-image-cover]').hidden = value !== 'cover';
    root.querySelector('[data-image-contain]').hidden = value !== 'contain';
  }
  // Any changed constraint needs another review before a search.
  form.addEventListener('input', function (event) { if (event.target !== file) { query.disabled = true; fit(); } });
  fit();
  form.addEventListener('submit', function (event) {
    event.preventDefault();
    if (!checked) return;
    var value = function (name) { return form.elements[name].value.trim(); };
    var list = function (name) { return value(name).split(',').map(function (s) { return s.trim(); }).filter(Boolean); };
    var number = function (name) { return value(name) === '' ? null : Number(value(name)); };
    var on = function (name) { return form.elements[name].checked; };
    var fitting = value('fit');
    task = {
      policy: { dataClass: value('data_class'), localOnly: on('local_only'), allowUpload: !on('no_upload'), allowRetention: !on('no_retention'), allowedRecipients: list('allowed_recipients'),
        region: value('region') || null, availableTools: list('available_tools'), authorizationKinds: [], allowInstallation: !on('no_install'),
        maximumCostMinor: number('maximum_cost_minor'), currency: value('currency') || null },
      image: {
        input: { object_id: 'local-image-' + checked.sha256.slice(0, 16), media_type: checked.media_type, bytes: checked.bytes, sha256: checked.sha256 },
        output_format: value('output_format'),
        target: { width: number('width'), height: number('height'), fit: fitting, crop_anchor: fitting === 'cover' ? value('crop_anchor') : null,
          padding_color: fitting === 'contain' ? value('padding_color') : null, allow_upscale: !on('no_upscale'), transparency: value('transparency'),
          color_space: value('color_space'), orientation: value('orientation') },
        maximum_output_bytes: number('maximum_output_bytes'), maximum_decoded_pixels: number('maximum_decoded_pixels')
      }
    };
    root.querySelector('[data-image-request]').textContent = JSON.stringify(task, null, 2);
    preview.hidden = false;
    query.disabled = false;
  });
  function candidate(item) {
    var row = document.createElement('p'), link = document.createElement('a');
    link.href = item.page_url; link.textContent = item.title;
    row.append(link, ' · ' + item.profile_id + ' · ' + item.state + (item.gaps.length ? ' · ' + item.gaps.map(function (gap) { return gap.code; }).join(', ') : ''));
    return row;
  }
  query.addEventListener('click', function () {
    fetch('/api/v1/resolve?task=' + encodeURIComponent(JSON.stringify(task)))
      .then(function (r) { return r.json().then(function (body) { if (!r.ok) throw new Error(body.message || r.statusText); return body; }); })
      .then(function (answer) {
        var body = root.querySelector('[data-image-result-body]');
        body.replaceChildren();
        [['full', t('符合全部约束', 'Meets all constraints')], ['partial', t('部分符合', 'Partial')], ['conflicts', t('冲突', 'Conflicts')]].forEach(function (group) {
          var heading = document.createElement('h4');
          heading.textContent = group[1] + ' · ' + answer[group[0]].total;
          body.append.apply(body, [heading].concat(answer[group[0]].items.map(candidate)));
        });
        status.textContent = answer.state + ' · ' + answer.total_candidates;
        results.hidden = false;
      }, function (error) { status.textContent = error.message; });
  });
  root.querySelectorAll('[data-image-language]').forEach(function (button) {
    button.addEventListener('click', function () { location.href = '/' + button.dataset.imageLanguage + location.pathname.replace(/^\/(zh|en)(?=\/)/, ''); });
  });
})();
