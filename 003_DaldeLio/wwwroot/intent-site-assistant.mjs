// intent-site-assistant.mjs: reports whether the site AI is available; its send button stays off when it is not.
export async function assistantStatus(section) {
  const status = section.querySelector('[role=status]');
  const response = await fetch('/api/v1/intent-assistant/status');
  if (!response.ok) return;
  const body = await response.json();
  section.querySelector('[data-assist-send]').disabled = true;
  status.textContent = body.interpretation_available ? '' : `site AI: ${body.state}`;
}
