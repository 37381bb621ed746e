// The map page: polls the bridge, draws the terrain with what the game reports, and sends the
// player's forms to the game through core.mjs.
import { bridge, getJSON, readState, importPins, saveAlertSettings, visibilityCommand, toView, fromView } from './core.mjs';

const $ = id => document.getElementById(id);
const species = ['all', 'Boar', 'Deer', 'Wolf', 'Lox', 'Hare', 'Hen', 'Chicken', 'Asksvin', 'Bjorn', 'Bear', 'Seal'];
const feeds = { pois: {}, entities: {}, resources: {}, alerts: {}, visibility: {}, marks: {} };
const terrain = new Image();
let terrainVersion = '';
let picked = null;
let formsFilled = false;

const round = v => Math.round(v);
const distance = (x, z) => round(Math.hypot(x - bridge.state.x, z - bridge.state.z));

function cell(content) {
  const td = document.createElement('td');
  if (content instanceof Node) td.append(content); else td.textContent = content ?? '';
  return td;
}

function button(label, action, result) {
  const b = document.createElement('button');
  b.textContent = label;
  b.onclick = () => run(action, result);
  return b;
}

// Fills a table: a header row, then one row a item.
function fill(table, header, rows) {
  const tr = document.createElement('tr');
  for (const h of header) { const th = document.createElement('th'); th.textContent = h; tr.append(th); }
  $(table).replaceChildren(tr, ...rows.map(cells => { const row = document.createElement('tr'); row.append(...cells.map(cell)); return row; }));
}

// Runs a command and shows its outcome in the element given.
async function run(action, result) {
  const out = $(result);
  out.className = '';
  out.textContent = 'Sending…';
  try { out.textContent = (await action()) || 'Done.'; }
  catch (error) { out.className = 'error'; out.textContent = error.message; }
}

function addPinLine(name, type, x, z) {
  const area = document.forms.pinForm.pins;
  area.value += (area.value && !area.value.endsWith('\n') ? '\n' : '') + `${name}; ${type}; ${round(x)}; ${round(z)}\n`;
  return 'Added to the pin list below.';
}

// --- map ---

function view() {
  const zoom = Number($('zoom').value), s = bridge.state, extent = s.extent || 10500;
  return zoom === 1 || !s.connected ? { x: 0, z: 0, span: extent, size: 512 } : { x: s.x, z: s.z, span: extent / zoom, size: 512 };
}

function dot(g, v, x, z, color, radius) {
  const [px, py] = toView(x, z, v);
  g.fillStyle = color;
  g.beginPath(); g.arc(px, py, radius, 0, Math.PI * 2); g.fill();
}

function draw() {
  const g = $('map').getContext('2d'), v = view(), s = bridge.state, extent = s.extent || 10500;
  g.clearRect(0, 0, 512, 512);
  if (s.mapReady && terrain.complete && terrain.naturalWidth) {
    const [left, top] = toView(-extent, extent, v), size = 512 * extent / v.span;
    g.drawImage(terrain, left, top, size, size);
  }
  for (const r of feeds.visibility.records || []) if (!r.removed) dot(g, v, r.x, r.z, '#9ab', 2);
  for (const l of feeds.pois.locations || []) dot(g, v, l.x, l.z, '#fd6', 3);
  for (const o of feeds.resources.resources || []) dot(g, v, o.x, o.z, '#e93', 3);
  for (const c of feeds.entities.entities || []) dot(g, v, c.x, c.z, c.animal ? '#7d7' : '#f55', 3);
  for (const a of feeds.alerts.events || []) dot(g, v, a.x, a.z, '#f0f', 4);
  for (const p of feeds.visibility.pings || []) dot(g, v, p.x, p.z, '#6cf', 4);
  if (picked) dot(g, v, picked[0], picked[1], '#fff', 3);
  if (s.connected) {
    const [px, py] = toView(s.x, s.z, v), h = s.heading * Math.PI / 180;
    dot(g, v, s.x, s.z, '#fff', 5);
    g.strokeStyle = '#fff'; g.lineWidth = 2;
    g.beginPath(); g.moveTo(px, py); g.lineTo(px + Math.sin(h) * 14, py - Math.cos(h) * 14); g.stroke();
  }
}

$('map').onclick = event => {
  const box = event.target.getBoundingClientRect();
  picked = fromView(event.clientX - box.left, event.clientY - box.top, view());
  $('picked').replaceChildren(`Picked x ${round(picked[0])}, z ${round(picked[1])} `,
    button('Add as pin', () => addPinLine('Point', 'point', picked[0], picked[1]), 'pinResult'));
  draw();
};
$('zoom').onchange = draw;
terrain.onload = draw;

// --- what the game reports ---

