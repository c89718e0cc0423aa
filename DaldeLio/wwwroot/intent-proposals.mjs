// intent-proposals.mjs: reads the signed-in owner's proposals and messages, a batch at a time; opens one thread,
// sends a confirmed reply in it, and creates and downloads the reply export of that thread's broadcast.
import { accountGet, accountPost } from './workspace-card-context.mjs';

const root = document.getElementById('intent-proposals');
if (root) {
  const hook = (name) => root.querySelector(`[data-proposal-${name}]`);
  const status = hook('status');
  const list = hook('list');
  const more = hook('more');
  const line = (item) => `${item.created_at} · ${item.message_type} · ${item.delivery_status} · ${item.payload.summary}`;
  let cursor = null, thread = null;
  const read = async (reset) => {
    if (reset) { cursor = null; list.replaceChildren(); }
    try {
      const page = await accountPost('/api/v1/proposals/inbox/read', { cursor, limit: 50, kind: hook('kind').value });
      list.append(...page.items.map((item) => {
        const row = document.createElement('li');
        const open = Object.assign(document.createElement('button'), { type: 'button', textContent: line(item) });
        open.addEventListener('click', () => openThread(item));
        row.append(open);
        return row;
      }));
      status.textContent = `${list.children.length} / ${page.total}`;
      cursor = page.next_cursor;
      more.hidden = page.end;
    } catch (error) { status.textContent = error.message; }
  };
  // The thread's messages in both directions; a reply answers its latest message at the target's current version.
  const openThread = async (item) => {
    try {
      const page = await accountPost('/api/v1/proposals/inbox/read', { thread_id: item.thread_id, direction: 'thread', limit: 50 });
      thread = { item, messages: page.items };
      hook('title').textContent = `${item.related_service_ids.join(', ')} · ${item.thread_id}`;
      hook('messages').replaceChildren(...page.items.map((message) => Object.assign(document.createElement('p'), { textContent: line(message) })));
      hook('thread').hidden = false;
    } catch (error) { status.textContent = error.message; }
  };
  hook('refresh').addEventListener('click', () => read(true));
  more.addEventListener('click', () => read(false));
  hook('send').addEventListener('click', async () => {
    const latest = [...thread.messages].reverse().find((message) => message.kind === 'message');
    const target = thread.messages.reduce((version, message) => Math.max(version, message.target_version), thread.item.target_version);
    try {
      const sent = await accountPost('/api/v1/proposals/reply', { idempotency_key: `reply-${crypto.randomUUID()}`, broadcast_id: thread.item.broadcast_id, thread_id: thread.item.thread_id,
        expected_target_version: target, payload: { summary: hook('reply').value.trim(), requirements: [], commitment: 'exploratory' }, message_type: 'clarification',
        reply_to_message_id: latest?.id ?? null, confirm_external_proposal: true });
      hook('reply').value = '';
      status.textContent = `${sent.id} · ${sent.delivery_status}`;
      await openThread(thread.item);
    } catch (error) { status.textContent = error.message; }
  });
  hook('export').addEventListener('click', async () => {
    const exportStatus = hook('export-status');
    // An export covers one broadcast: the one of the open thread.
    if (!thread) { exportStatus.textContent = root.dataset.language === 'en' ? 'Open a proposal first.' : '请先打开一条提案。'; return; }
    try {
      const receipt = await accountPost('/api/v1/proposals/exports/create', { idempotency_key: `export-${crypto.randomUUID()}`,
        query: { broadcast_id: thread.item.broadcast_id, kind: 'messages' } });
      exportStatus.replaceChildren(`${receipt.export_id} · ${receipt.row_count} · ${receipt.expires_at} `, ...receipt.formats.map((format) => {
        const download = Object.assign(document.createElement('button'), { type: 'button', textContent: format });
        download.addEventListener('click', async () => {
          const file = await accountGet(`/api/v1/proposals/exports/${encodeURIComponent(receipt.export_id)}/artifacts/${receipt.artifact_sha256}/${format}`, true);
          Object.assign(document.createElement('a'), { href: URL.createObjectURL(file), download: `${receipt.export_id}.${format}` }).click();
        });
        return download;
      }));
    } catch (error) { exportStatus.textContent = error.message; }
  });
}
