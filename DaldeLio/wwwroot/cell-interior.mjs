// cell-interior.mjs: the text a region cell shows: its label and how many public cards it holds.
export function cellText(region) {
  return `${region.regionLabel} · ${region.visibleNodes}`;
}