function showState(s) {
  $('status').textContent = s.connected ? `${s.name} in ${s.world}` : 'The game is running, no player in a world yet.';
  fill('player', ['', ''], [
    ['state', s.connected ? s.playerState : 'waiting'], ['world', `${s.world ?? ''} (seed ${s.seed ?? ''})`],
    ['position', s.connected ? `x ${round(s.x)}, z ${round(s.z)}, height ${round(s.y)}` : ''],
    ['heading', s.connected ? round(s.heading) + '°' : ''], ['biome', s.biome],
    ['tracking', `${s.trackingPreset ?? ''} ${(s.trackingGroups || []).join(', ')}`], ['bridge', s.bridgeVersion],
  ]);
  $('errors').textContent = [s.error, s.poiError, s.entityError, s.resourceError].filter(Boolean).join(' ');
  $('mapInfo').textContent = s.mapReady ? '' : s.mapProgress > 0 ? `Terrain ${round(s.mapProgress * 100)}% drawn.` : 'No terrain image (tracking Terrain is off or it is not drawn yet).';
  if (s.mapReady && s.mapVersion !== terrainVersion) { terrainVersion = s.mapVersion; terrain.src = '/api/map.png?v=' + encodeURIComponent(s.mapVersion); }
}

function showFeeds() {
  const { pois, entities, resources, alerts, visibility, marks } = feeds;
  fill('pois', ['location', 'x', 'z', 'm', ''], (pois.locations || []).map(l => [l.prefab, round(l.x), round(l.z), distance(l.x, l.z),
    locationButtons(l)]));
  fill('entities', ['creature', 'stars', '', 'm'], (entities.entities || []).map(c => [c.name, '★'.repeat(Math.max(0, c.level - 1)),
    c.tamed ? 'tamed' : c.animal ? 'animal' : '', distance(c.x, c.z)]));
  fill('resources', ['deposit', 'x', 'z', 'm', ''], (resources.resources || []).map(o => [o.name, round(o.x), round(o.z), distance(o.x, o.z),
    buttons([['Pin', () => addPinLine(o.name, 'resource', o.x, o.z), 'pinResult'],
      ['Depleted', () => markResource({ id: o.observationId, prefab: o.prefab, x: o.x, y: o.y, z: o.z }, true), 'pinResult']])]));
  fill('marks', ['deposit', 'x', 'z', 'status'], (marks.marks || []).map(m => [m.prefab, round(m.x), round(m.z), m.mined ? 'mined' : m.depleted ? 'depleted' : 'present']));

  $('raid').textContent = (alerts.raid ? `Raid: ${alerts.raid.name} at x ${round(alerts.raid.x)}, z ${round(alerts.raid.z)}. ` : '') + (alerts.error || '');
  fill('alerts', ['alert', 'kind', 'm', 'when'], (alerts.events || []).map(a => [a.title, a.kind, round(a.distance), new Date(a.createdAt).toLocaleTimeString()]));

  const v = visibility, records = (v.records || []).filter(r => !r.removed).sort((a, b) => distance(a.x, a.z) - distance(b.x, b.z));
  $('visibilityInfo').textContent = [v.error, v.observationError, v.creatureError, v.fishingError].filter(Boolean).join(' ')
    + (records.length > 200 ? ` Nearest 200 of ${records.length} shown.` : '');
  fill('records', ['seen', 'state', 'health', 'm', ''], records.slice(0, 200).map(r => [r.name || r.prefab, r.state,
    r.health >= 0 ? round(r.health * 100) + '%' : '', distance(r.x, r.z), recordButtons(r, v)]));
  fill('changes', ['change', 'detail', 'when'], (v.changes || []).slice(0, 20).map(c => [c.title, c.detail, new Date(c.at).toLocaleTimeString()]));
  fill('crew', ['who', 'x', 'z'], [...(v.crew || []).map(c => [c.name + (c.you ? ' (you)' : '') + (c.dead ? ' (dead)' : ''), round(c.x), round(c.z)]),
    ...(v.pings || []).map(p => ['ping by ' + p.name, round(p.x), round(p.z)])]);
  const sail = v.sailing || {};
  $('sailing').textContent = sail.boat ? `Sailing ${sail.speedSetting}, ${sail.speed?.toFixed(1)} m/s, wind ${sail.windKnown ? round(sail.intensity * 100) + '%' : '?'}, ${sail.weather}` : '';
  fill('watches', ['watch', 'kind', 'anchor', ''], (v.watches || []).map(w => [w.name, w.kind, w.anchor,
    button('Remove', () => saveWatches(v.watches.filter(x => x.id !== w.id)), 'watchResult')]));
  if (!formsFilled && alerts.settings && v.worldId !== undefined) fillForms();
  draw();
}

function buttons(list) {
  const span = document.createElement('span');
  span.append(...list.map(([label, action, result]) => button(label, action, result)));
  return span;
}

