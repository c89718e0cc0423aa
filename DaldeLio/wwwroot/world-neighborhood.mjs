// world-neighborhood.mjs: HTML labels that follow the region cells on screen.
import { Vector3 } from './vendor/three-0.180.0/three.module.js';
import { cellText } from './cell-interior.mjs';

export function labels(mount, cells, camera) {
  const items = cells.map((cell) => {
    const label = document.createElement('span');
    label.className = 'world-label';
    label.textContent = cellText(cell.userData.region);
    mount.append(label);
    return { cell, label };
  });
  const at = new Vector3();
  return () => {
    const { width, height } = mount.getBoundingClientRect();
    for (const { cell, label } of items) {
      cell.getWorldPosition(at).project(camera);
      label.hidden = at.z > 1;
      label.style.left = `${((at.x + 1) / 2) * width}px`;
      label.style.top = `${((1 - at.y) / 2) * height}px`;
    }
  };
}
