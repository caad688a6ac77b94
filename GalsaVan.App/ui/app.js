// GALSAVAN web UI: renders each state AppController publishes and posts the page's commands back.
'use strict';
const wv = window.chrome && window.chrome.webview;
const $ = s => document.querySelector(s);
const send = o => wv && wv.postMessage(o);
let S = null, panel = '', lastMsg = null;

const esc = v => String(v == null ? '' : v).replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' })[c]);
const has = v => v !== null && v !== undefined && v !== '';
const or = (v, d = '–') => has(v) ? v : d;
const num = v => has(v) ? Math.round(v).toLocaleString('en-US') : '–';
const dur = m => has(m) ? Math.floor(m / 60) + 'h ' + String(Math.round(m % 60)).padStart(2, '0') + 'm' : '–';
const kv = pairs => '<div class="kv">' + pairs.map(([k, v]) => `<div><small>${esc(k)}</small><b>${esc(or(v))}</b></div>`).join('') + '</div>';
// Only touches the DOM when the markup changed, so scroll positions, focus and open selects survive the 1 s publishes.
const html = (el, s) => { if (typeof el === 'string') el = $(el); if (el._h !== s) { el._h = s; el.innerHTML = s; return true; } return false; };
const show = (el, on) => { (typeof el === 'string' ? $(el) : el).hidden = !on; };
const data = el => {
  const o = {};
  for (const [k, v] of Object.entries(el.dataset)) if (k !== 'confirm' && k !== 'field') o[k] = v === 'true' ? true : v === 'false' ? false : v;
  return o;
};

// ---- state in ---------------------------------------------------------------

function render(s) {
  S = s;
  document.body.classList.toggle('dark', !!s.dark);
  document.body.classList.toggle('compact', !!s.compact);
  $('#themeBtn').dataset.dark = !s.dark; $('#themeBtn').classList.toggle('on', !!s.dark);
  $('#compactBtn').dataset.on = !s.compact; $('#compactBtn').classList.toggle('on', !!s.compact);
  html('#pilot', s.pilot ? `${esc(s.pilot.ident)} ${esc(s.pilot.name)}${s.pilot.airport ? ' · ' + esc(s.pilot.airport) : ''}` : '');
  const sim = $('#sim');
  sim.className = 'pill ' + (s.sim.connected ? 'ok' : 'bad');
  sim.textContent = s.sim.connected ? (s.sim.aircraft || 'MSFS connected') : 'MSFS ' + s.sim.status.toLowerCase();
  html('#update', s.update ? `<span class="pill">Update ${esc(s.update)} ready</span>` : '');
  show('#chatBtn', !!s.chat);
  show('#unread', s.chat && s.chat.unread > 0);
  if (s.chat) $('#unread').textContent = s.chat.unread;
  show('#cabinBtn', !!s.cabin);
  if (panel === 'chat' && !s.chat || panel === 'cabin' && !s.cabin) openPanel('');
  // The panel opens below the bar, so the bar's buttons stay in reach.
  document.body.style.setProperty('--top', $('.bar').offsetHeight + 'px');

  let b = '';
  if (s.error) b += `<div class="banner error"><span class="grow">${esc(s.error)}</span><button data-cmd="dismiss">Dismiss</button></div>`;
  if (s.notice) b += `<div class="banner ${s.noticeKind === 'warn' ? 'warn' : 'info'}"><span class="grow">${esc(s.notice)}</span><button data-cmd="dismiss">Dismiss</button></div>`;
  html('#banners', b);
  show('#busy', s.busy);

  for (const id of ['loading', 'signin', 'dispatch', 'preflight', 'flying']) show('#' + id, id === s.screen);
  if (s.screen === 'dispatch') dispatch(s.dispatch);
  if (s.screen === 'preflight') preflight(s);
  if (s.screen === 'flying' && s.flight) flying(s.flight);
  if (s.screen !== 'signin') $('#signinForm').password.value = '';
  chat(s.chat); settings(s); liveries(s.liveries); cabin(s.cabin);
}

// ---- dispatch -----------------------------------------------------------------

