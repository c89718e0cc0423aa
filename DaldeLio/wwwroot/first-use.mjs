// first-use.mjs: on the first-use sheet, opens the start panel when the address asks for it.
const start = document.getElementById('first-use-start');
if (start && location.hash === '#first-use-start') {
  start.open = true;
  start.querySelector('input')?.focus();
}
