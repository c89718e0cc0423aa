// focus-node-shape.mjs: lets the current node breathe (visual only; CSS stops it for reduced motion).
export function breathe(root) {
  root.classList.add('focus-breathing');
}
