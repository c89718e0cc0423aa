// intent-task-contract.mjs: builds the pelnoro.intent-task.request.v1 packet a user copies to their own AI.
export const replySchemaUrl = `${location.origin}/assets/intent-task.schema.json`;

export function requestId() {
  const bytes = crypto.getRandomValues(new Uint8Array(12));
  return 'task-' + Array.from(bytes, (b) => b.toString(16).padStart(2, '0')).join('');
}

export function packet(input, answers = [], id = requestId()) {
  return {
    schema_version: 'pelnoro.intent-task.request.v1',
    request_id: id,
    origin: location.origin,
    input: input.slice(0, 4000),
    answers,
    reply_schema_url: replySchemaUrl,
    instructions: `Reply with one pelnoro.intent-task.reply.v1 JSON object as described at ${replySchemaUrl}, echoing request_id and origin. ` +
      'Use status clarify with one to three questions when the task is unclear. Do not invent IDs, versions, prices or authority.'
  };
}
