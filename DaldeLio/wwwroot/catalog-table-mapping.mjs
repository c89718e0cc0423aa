// catalog-table-mapping.mjs: offers each column of the table for one of the catalog's target fields.
export const fields = ['item_id', 'name', 'category', 'description', 'variant_id', 'offer_id', 'color', 'size', 'material',
  'amount', 'currency', 'unit', 'availability', 'quantity', 'date_from', 'date_to'];

// One select per column; a header that names a field exactly starts on that field, any other starts unselected.
export function columnChoices(container, header) {
  container.replaceChildren(...header.map((name, index) => {
    const label = document.createElement('label');
    const select = document.createElement('select');
    select.dataset.index = index;
    select.append(new Option('—', ''), ...fields.map((f) => new Option(f, f, false, f === name.trim())));
    label.append(`${index + 1}. ${name} `, select);
    return label;
  }));
}

// The chosen columns as { field: { index, header } }, the binding form the mapping contract reads.
export function chosenColumns(container, header) {
  const columns = {};
  for (const select of container.querySelectorAll('select')) if (select.value) columns[select.value] = { index: Number(select.dataset.index), header: header[select.dataset.index] };
  return columns;
}

// The table's rows through a mapping definition, as the catalog document and dynamic states CatalogSourcePrepare checks:
// items, variants and offers from the bound columns (static prices unknown, offers at the mapping's source URL), and
// for each row one state of its offer, variant or item with the bound availability, quantity, amount and dates,
// observed now and valid for the mapping's freshness. Empty cells stay unknown.
export function snapshot(rows, definition, updatedAt, observed = new Date()) {
  const { columns, defaults } = definition;
  const cell = (row, field) => (columns[field] ? (row[columns[field].index] ?? '').trim() : '');
  const attributes = ['color', 'size', 'material'].filter((field) => columns[field]);
  const dynamic = ['availability', 'quantity', 'amount', 'date_from'].some((field) => columns[field]);
  const validUntil = new Date(observed.getTime() + definition.freshness_seconds * 1000).toISOString();
  const items = new Map(), offers = [], states = [];
  for (const row of rows.slice(1)) {
    const itemId = cell(row, 'item_id'), variantId = cell(row, 'variant_id'), offerId = cell(row, 'offer_id');
    if (!itemId) continue;
    if (!items.has(itemId)) items.set(itemId, { item_id: itemId, name: cell(row, 'name'), category: cell(row, 'category') || defaults.category,
      ...(cell(row, 'description') ? { description: cell(row, 'description') } : {}), variants: [] });
    if (variantId) items.get(itemId).variants.push({ variant_id: variantId,
      attributes: Object.fromEntries(attributes.map((field) => [field, cell(row, field) ? { state: 'known', value: cell(row, field) } : { state: 'unknown' }])) });
    if (offerId) offers.push({ offer_id: offerId, item_id: itemId, ...(variantId ? { variant_id: variantId } : {}), price_info: { type: 'unknown' }, source_url: defaults.source_url });
    if (!dynamic) continue;
    const quantity = cell(row, 'quantity'), amount = cell(row, 'amount');
    const [targetType, targetId] = offerId ? ['offer', offerId] : variantId ? ['variant', variantId] : ['item', itemId];
    states.push({ target_type: targetType, target_id: targetId, channel: 'catalog', date_from: cell(row, 'date_from') || null, date_to: cell(row, 'date_to') || null,
      availability: cell(row, 'availability') || 'unknown', quantity: quantity === '' ? null : /^[0-9]+$/.test(quantity) ? Number(quantity) : quantity,
      unit: quantity === '' ? null : defaults.unit, price_info: offerId && amount ? { type: 'provider_quote', amount, currency: cell(row, 'currency') || defaults.currency,
        unit: cell(row, 'unit') || defaults.unit } : null, observed_at: observed.toISOString(), valid_until: validUntil });
  }
  const document = { schema_version: 'pelnoro.catalog.document.v1', source_version: updatedAt.toISOString(), source_updated_at: updatedAt.toISOString(),
    coverage_state: 'partial', covered_fields: attributes, items: [...items.values()], offers };
  return { document, states };
}
