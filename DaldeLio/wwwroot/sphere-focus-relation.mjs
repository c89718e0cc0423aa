// sphere-focus-relation.mjs: a click on a region cell announces it and offers the public capability list.
import { Raycaster, Vector2 } from './vendor/three-0.180.0/three.module.js';
import { cellText } from './cell-interior.mjs';
import { scoped } from './public-read-scope.mjs';

export function focusOnClick(mount, cells, camera) {
  const ray = new Raycaster();
  mount.addEventListener('click', (event) => {
    const box = mount.getBoundingClientRect();
    ray.setFromCamera(new Vector2(((event.clientX - box.left) / box.width) * 2 - 1, -((event.clientY - box.top) / box.height) * 2 + 1), camera);
    const hit = ray.intersectObjects(cells)[0];
    if (!hit) return;
    const status = document.getElementById('toast');
    if (status) status.textContent = cellText(hit.object.userData.region);
    if (event.detail > 1) location.href = scoped('/capabilities');
  });
}
