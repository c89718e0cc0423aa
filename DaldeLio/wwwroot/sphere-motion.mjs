// sphere-motion.mjs: turns the world slowly; stays still when the visitor prefers reduced motion.
export function animate(group, render, onFrame) {
  const still = window.matchMedia('(prefers-reduced-motion: reduce)').matches;
  const frame = () => {
    if (!still) group.rotation.y += 0.0015;
    onFrame();
    render();
    if (!still) requestAnimationFrame(frame);
  };
  frame();
  return still;
}
