// catalog-source-editor.mjs: picks a local CSV, lets the owner bind columns and previews the chosen columns on this computer only.
import { readCsv } from './catalog-table-reader.mjs';
import { columnChoices, chosenColumns } from './catalog-table-mapping.mjs';

const root = document.querySelector('[data-catalog-source]');
if (root) {
  const $ = (name) => root.querySelector(`[data-source-${name}]`);
  let rows = [];
  $('file').addEventListener('change', async (event) => {
    const chosen = event.target.files[0];
    if (!chosen) return;
    $('name').textContent = chosen.name;
    // Only CSV is read here; an .xlsx file is named as not read rather than guessed at.
    if (!chosen.name.toLowerCase().endsWith('.csv')) { rows = []; $('status').textContent = 'CSV only'; return; }
    rows = readCsv(await chosen.text());
    columnChoices($('columns'), rows[0] ?? []);
    $('status').textContent = `${Math.max(rows.length - 1, 0)} rows`;
  });
  $('local').addEventListener('click', () => {
    const columns = chosenColumns($('columns'), rows[0] ?? []);
    const sample = rows.slice(1, 6).map((row) => Object.fromEntries(Object.entries(columns).map(([field, c]) => [field, row[c.index] ?? ''])));
    $('sample').textContent = JSON.stringify(sample, null, 2);
  });
}
