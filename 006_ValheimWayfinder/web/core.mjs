// Talks to the Wayfinder bridge in the game: reads its feeds and sends its commands.
// Every POST carries the write token published in /api/state, a fresh request id and a JSON body.

export const bridge = { state: { connected: false } };

const sleep = ms => new Promise(done => setTimeout(done, ms));

export async function getJSON(path) {
  const response = await fetch(path, { cache: 'no-store' });
  const json = await response.json().catch(() => ({}));
  if (!response.ok) throw new Error(json.error || path + ': HTTP ' + response.status);
  return json;
}

export async function readState() {
  bridge.state = await getJSON('/api/state');
  return bridge.state;
}

// World, seed and player the bridge checks every command against.
export function identity() {
  const s = bridge.state;
  return { protocol: 1, worldId: s.worldId, seed: s.seed, playerId: s.playerId };
}

export async function post(path, body) {
  const id = crypto.randomUUID();
  const response = await fetch(path, {
    method: 'POST',
    headers: { 'Content-Type': 'application/json', 'X-Wayfinder-Token': bridge.state.pinWriteToken || '', 'X-Wayfinder-Request': id },
    body: JSON.stringify(body),
  });
  const json = await response.json().catch(() => ({}));
  if (!response.ok) throw new Error(json.error || 'HTTP ' + response.status);
  return json;
}

// Polls a job until the game has run it (jobs run on the game's frames, twice a second).
async function finished(path, job) {
  for (let i = 0; job.status === 'queued'; i++) {
    if (i === 60) throw new Error('The game did not run the request.');
    await sleep(500);
    job = await getJSON(path);
  }
  if (job.status === 'error') throw new Error(job.error || 'The game refused the request.');
  return job;
}

// pins: [{ name, type, position: [x, z], isChecked }]; resolves to { added, skipped, failed }.
export async function importPins(pins) {
  const job = await post('/api/pins/import', { ...identity(), pins });
  return finished('/api/pins/jobs/' + job.id, job);
}

// Resolves once /api/alerts reports this request; rejects with its settingsError.
export async function saveAlertSettings(settings) {
  const job = await post('/api/alerts/settings', { ...identity(), settings });
  for (let i = 0; i < 60; i++) {
    await sleep(500);
    const alerts = await getJSON('/api/alerts');
    if (alerts.lastRequest === job.id) {
      if (alerts.settingsError) throw new Error(alerts.settingsError);
      return alerts;
    }
  }
  throw new Error('The game did not save the preferences.');
}

// action: saveWatches, trackBoat, boatOptions, ping, markResources, setCleared (fields as the bridge reads them).
export async function visibilityCommand(action, fields) {
  const job = await post('/api/visibility/command', { ...identity(), action, ...fields });
  return finished('/api/visibility/jobs/' + job.id, job);
}

// A view shows view.span metres either side of (view.x, view.z) on a square of view.size pixels,
// north (+z) up, as the terrain image does for -extent..extent.
export function toView(x, z, view) {
  return [((x - view.x) / view.span + 1) / 2 * view.size, (1 - (z - view.z) / view.span) / 2 * view.size];
}

export function fromView(px, py, view) {
  return [view.x + (px / view.size * 2 - 1) * view.span, view.z + (1 - py / view.size * 2) * view.span];
}
