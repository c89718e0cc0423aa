// world-owner-rail.mjs: keeps the owner's card strip out of sight while it holds no cards.
export function ownerRail() {
  const strip = document.querySelector('[data-owner-strip]');
  if (strip) strip.hidden = strip.children.length === 0;
}
