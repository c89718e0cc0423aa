// intent-recipe-reuse.mjs: keeps a research recipe chosen for reuse in this tab only, and clears it on request.
const key = 'pelnoro-research-recipe';
export const chosen = () => sessionStorage.getItem(key);
export function choose(recipe) { sessionStorage.setItem(key, recipe); }
export function clear() { sessionStorage.removeItem(key); }
