// site.js: page-shell helpers; copies the AI integration guide, shows short notices and sends the
// feedback form.
(function () {
  'use strict';
  function toast(text) {
    var box = document.getElementById('toast');
    if (!box) return;
    box.textContent = text;
    setTimeout(function () { box.textContent = ''; }, 4000);
  }
  function guide() {
    var o = location.origin;
    return 'Read ' + o + '/llms.txt and ' + o + '/.well-known/ai-integration.json. ' +
      'Search this directory read-only through ' + o + '/api/services or the MCP endpoint ' + o + '/mcp. ' +
      'Lookup grants no permission to install, execute, share data or pay.';
  }
  document.addEventListener('click', function (event) {
    var copy = event.target.closest('[data-copy-guide]');
    if (copy) {
      var text = guide(), dialog = document.getElementById('copy-dialog');
      // Without clipboard access the dialog shows the same text for manual copying.
      var manual = function () {
        if (!dialog) return;
        document.getElementById('copy-guide-text').value = text;
        dialog.showModal();
      };
      if (navigator.clipboard) navigator.clipboard.writeText(text).then(function () { toast(copy.dataset.copied || 'Copied.'); }, manual);
      else manual();
    }
    if (event.target.closest('[data-close-copy]')) document.getElementById('copy-dialog').close();
  });
  // The feedback form sends its text as the JSON that POST /api/feedback reads.
  var feedback = document.getElementById('feedback-form');
  if (feedback) feedback.addEventListener('submit', function (event) {
    event.preventDefault();
    var result = document.getElementById('feedback-result');
    fetch('/api/feedback', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ content: feedback.elements.content.value }) })
      .then(function (response) {
        return response.json().then(function (body) {
          result.textContent = response.ok ? '已收到，审核后公开。' : body.message || body.error;
          if (response.ok) feedback.reset();
        });
      })
      .catch(function () { result.textContent = '提交未完成，请稍后重试。'; });
  });
})();
