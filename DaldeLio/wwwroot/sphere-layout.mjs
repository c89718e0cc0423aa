// sphere-layout.mjs: spreads n points evenly over a sphere (Fibonacci lattice).
export function spherePoints(n, radius) {
  const points = [];
  const golden = Math.PI * (3 - Math.sqrt(5));
  for (let i = 0; i < n; i++) {
    const y = n === 1 ? 0 : 1 - (2 * i) / (n - 1);
    const r = Math.sqrt(1 - y * y);
    points.push([Math.cos(golden * i) * r * radius, y * radius, Math.sin(golden * i) * r * radius]);
  }
  return points;
}
