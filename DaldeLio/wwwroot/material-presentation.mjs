// material-presentation.mjs: a stable colour for each region, taken from its id.
export function regionColor(regionId) {
  let hash = 0;
  for (const c of regionId) hash = (hash * 31 + c.charCodeAt(0)) >>> 0;
  return `hsl(${hash % 360}, 28%, 52%)`;
}
