// intent-readable-preview.mjs: a short readable line for a typed task reply.
export function readable(reply) {
  if (!reply) return '';
  const questions = (reply.questions ?? []).map((q) => q.text).join(' / ');
  return [reply.status, reply.action, reply.summary, questions].filter(Boolean).join(' · ');
}