const flightRow = (f, bid) => `<div class="flight${f.selected ? ' sel' : ''}" data-cmd="select" data-flight-id="${esc(f.flightId)}">
  <b>${esc(f.ident)} · ${esc(f.dep)} → ${esc(f.arr)}</b>
  <span class="sub">${esc([f.type, has(f.depTime) && 'dep ' + f.depTime, has(f.blockMin) && dur(f.blockMin), has(f.distanceNm) && num(f.distanceNm) + ' nm', has(f.level) && 'FL' + Math.round(f.level / 100), f.alt && 'alt ' + f.alt].filter(Boolean).join(' · '))}</span>
  ${bid && !f.hasBid ? `<button data-cmd="bid" data-flight-id="${esc(f.flightId)}">Bid</button>` : ''}</div>`;

function dispatch(d) {
  html('#resume', d.resume ? `<div class="card row"><span class="grow">Flight <b>${esc(d.resume.ident)}</b> ${esc(d.resume.dep)} → ${esc(d.resume.arr)} was interrupted (${esc(d.resume.status)}).</span>
    <button class="primary" data-cmd="resume">Resume</button><button data-cmd="discardResume" data-confirm="Discard the interrupted flight? Its PIREP is cancelled.">Discard</button></div>` : '');
  html('#flights', '<h3>Your bids</h3>' + (d.bids.length ? d.bids.map(f => flightRow(f, false)).join('') : '<p class="muted">No bids yet. Bid on a flight below.</p>')
    + `<h3>From ${esc(S.pilot && S.pilot.airport || 'here')}</h3>` + (d.nearby.length ? d.nearby.map(f => flightRow(f, true)).join('') : '<p class="muted">No other flights from here.</p>'));
  const sf = d.selectedFlight;
  if (!sf) return html('#selected', '<p class="muted">Choose a flight.</p>');
  const f = sf.flight, o = sf.ofp;
  html('#selected', `<h2>${esc(f.ident)}</h2>
    <p><b>${esc(f.dep)}</b> ${esc(or(sf.dep, ''))} → <b>${esc(f.arr)}</b> ${esc(or(sf.arr, ''))}</p>
    ${kv([['Aircraft', sf.aircraft], ['Type', f.type], ['Departs', f.depTime], ['Block', dur(f.blockMin)], ['Distance', has(f.distanceNm) ? num(f.distanceNm) + ' nm' : null], ['Alternate', f.alt]])}
    ${sf.route ? `<p class="small muted">Route: ${esc(sf.route)}</p>` : ''}
    <h3>SimBrief plan</h3>
    ${o ? kv([['Cruise', 'FL' + Math.round(o.level / 100)], ['Distance', num(o.distanceNm) + ' nm'], ['Block', dur(o.blockMin)], ['Ramp fuel', num(o.fuelLbs) + ' lbs'],
        ['Aircraft', [o.registration, o.aircraftIcao].filter(Boolean).join(' ')], ['Alternate', o.alternate], ['Runways', or(o.originRunway, '?') + ' / ' + or(o.destinationRunway, '?')],
        ['Sched out', o.schedOut], ['Sched in', o.schedIn]]) + `<p class="small muted">${esc(o.route)}</p>`
      : `<p class="${sf.ofpError ? 'bad' : 'muted'}">${esc(sf.ofpError || (sf.freePlan ? 'The plan is not loaded.' : 'No SimBrief plan yet for this flight.'))}</p>`}
    <div class="row"><button data-cmd="planSimbrief">Plan on SimBrief</button><button data-cmd="reloadOfp">Reload plan</button><span class="grow"></span>
    <button class="primary" data-cmd="prepare">Prepare flight</button></div>`);
}

function preflight(s) {
  const sf = s.dispatch.selectedFlight;
  html('#pfTitle', sf ? `Before ${esc(sf.flight.ident)} · ${esc(sf.flight.dep)} → ${esc(sf.flight.arr)}` : 'Before the flight');
  html('#checks', (s.checks || []).map(c => `<li class="${c.ok ? 'ok' : 'bad'}">${esc(c.text)}</li>`).join(''));
  $('#startBtn').disabled = !s.checks || s.checks.some(c => !c.ok);
}

// ---- flying -------------------------------------------------------------------

