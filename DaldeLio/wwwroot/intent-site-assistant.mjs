// intent-site-assistant.mjs: reports whether the site AI is available; its send button stays off when it is not. An
// explicit click sends this packet (and the chosen image only while image understanding is on) to the site AI.
export async function assistantStatus(section, current, received) {
  const status = section.querySelector('[role=status]');
  const send = section.querySelector('[data-assist-send]');
  const file = section.querySelector('#intent-assist-image');
  const remove = section.querySelector('[data-assist-image-remove]');
  const response = await fetch('/api/v1/intent-assistant/status');
  if (!response.ok) return;
  const body = await response.json();
  send.disabled = !body.interpretation_available;
  status.textContent = body.interpretation_available ? '' : `site AI: ${body.state}`;
  file.addEventListener('change', () => {
    if (file.files[0]?.size > 1024 * 1024) { file.value = ''; status.textContent = '> 1 MiB'; }
    remove.hidden = !file.files[0];
  });
  remove.addEventListener('click', () => { file.value = ''; remove.hidden = true; });
  const image = async () => {
    const chosen = file.files[0];
    if (!chosen || !body.image_understanding_available) return undefined;
    const bytes = new Uint8Array(await chosen.arrayBuffer());
    const hex = Array.from(new Uint8Array(await crypto.subtle.digest('SHA-256', bytes)), (b) => b.toString(16).padStart(2, '0')).join('');
    return { mime: chosen.type, base64: btoa(Array.from(bytes, (b) => String.fromCharCode(b)).join('')), sha256: hex };
  };
  send.addEventListener('click', async () => {
    const packet = current();
    if (!packet) return;
    send.disabled = true;
    try {
      const reply = await fetch('/api/v1/intent-assistant/interpret', { method: 'POST', headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ packet, confirm_outbound: true, image: await image() }) });
      const receipt = await reply.json();
      if (!reply.ok) throw new Error(receipt.message ?? reply.statusText);
      status.textContent = `${receipt.state} · ${receipt.provider ?? ''} ${receipt.model ?? ''}`;
      received(receipt);
    } catch (error) { status.textContent = error.message; }
    send.disabled = false;
  });
}
