// intent-research.mjs: the research panel; saves a private research contract for the owner's own AI, reads the owner's
// tasks, their records, statistics and checkpoint, saves a returned batch, changes a task's state and keeps candidate
// recipes; shows and clears the recipe kept for reuse in this tab. The site runs no research itself.
import { accountGet, accountPost } from './workspace-card-context.mjs';
import { choose, chosen, clear } from './intent-recipe-reuse.mjs';

const root = document.getElementById('intent-research-workspace');
const hook = (name) => root?.querySelector(`[data-research-${name}]`);
const note = hook('reuse-note');
const clearButton = hook('reuse-clear');
const reuse = () => { note.textContent = chosen() ?? ''; note.hidden = clearButton.hidden = !chosen(); };
if (root) {
  const en = root.dataset.language === 'en';
  const t = (zh, english) => (en ? english : zh);
  const status = hook('status');
  const detail = hook('detail');
  const more = hook('more');
  // The open task, its next record page, and the unsent return and recipe text of each task (this page only).
  let task = null, after = 0;
  const drafts = {};
  const item = (text, tag = 'li') => Object.assign(document.createElement(tag), { textContent: text });
  const failed = (error) => { status.textContent = error.message; };
  reuse();
  clearButton.addEventListener('click', () => { clear(); reuse(); });

  const packet = () => JSON.stringify({
    schema_version: 'pelnoro.research.v1', origin: location.origin, task_id: task.task_id, expected_version: task.version, goal_summary: task.goal_summary,
    sharing_mode: task.sharing_mode, budget: task.budget, checkpoint: task.checkpoint, reuse_recipe: chosen(),
    reply: 'Return JSON {"items":[...],"checkpoint":{...}} with at most 25 observable records a batch, as /skills/intent-cards.txt describes for /api/v1/research/append.'
  }, null, 2);
  const show = (page, reset) => {
    task = page.task;
    hook('title').textContent = `${task.goal_summary} · ${task.status} · v${task.version}`;
    const s = page.statistics;
    hook('stats').textContent = `${t('记录', 'records')} ${s.recorded_items} · ${t('来源', 'sources')} ${s.recorded_source_urls} · ${t('报告阅读', 'reported reads')} ${s.agent_reported_reads} · ` +
      `${t('纳入/排除', 'included/excluded')} ${s.candidate_inclusions}/${s.candidate_exclusions} · ${t('最深层级', 'depth')} ${s.max_recorded_depth} · ${t('本站核验', 'site-verified')} ${s.site_verified_reads}`;
    hook('checkpoint').value = task.checkpoint?.summary ?? '';
    if (reset) { hook('traces').replaceChildren(); hook('exclusions').replaceChildren(); }
    hook('traces').append(...page.items.map((trace) => item(`${trace.sequence} · ${trace.action_type} · ${trace.source_url ?? trace.record.title ?? ''}${trace.result_status ? ' · ' + trace.result_status : ''}`)));
    hook('exclusions').append(...page.exclusions.map((exclusion) => item(`${exclusion.source_code} · ${exclusion.service_id} · ${exclusion.technical_reason} · ${exclusion.verification}`)));
    after = page.next_after ?? after;
    more.hidden = page.end;
    hook('packet').value = packet();
    detail.hidden = false;
  };
  const read = async (id, reset) => {
    if (reset) after = 0;
    if (task?.task_id !== id) {
      if (task) drafts[task.task_id] = { return: hook('return').value, recipe: hook('recipe').value };
      hook('return').value = drafts[id]?.return ?? ''; hook('recipe').value = drafts[id]?.recipe ?? ''; hook('recipes').replaceChildren();
    }
    try {
      show(await accountPost('/api/v1/research/read', { task_id: id, after, limit: 50 }), reset);
      if (reset) await recipes();
    } catch (error) { failed(error); }
  };
  const list = async () => {
    try {
      const tasks = await accountGet('/api/v1/research/me');
      status.textContent = `${tasks.length}`;
      hook('list').replaceChildren(...tasks.map((entry) => {
        const open = item(`${entry.goal_summary} · ${entry.status} · v${entry.version}`, 'button');
        open.type = 'button';
        open.addEventListener('click', () => read(entry.task_id, true));
        return open;
      }));
    } catch (error) { failed(error); }
  };

  hook('create').addEventListener('click', async () => {
    try {
      const created = await accountPost('/api/v1/research/start', { idempotency_key: `research-${crypto.randomUUID()}`, goal_summary: hook('goal').value.trim(),
        sharing_mode: hook('sharing').value, sharing_notice_version: 'pelnoro.public-facts.v1',
        budget: { max_trace_items: Number(hook('budget-items').value), max_depth: Number(hook('budget-depth').value), max_reported_reads: Number(hook('budget-reads').value) } });
      status.textContent = `${created.task_id} · ${created.status}`;
      await list();
      await read(created.task_id, true);
    } catch (error) { failed(error); }
  });
  hook('refresh').addEventListener('click', list);
  more.addEventListener('click', () => read(task.task_id, false));

  // The state changes the route knows; a checkpoint carries the text above, the others keep it as it stands.
  const actions = [['checkpoint', '保存断点', 'Save checkpoint'], ['resume', '恢复（交给本人AI）', 'Resume (for my AI)'], ['pause', '暂停', 'Pause'],
    ['partial', '部分完成', 'Partial'], ['blocked', '受阻', 'Blocked'], ['complete', '结束并保留结论', 'Complete'], ['cancel', '取消任务', 'Cancel task'], ['archive', '归档', 'Archive']];
  hook('actions').replaceChildren(...actions.map(([action, zh, english]) => {
    const button = item(t(zh, english), 'button');
    button.type = 'button';
    button.addEventListener('click', async () => {
      const summary = hook('checkpoint').value.trim();
      try {
        await accountPost('/api/v1/research/change', { task_id: task.task_id, expected_version: task.version, action,
          checkpoint: action === 'checkpoint' || summary ? { summary } : null });
        await read(task.task_id, true);
      } catch (error) { failed(error); }
    });
    return button;
  }));
  hook('append').addEventListener('click', async () => {
    try {
      const batch = JSON.parse(hook('return').value);
      await accountPost('/api/v1/research/append', { task_id: task.task_id, expected_version: task.version, items: batch.items, checkpoint: batch.checkpoint ?? null });
      hook('return').value = '';
      await read(task.task_id, true);
    } catch (error) { failed(error); }
  });

  async function recipes() {
    const saved = await accountPost('/api/v1/research/recipes', { task_id: task.task_id });
    hook('recipes').replaceChildren(...saved.map((recipe) => {
      const text = `${recipe.problem}: ${recipe.steps.map((step) => step.action).join(' → ')}`;
      const row = item(`${text} · ${recipe.status} · v${recipe.version} · ${recipe.verification} `);
      const use = item(t('本次引用此路径', 'Reuse this recipe'), 'button');
      use.type = 'button';
      use.addEventListener('click', () => { choose(text); reuse(); hook('packet').value = packet(); });
      row.append(use);
      return row;
    }));
  }
  hook('recipe-save').addEventListener('click', async () => {
    const steps = hook('recipe').value.split('\n').map((line) => line.trim()).filter(Boolean).map((action) => ({ action, evidence_refs: [] }));
    try {
      await accountPost('/api/v1/research/recipe/save', { task_id: task.task_id, expected_task_version: task.version, idempotency_key: `recipe-${crypto.randomUUID()}`,
        problem: task.goal_summary, steps, tool_versions: [], evidence_refs: [], status: 'candidate' });
      hook('recipe').value = '';
      await read(task.task_id, true);
    } catch (error) { failed(error); }
  });
}
