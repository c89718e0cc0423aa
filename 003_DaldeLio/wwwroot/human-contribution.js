// human-contribution.js: the contribution forms post to the server as they are; this only stops a double submit.
(function () {
  'use strict';
  document.addEventListener('submit', function (event) {
    var form = event.target.closest('[data-public-contribution-form], form[action="/contribute"]');
    if (!form) return;
    if (form.dataset.sent) { event.preventDefault(); return; }
    form.dataset.sent = 'true';
  });
})();
