// focus-card-details.mjs: opens the details dialog of the current node and closes it again. An owned node shows its
// state, publication, declared fields and, for a supply card, the inquiries it received (signed owner reads).
import { t } from './focus-space-state.mjs';
import { accountGet, accountPost } from './workspace-card-context.mjs';

export function bindDetails(open, dialog, current) {
  const field = (name) => dialog.querySelector(`[data-focus-${name}]`);
  const text = (tag, value) => Object.assign(document.createElement(tag), { textContent: value });
  let cursor = null;
  const history = async (reset) => {
    if (reset) { cursor = null; field('supplier-items').replaceChildren(); }
    try {
      const page = await accountPost('/api/v1/proposals/inbox/read', { target_service_id: current().service_id, cursor, limit: 20 });
      field('supplier-items').append(...page.items.map((item) => text('li', `${item.created_at} · ${item.message_type} · ${item.delivery_status} · ${item.payload.summary}`)));
      field('supplier-summary').textContent = `${field('supplier-items').children.length} / ${page.total}`;
      cursor = page.next_cursor;
      field('supplier-next').hidden = page.end;
    } catch (error) { field('supplier-summary').textContent = error.message; }
  };
  open.addEventListener('click', async (event) => {
    event.preventDefault();
    const node = current(), card = node?.intent_card;
    field('welcome').hidden = !!node;
    field('actions').hidden = !node;
    field('supplier-history').hidden = card?.card_type !== 'capability';
    for (const name of ['detail-state', 'detail-publication', 'detail-input']) field(name).textContent = '';
    field('detail-fields').replaceChildren();
    if (!node) {
      field('detail-title').textContent = t('当前节点', 'Current node');
      field('welcome-text').textContent = t('尚未选择本人需求。登录后可以找回你的节点。', 'No owned need selected. Sign in to find your nodes.');
    } else {
      field('detail-title').textContent = card.title;
      field('detail-state').textContent = `${card.card_type} · ${card.status} · ${card.visibility} · v${node.version}`;
      field('detail-input').textContent = card.inputs.map((input) => input.value ?? input.state).join(' / ');
      field('detail-fields').append(text('p', card.description), text('p', card.category.join(' / ')));
      accountGet(`/api/v1/intent-cards/me/${encodeURIComponent(node.service_id)}/publication`).then(
        (publication) => { field('detail-publication').textContent = `r${publication.status.revision} · ${publication.status.eligible ? t('可公开', 'eligible') : t('未公开', 'not public')}${publication.status.published_revision ? ` · ${t('公开版', 'public revision')} r${publication.status.published_revision}` : ''}${publication.provisional ? ` · ${t('暂定', 'provisional')}` : ''}`; },
        (error) => { field('detail-publication').textContent = error.message; });
      if (card.card_type === 'capability') history(true);
    }
    dialog.showModal();
  });
  for (const close of [field('close'), field('membrane')]) close?.addEventListener('click', () => dialog.close());
  field('supplier-next').addEventListener('click', () => history(false));
  field('supplier-reload').addEventListener('click', () => history(true));
}
