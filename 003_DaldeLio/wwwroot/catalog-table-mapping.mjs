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
