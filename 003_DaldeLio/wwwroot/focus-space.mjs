// focus-space.mjs: the focus page; the node breathes and opens its details in place.
import { phase } from './focus-space-state.mjs';
import { breathe } from './focus-node-shape.mjs';
import { bindDetails } from './focus-card-details.mjs';

const root = document.querySelector('[data-focus-space]');
const open = document.querySelector('[data-focus-open]');
const dialog = document.querySelector('[data-focus-details]');
if (root) breathe(root);
// With no owned node selected the link's page is the only destination, so the dialog explains that first.
if (open && dialog && phase === 'unknown') bindDetails(open, dialog);
