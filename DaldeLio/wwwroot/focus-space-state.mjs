// focus-space-state.mjs: the focus page's phase and language as the server rendered them.
const root = document.querySelector('[data-focus-space]');
export const phase = root?.dataset.phase ?? 'unknown';
export const english = root?.dataset.language === 'en';
export const t = (zh, en) => (english ? en : zh);