const PHASES = [['BST', 'Boarding'], ['PBT', 'Pushback'], ['TXI', 'Taxi'], ['TOF', 'Takeoff'], ['ICL', 'Climb'], ['ENR', 'Cruise'], ['APR', 'Descent'], ['FIN', 'Final'], ['LAN', 'Landed'], ['TXI-in', 'Taxi in'], ['ARR', 'On block']];

function flying(f) {
  const cur = f.status === 'TXI' && f.taxiIn ? 'TXI-in' : f.status;
  const ot = f.onTime;
  html('#flHead', `<div class="row"><h2 class="grow">${esc(f.flightNumber)} · ${esc(f.depIcao)} → ${esc(f.divertedTo)}${f.diverted ? ` <span class="warn">(diverted, planned ${esc(f.arrIcao)})</span>` : ''}</h2>
    ${ot ? `<span class="${ot.late > 5 ? 'bad' : 'ok'}">${esc(ot.text)}${ot.actual ? '' : ' (est.)'}</span>` : ''}</div>
    <div class="muted">${esc(or(f.depName, f.depIcao))} → ${esc(or(f.arrName, f.divertedTo))}${f.altIcao ? ' · alternate ' + esc(f.altIcao) : ''} · ${esc(f.aircraft)}</div>
    <div class="phases">${PHASES.map(([k, n]) => `<span class="${k === cur ? 'now' : f.times[k] ? 'done' : ''}">${n}${f.times[k] ? ' ' + esc(f.times[k]) : ''}</span>`).join('')}</div>
    ${f.stuck || f.pending ? `<div class="small ${f.stuck ? 'warn' : 'muted'}">${f.stuck ? 'Can’t reach the airline site, retrying. ' : ''}${f.pending} update(s) waiting to send.</div>` : ''}
    ${f.stoppedBy ? `<div class="bad small">Live updates stopped: ${esc(f.stoppedBy)}</div>` : ''}`);
  const t = f.telemetry, x = f.flight;
  html('#flMain', (t ? kv([['Altitude', num(t.altitude) + ' ft'], ['Ground speed', num(t.gs) + ' kt'], ['Vertical', num(t.vs) + ' fpm'], ['Fuel', num(t.fuel) + ' lbs'],
      ['To ' + f.divertedTo, has(t.distanceToArrNm) ? num(t.distanceToArrNm) + ' nm' : null], ['ETA', t.eta]]) : '<p class="muted">Waiting for the sim…</p>')
    + '<h3>Times</h3>' + kv([['Off block', x.depTime], ['Takeoff', x.takeoff], ['Landing', x.landing], ['On block', x.arrTime], ['Block', has(x.blockMinutes) ? dur(x.blockMinutes) : null],
      ['Taxi out', has(x.flightMinutes) ? x.flightMinutes + ' min' : null], ['Taxi in', has(x.landDownMinutes) ? x.landDownMinutes + ' min' : null], ['Distance', num(x.distanceNm) + ' nm'], ['Fuel used', has(x.fuelUsed) ? num(x.fuelUsed) + ' lbs' : null]])
    + `<h3>Score <b>${esc(f.score)}</b></h3>` + (f.hits.length ? '<ul class="small">' + f.hits.map(h => `<li>${esc(h.rule)} <span class="bad">${h.points}</span></li>`).join('') + '</ul>' : '<p class="small muted">No penalties.</p>'));
  const l = f.landing;
  html('#flReport', l ? `<div class="card"><h3>Landing${l.runway ? ' · runway ' + esc(l.runway) : ''}</h3>${kv([['Rate', num(l.rateFpm) + ' fpm'], ['G-force', l.gForce.toFixed(2) + ' g'], ['Speed', num(l.speedKt) + ' kt'],
    ['Pitch', l.pitchDeg.toFixed(1) + '°'], ['Flaps', l.flaps], ['Bounces', l.bounces], ['Touchdown', has(l.touchdownFt) ? num(l.touchdownFt) + ' ft' : null],
    ['Centerline', has(l.centerlineFt) ? num(l.centerlineFt) + ' ft off' : null], ['Threshold height', has(l.crossingHeightFt) ? num(l.crossingHeightFt) + ' ft' : null]])}</div>` : '');
  show('#fileForm', f.readyToFile && !f.done);
  show('#divertForm', !f.done);
  html('#flDone', f.done ? `<div class="card"><h3 class="ok">PIREP filed</h3><p><a href="${esc(f.done.url)}" target="_blank">View PIREP ${esc(f.done.id)} on the airline site</a></p>
    <button class="primary" data-cmd="done">Done</button></div>` : '');
  html('#flEvents', '<h3>Events</h3><div class="events">' + f.events.map(e => `<div><span class="muted">${esc(e.t)}</span> ${esc(e.log)}</div>`).join('') + '</div>');
  map(f);
}

