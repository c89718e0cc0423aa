// site.js: page-shell helpers; copies the AI integration guide and shows short notices.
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
})();