function locationButtons(l) {
  const report = cleared => visibilityCommand('setCleared', { name: l.prefab, prefab: l.prefab, x: l.x, z: l.z, cleared }).then(() => 'Reported.');
  return buttons([['Pin', () => addPinLine(l.prefab, 'dungeon', l.x, l.z), 'pinResult'],
    ['Cleared', () => report(true), 'pinResult'], ['Not cleared', () => report(false), 'pinResult']]);
}

function recordButtons(r, v) {
  if (r.kind === 'boat') return button(v.trackedBoatId === r.id ? 'Untrack' : 'Track',
    () => visibilityCommand('trackBoat', { id: v.trackedBoatId === r.id ? '' : r.id }).then(() => 'Boat tracking saved.'), 'boatResult');
  if (r.kind === 'resource') return buttons([['Depleted', () => markResource(r, true), 'pinResult'], ['Present', () => markResource(r, false), 'pinResult']]);
  return '';
}

function markResource(r, depleted) {
  return visibilityCommand('markResources', { expectedVersion: bridge.state.resourceMarksVersion,
    marks: [{ id: r.id, prefab: r.prefab, x: r.x, y: r.y, z: r.z, hasY: true, depleted }] }).then(() => 'Deposit marked.');
}

function saveWatches(watches) {
  return visibilityCommand('saveWatches', { watches }).then(() => 'Watches saved.');
}

// --- forms ---

function fillForms() {
  formsFilled = true;
  const a = document.forms.alertForm, s = feeds.alerts.settings;
  a.species.replaceChildren(...species.map(name => new Option(name)));
  for (const key of ['enabled', 'animals', 'wildOnly', 'raids', 'serpents', 'leviathans', 'minibosses', 'inGame']) a[key].checked = s[key];
  a.minimumStars.value = s.minimumStars; a.radius.value = s.radius; a.species.value = s.species;
  document.forms.boatForm.showBoatHud.checked = feeds.visibility.boatHudEnabled;
  document.forms.boatForm.boatDamageAlerts.checked = feeds.visibility.boatDamageAlerts;
}

document.forms.alertForm.onsubmit = event => {
  event.preventDefault();
  const a = event.target, settings = {};
  for (const key of ['enabled', 'animals', 'wildOnly', 'raids', 'serpents', 'leviathans', 'minibosses', 'inGame']) settings[key] = a[key].checked;
  Object.assign(settings, { minimumStars: Number(a.minimumStars.value), radius: Number(a.radius.value), species: a.species.value });
  run(() => saveAlertSettings(settings).then(() => 'Saved.'), 'alertResult');
};

document.forms.boatForm.onsubmit = event => {
  event.preventDefault();
  const f = event.target;
  run(() => visibilityCommand('boatOptions', { showBoatHud: f.showBoatHud.checked, boatDamageAlerts: f.boatDamageAlerts.checked }).then(() => 'Saved.'), 'boatResult');
};

document.forms.pingForm.onsubmit = event => {
  event.preventDefault();
  run(async () => {
    if (!picked) throw new Error('Click the map first.');
    await visibilityCommand('ping', { x: picked[0], z: picked[1] });
    return 'Pinged.';
  }, 'pingResult');
};

document.forms.watchForm.onsubmit = event => {
  event.preventDefault();
  const f = event.target, point = picked || [0, 0];
  const watch = { id: crypto.randomUUID(), name: f.name.value, kind: f.kind.value, pattern: f.pattern.value, anchor: f.anchor.value, enabled: true,
    minStars: Number(f.minStars.value), radius: Number(f.radius.value), cooldown: Number(f.cooldown.value), threshold: Number(f.threshold.value), x: point[0], z: point[1] };
  run(() => saveWatches([...(feeds.visibility.watches || []), watch]), 'watchResult');
};

document.forms.pinForm.onsubmit = event => {
  event.preventDefault();
  run(async () => {
    const pins = event.target.pins.value.split('\n').filter(line => line.trim()).map(line => {
      const [name, type, x, z] = line.split(';').map(part => part.trim());
      if (![x, z].every(v => v && Number.isFinite(Number(v)))) throw new Error(`Pin line "${line.trim()}": x and z must be numbers.`);
      return { name, type, position: [Number(x), Number(z)], isChecked: false };
    });
    const job = await importPins(pins);
    return `Added ${job.added}, skipped ${job.skipped}, failed ${job.failed}.`;
  }, 'pinResult');
};

// --- polling ---

async function pollState() {
  try { showState(await readState()); }
  catch (error) { $('status').textContent = 'The game is not answering: ' + error.message; }
  draw();
}

async function pollFeeds() {
  const paths = { pois: '/api/pois', entities: '/api/entities', resources: '/api/resources', alerts: '/api/alerts', visibility: '/api/visibility', marks: '/api/resource-marks' };
  await Promise.all(Object.entries(paths).map(([key, path]) => getJSON(path).then(json => { feeds[key] = json; }, () => {})));
  showFeeds();
}

pollState().then(pollFeeds);
setInterval(pollState, 1000);
setInterval(pollFeeds, 3000);
