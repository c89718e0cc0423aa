// sphere-cells.mjs: one small sphere per region, sized by its number of public cards.
import { Mesh, MeshLambertMaterial, SphereGeometry, Color } from './vendor/three-0.180.0/three.module.js';
import { regionColor } from './material-presentation.mjs';

export function makeCells(regions, points) {
  return regions.map((region, i) => {
    const size = 0.12 + 0.05 * Math.sqrt(region.visibleNodes);
    const cell = new Mesh(new SphereGeometry(size, 24, 16), new MeshLambertMaterial({ color: new Color(regionColor(region.regionId)) }));
    cell.position.set(...points[i]);
    cell.userData.region = region;
    return cell;
  });
}