function map(f) {
  const pts = [f.depPos, f.arrPos, f.altPos, f.position, ...f.plannedTrack, ...f.track].filter(Boolean);
  if (!pts.length) return html('#map', '');
  const lat = pts.map(p => p[0]), lon = pts.map(p => p[1]);
  const k = Math.cos((Math.min(...lat) + Math.max(...lat)) / 2 * Math.PI / 180);
  const x0 = Math.min(...lon) * k, x1 = Math.max(...lon) * k, y0 = Math.min(...lat), y1 = Math.max(...lat);
  const sc = Math.min(260 / Math.max(x1 - x0, 1e-3), 160 / Math.max(y1 - y0, 1e-3));
  const P = p => [(150 + (p[1] * k - (x0 + x1) / 2) * sc).toFixed(1), (100 - (p[0] - (y0 + y1) / 2) * sc).toFixed(1)];
  const line = (a, st) => a.length > 1 ? `<polyline points="${a.map(p => P(p).join(',')).join(' ')}" fill="none" ${st}/>` : '';
  const apt = (p, n, c) => p ? (([x, y]) => `<circle cx="${x}" cy="${y}" r="3" fill="${c}"/><text x="${+x + 5}" y="${+y - 4}">${esc(n)}</text>`)(P(p)) : '';
  const ac = f.position ? (([x, y]) => `<path d="M0,-7 L5,6 L0,3 L-5,6Z" fill="var(--accent)" transform="translate(${x},${y}) rotate(${f.position[2].toFixed(0)})"/>`)(P(f.position)) : '';
  const plan = f.depPos && f.arrPos ? [f.depPos, ...f.plannedTrack, f.arrPos] : f.plannedTrack;
  html('#map', line(plan, 'stroke="var(--muted)" stroke-dasharray="4 3"') + line(f.track, 'stroke="var(--ok)" stroke-width="2"')
    + apt(f.depPos, f.depIcao, 'var(--fg)') + apt(f.arrPos, f.divertedTo, 'var(--fg)') + apt(f.altPos, f.altIcao, 'var(--muted)') + ac);
}

// ---- panels -------------------------------------------------------------------

function openPanel(p) {
  panel = panel === p ? '' : p;
  show('#panel', !!panel);
  for (const id of ['chat', 'settings', 'liveries', 'cabin']) show('#' + id, id === panel);
  html('#panelTitle', { chat: 'Chat', settings: 'Settings', liveries: 'Liveries', cabin: 'Cabin' }[panel] || '');
  if (panel === 'chat' && S && S.chat) send({ cmd: 'chatOpen', key: S.chat.current });
}

let composeNew = false;
function chat(c) {
  if (!c) return;
  html('#convs', c.conversations.map(v => `<button class="${v.key === c.current && !composeNew ? 'on' : ''}" data-cmd="chatOpen" data-key="${esc(v.key)}">${esc(v.name)}${v.unread ? ` <i class="badge">${v.unread}</i>` : ''}</button>`).join('')
    + `<button class="${composeNew ? 'on' : ''}" id="newChat">+ New</button>`);
  let day = '';
  const list = c.messages.map(m => (m.day !== day ? `<div class="day">${esc(day = m.day)}</div>` : '')
    + `<div class="msg${m.mine ? ' mine' : ''}${m.imp ? ' imp' : ''}"><small>${m.mine ? '' : esc(m.from) + ' · '}${esc(m.time)}</small><p>${esc(m.body)}</p></div>`).join('');
  if (html('#messages', composeNew ? '<p class="muted center">New message: type the pilot’s callsign.</p>' : list || '<p class="muted center">No messages yet.</p>')) $('#messages').scrollTop = 1e9;
  const form = $('#chatForm');
  show(form, composeNew || c.current !== 'broadcast');
  show(form.to, composeNew);
  html('#online', c.online.map(p => `<div class="item"><span class="grow">${p.me ? '' : `<a href="#" data-cmd="chatOpen" data-key="dm:${p.id}">`}${esc(p.ident)} ${esc(p.name)}${p.me ? ' (you)' : '</a>'}</span>
    <span class="muted small">${p.flight ? `${esc(p.flight.ident)} ${esc(p.flight.dep)} → ${esc(p.flight.arr)} · ${esc(p.flight.status)}` : ''}</span></div>`).join('') || '<p class="muted">Nobody else online.</p>');
  // New messages in the open conversation count as read while the panel shows them.
  const last = c.messages.length ? c.messages[c.messages.length - 1].id : null;
  if (panel === 'chat' && last !== lastMsg && lastMsg !== null && c.unread > 0) send({ cmd: 'chatOpen', key: c.current });
  lastMsg = last;
}

