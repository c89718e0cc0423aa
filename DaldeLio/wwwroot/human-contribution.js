// human-contribution.js: the capability page's correction and observation forms. Ticking the consent
// box enables the submit button; a submit sends the form's fields as the JSON its route reads and
// shows the receipt with a link to its status page. The intake form at /contribute posts as it is.
// A double submit is stopped.
(function () {
  'use strict';
  var lists = ['source_urls', 'checks_performed', 'unknowns', 'evidence_urls'], numbers = ['expected_version', 'service_version'];
  function text(form, zh, en) { return form.dataset.language === 'en' ? en : zh; }
  document.addEventListener('change', function (event) {
    var form = event.target.closest('[data-public-contribution-form]');
    if (form && event.target.name === 'public_intake') form.querySelector('button[type="submit"]').disabled = !event.target.checked;
  });
  document.addEventListener('submit', function (event) {
    var form = event.target.closest('[data-public-contribution-form], form[action="/contribute"]');
    if (!form) return;
    if (form.dataset.sent) { event.preventDefault(); return; }
    form.dataset.sent = 'true';
    if (!form.dataset.publicContributionForm) return;
    event.preventDefault();
    var body = {}, result = form.querySelector('[data-contribution-result]');
    new FormData(form).forEach(function (value, name) {
      if (name === 'public_intake') body[name] = true;
      else if (numbers.indexOf(name) >= 0) body[name] = Number(value);
      else if (lists.indexOf(name) >= 0) body[name] = value.split('\n').map(function (line) { return line.trim(); }).filter(Boolean);
      else if (name === 'summary') body.changes = { summary: value };
      else if (name === 'occurred_at') body[name] = new Date(value).toISOString();
      else if (value !== '') body[name] = value;
    });
    fetch(form.getAttribute('action'), { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) })
      .then(function (response) { return response.json(); })
      .then(function (receipt) {
        if (!receipt.contribution_id) { result.textContent = receipt.message || receipt.error; delete form.dataset.sent; return; }
        var link = document.createElement('a');
        link.href = form.dataset.statusBase + encodeURIComponent(receipt.contribution_id);
        link.textContent = text(form, '查看处理状态', 'View its status');
        result.textContent = text(form, '回执：', 'Receipt: ') + receipt.status + ' · ';
        result.append(link);
      })
      .catch(function () { result.textContent = text(form, '提交未完成，请稍后重试。', 'The submission did not complete; try again later.'); delete form.dataset.sent; });
  });
})();
