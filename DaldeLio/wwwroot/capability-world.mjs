// capability-world.mjs: draws the public navigation regions as a slowly turning world on the home page.
import { Group } from './vendor/three-0.180.0/three.module.js';
import { loadRegions } from './sphere-data.mjs';
import { spherePoints } from './sphere-layout.mjs';
import { makeCells } from './sphere-cells.mjs';
import { createRenderer } from './sphere-renderer.mjs';
import { animate } from './sphere-motion.mjs';
import { centreLines } from './world-relationships.mjs';
import { labels } from './world-neighborhood.mjs';
import { focusOnClick } from './sphere-focus-relation.mjs';
import { ownerRail } from './world-owner-rail.mjs';

const mount = document.querySelector('[data-capability-world]');
ownerRail();
if (mount && document.createElement('canvas').getContext('webgl2')) {
  const regions = await loadRegions();
  if (regions.length > 0) {
    const { scene, camera, render } = createRenderer(mount);
    const points = spherePoints(regions.length, 2);
    const cells = makeCells(regions, points);
    const world = new Group();
    world.add(centreLines(points), ...cells);
    scene.add(world);
    focusOnClick(mount, cells, camera);
    animate(world, render, labels(mount, cells, camera));
  }
}