const toggle = (label, attrs, on) => `<label class="check"><input type="checkbox" ${attrs}${on ? ' checked' : ''}> ${label}</label>`;

function settings(s) {
  const st = s.settings;
  html('#settings', `<label>Sound output<select data-cmd="settings" data-field="audioDevice"><option value="-1">Default device</option>
      ${st.audioDevices.map((d, i) => `<option value="${i}"${i === st.audioDevice ? ' selected' : ''}>${esc(d)}</option>`).join('')}</select></label>
    <label>Announcement volume <input type="range" min="0" max="1" step="0.05" value="${st.announcementVolume}" data-cmd="settings" data-field="announcementVolume"></label>
    <label>Music volume <input type="range" min="0" max="1" step="0.05" value="${st.musicVolume}" data-cmd="settings" data-field="musicVolume"></label>
    ${toggle('Desktop notifications', 'data-cmd="settings" data-field="notifications"', st.notifications)}
    ${toggle('Sound for new messages', 'data-cmd="settings" data-field="messageSound"', st.messageSound)}
    ${st.aircraft ? toggle('Cabin announcements on the ' + esc(st.aircraft), 'data-cmd="settings" data-field="announcements"', st.announcements) : ''}
    <h3>Display</h3>
    ${toggle('Dark theme', 'data-cmd="theme" data-field="dark"', s.dark)}${toggle('Compact, always on top', 'data-cmd="compact"', s.compact)}
    <h3>GALSAVAN ${esc(s.version)}</h3>
    ${s.updatable ? `<div class="row"><button data-cmd="updateNow"${s.updateStatus === 'checking' || s.updateStatus === 'restarting' ? ' disabled' : ''}>Update now</button>
      <span class="muted">${esc({ checking: 'Checking…', latest: 'You have the latest version.', failed: 'Couldn’t check for updates.', restarting: 'Restarting…' }[s.updateStatus] || '')}</span></div>` : ''}
    <div class="row" style="margin-top:8px"><button data-cmd="openSite" data-path="">Airline website</button><button data-cmd="openLogs">Open logs</button>
    ${s.pilot ? '<button class="danger" data-cmd="signout">Sign out</button>' : ''}</div>`);
  $('#settings select').value = st.audioDevice;
}

