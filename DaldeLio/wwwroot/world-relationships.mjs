// world-relationships.mjs: thin lines from the world's centre to each region cell.
import { BufferGeometry, Float32BufferAttribute, LineBasicMaterial, LineSegments } from './vendor/three-0.180.0/three.module.js';

export function centreLines(points) {
  const geometry = new BufferGeometry();
  geometry.setAttribute('position', new Float32BufferAttribute(points.flatMap((p) => [0, 0, 0, ...p]), 3));
  return new LineSegments(geometry, new LineBasicMaterial({ color: 0x9aa294, transparent: true, opacity: 0.5 }));
}
