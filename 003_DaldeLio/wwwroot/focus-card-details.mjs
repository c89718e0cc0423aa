// focus-card-details.mjs: opens the details dialog of the current node and closes it again.
import { t } from './focus-space-state.mjs';

export function bindDetails(open, dialog) {
  const field = (name) => dialog.querySelector(`[data-focus-${name}]`);
  open.addEventListener('click', (event) => {
    event.preventDefault();
    field('detail-title').textContent = t('当前节点', 'Current node');
    field('welcome-text').textContent = t('尚未选择本人需求。登录后可以找回你的节点。', 'No owned need selected. Sign in to find your nodes.');
    dialog.showModal();
  });
  for (const close of [field('close'), field('membrane')]) close?.addEventListener('click', () => dialog.close());
}
