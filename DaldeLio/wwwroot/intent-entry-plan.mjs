// intent-entry-plan.mjs: maps the direction a visitor picks to the task action it prepares.
export const directions = { provide: 'draft_capability', solution: 'discover', people: 'draft_need', other: 'unknown' };

export function plan(direction, text) {
  const action = directions[direction] ?? 'unknown';
  return { action, overview: `${text.trim()} (${action})` };
}