function liveries(l) {
  html('#liveries', `${toggle('Install the airline’s liveries automatically', 'data-cmd="liveries" data-action="auto"', l.auto)}
    <div class="row"><span class="grow muted">${esc(l.message)}${l.lastCheck ? ' · checked ' + esc(l.lastCheck) : ''}</span>
    <button data-cmd="liveries" data-action="check"${l.running ? ' disabled' : ''}>${l.running ? 'Working…' : 'Check now'}</button></div>
    <h3>Community folders</h3>
    ${l.sims.map(m => `<div class="item"><div class="grow"><b>MSFS ${esc(m.key)}</b>${m.running ? ' <span class="warn small">running</span>' : ''}<br>
      <span class="small ${m.missing ? 'bad' : 'muted'}">${m.missing ? 'Not found: ' + esc(m.missing) : esc(m.found || 'Not found')}</span></div>
      ${l.canPick ? `<button data-cmd="liveries" data-action="pickFolder" data-sim="${esc(m.key)}">Choose…</button>` : ''}
      ${m.custom ? `<button data-cmd="liveries" data-action="resetFolder" data-sim="${esc(m.key)}">Reset</button>` : ''}</div>`).join('')}
    <h3>Fleets</h3>
    ${l.fleets.map(f => toggle(`${esc(f.name)} <span class="muted small">${f.items} liveries, ${f.mb} MB</span>`, `data-cmd="liveries" data-action="fleet" data-fleet="${esc(f.key)}"`, f.enabled)).join('') || '<p class="muted">No fleets.</p>'}
    <h3>Liveries</h3>
    ${l.items.map(i => `<div class="item">${i.image ? `<img src="${esc(i.image)}" alt="">` : ''}<div class="grow">${esc(i.title)}<br>
      <span class="small muted">${esc(i.fleetName)} · MSFS ${esc(i.sim)} · v${esc(i.version)} · ${i.mb} MB</span></div>
      <span class="small ${['failed', 'error', 'blocked'].includes(i.state) ? 'bad' : i.state === 'installed' ? 'ok' : 'muted'}" title="${esc(i.text)}">${esc(i.text || i.state)}</span></div>`).join('') || '<p class="muted">Nothing to install.</p>'}`);
}

function cabin(c) {
  if (!c) return;
  html('#cabin', `${toggle('Play announcements automatically', 'data-cmd="settings" data-field="announcements"', c.auto)}
    <p class="muted">Phase: ${esc(c.phase)}${c.nowPlaying ? ' · playing ' + esc(c.nowPlaying) : ''}</p>
    <div class="row"><button data-cmd="cabinSkip"${c.nowPlaying ? '' : ' disabled'}>Skip</button>
    <button data-cmd="cabinMusic" data-on="${!c.musicPlaying}">${c.musicPlaying ? 'Stop music' : 'Boarding music'}</button></div>
    <h3>Announcements</h3><div class="row">${c.types.map(t => `<button data-cmd="cabinPlay" data-type="${esc(t)}"${c.played.includes(t) ? ' class="on" title="Played"' : ''}>${esc(t)}</button>`).join('') || '<p class="muted">No announcements installed.</p>'}</div>`);
}

// ---- commands out -------------------------------------------------------------

document.addEventListener('click', e => {
  const el = e.target.closest('[data-cmd],[data-panel],#newChat');
  if (!el || el.tagName === 'INPUT' || el.tagName === 'SELECT' || el.disabled) return;
  if (el.tagName === 'A') e.preventDefault();
  if (el.id === 'newChat') { composeNew = true; return S && chat(S.chat); }
  if (el.dataset.panel !== undefined) return openPanel(el.dataset.panel);
  if (el.dataset.confirm && !confirm(el.dataset.confirm)) return;
  if (el.dataset.cmd === 'chatOpen') composeNew = false;
  e.stopPropagation();
  send(data(el));
});

document.addEventListener('change', e => {
  const el = e.target;
  if (!el.dataset.cmd) return;
  const o = data(el);
  o[el.dataset.field || 'on'] = el.type === 'checkbox' ? el.checked : Number(el.value);
  // The next state redraws the control, so it shows what the controller kept.
  for (let p = el; p; p = p.parentElement) p._h = undefined;
  send(o);
});

const form = (id, f) => $(id).addEventListener('submit', e => { e.preventDefault(); f(e.target); });
form('#signinForm', f => send({ cmd: 'signin', login: f.login.value, password: f.password.value }));
form('#divertForm', f => { send({ cmd: 'divert', icao: f.icao.value }); f.icao.value = ''; });
form('#fileForm', f => send({ cmd: 'file', notes: f.notes.value }));
form('#chatForm', f => {
  if (!f.body.value.trim() || !S || !S.chat) return;
  send(composeNew ? { cmd: 'chatSend', key: 'new', body: f.body.value, to: f.to.value.trim() } : { cmd: 'chatSend', key: S.chat.current, body: f.body.value });
  composeNew = false; f.body.value = ''; f.to.value = '';
});

if (wv) {
  wv.addEventListener('message', e => render(e.data));
  send({ cmd: 'ready' });
} else html('#loading', '<p class="muted center">GALSAVAN’s window shows this page.</p>');
