// public-read-scope.mjs: the path prefix of a public read-only copy of this site ('' on the site itself).
const meta = document.querySelector("meta[name='pelnoro-public-read-prefix']");
export const prefix = meta ? meta.content.replace(/\/$/, '') : '';
export const readOnly = meta !== null;

// A site-relative path under the current read scope.
export function scoped(path) {
  return prefix + path;
}
