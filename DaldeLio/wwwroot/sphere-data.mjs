// sphere-data.mjs: reads the public navigation regions that the capability world draws.
import { scoped } from './public-read-scope.mjs';

export async function loadRegions() {
  const response = await fetch(scoped('/api/v1/sphere/regions'), { headers: { Accept: 'application/json' } });
  if (!response.ok) return [];
  const body = await response.json();
  return Array.isArray(body.regions) ? body.regions.filter((r) => r.visibleNodes > 0) : [];
}
