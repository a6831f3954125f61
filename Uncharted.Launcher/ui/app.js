'use strict';
// The launcher's page. Everything it knows comes from the backend as messages (schema, state,
// and one message per answer); everything it does is a command sent back. Each page has its
// own small render function, run again whenever what it shows has changed.

const $ = s => document.querySelector(s);

function el(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k === 'class') e.className = v;
    else if (k === 'key') e.dataset.key = v;
    else e[k] = v;
  }
  e.append(...kids.flat(9).filter(k => k != null && k !== false));
  return e;
}
const btn = (label, onclick, props) => el('button', Object.assign({ onclick }, props), label);
const tag = text => el('span', { class: 'tag' }, text);
function fill(sel, ...kids) {
  const e = typeof sel === 'string' ? $(sel) : sel;
  e.replaceChildren(...kids.flat(9).filter(k => k != null && k !== false));
  return e;
}

// -- the channel --

const send = o => window.external.sendMessage(JSON.stringify(o));
const cmd = (c, fields) => send(Object.assign({ t: 'cmd', c }, fields));
const set = (key, value) => cmd('set', { key, value });
const opt = (key, value) => cmd('opt', { key, value });
window.onerror = (msg, src, line) => send({ t: 'log', s: `page error: ${msg} (${src}:${line})` });

// What the backend last said. S is the state; the others are its answers, kept so a page can be
// drawn again when the state changes under it.
let schema = null, S = null, run = null, crash = null, upd = null, ctl = null, fsr4 = null;
let ver = null, hist = null, benchNow = {}, musicAsked = false, capturing = null;
const savesPage = { game: null, view: 'saves', saves: null, checkpoints: null, trophies: null };
let logLines = [];

// -- pages --

let cur = 'home';
const opened = {
  versions: () => cmd('versions.load'),
  bench: () => cmd('bench.history'),
  saves: () => loadSaves(),
  log: () => { $('#log').scrollTop = $('#log').scrollHeight; },
};
function go(p) {
  if (!$('#p-' + p)) p = 'home';
  cur = p;
  $('main').scrollTop = 0;
  document.querySelectorAll('.nav').forEach(b => b.classList.toggle('on', b.dataset.page === p));
  document.querySelectorAll('.page').forEach(s => s.classList.toggle('on', s.id === 'p-' + p));
  if (opened[p]) opened[p]();
}

function render() {
  if (!S) return;
  // A state can arrive while a text field is being typed in: its text and focus are kept.
  const a = document.activeElement, key = a && a.dataset.key, typed = key && a.value;
  const st = S.settings;
  document.documentElement.classList.toggle('text-large', st.launcher_text_size === 'large');
  document.documentElement.classList.toggle('text-larger', st.launcher_text_size === 'larger');
  $('.win').classList.toggle('rwide', !!st.rail_wide);
  fill('#version', 'Version ' + S.version);
  home(); game(); settings(); controls(); advanced(); bench();
  if (key) {
    const n = document.querySelector(`[data-key="${key}"]`);
    if (n) { n.value = typed; n.focus(); }
  }
}

const gameOf = key => S.games.find(g => g.key === key) || S.games[0];
const title = key => (gameOf(key) || {}).title || key;
// A chapter and its title; the tables' plain "Chapter N" for an unknown title is shown once.
const chapter = (n, t) => t && t !== `Chapter ${n}` ? `Chapter ${n} · ${t}` : `Chapter ${n}`;

// A game's picture with the player's crop: zoom around the point x, y (0..1 each).
function artImg(url, crop) {
  const c = Object.assign({ zoom: 1, x: .5, y: .5 }, crop);
  const img = el('img', { alt: '', onerror: () => { img.style.visibility = 'hidden'; } });
  if (url) img.src = url;
  img.style.objectPosition = `${c.x * 100}% ${c.y * 100}%`;
  img.style.transformOrigin = `${c.x * 100}% ${c.y * 100}%`;
  img.style.transform = `scale(${c.zoom})`;
  return el('div', { class: 'art' }, img);
}
const crops = () => S.settings.art_crops || {};
// The crop is applied only while art_<key> names the player's own picture.
const cropOf = key => S.settings['art_' + key] ? crops()[key] : null;

function home() {
  const st = S.settings, g = gameOf(S.start);
  const u = $('#update');
  u.hidden = !upd;
  if (upd) fill(u, el('b', {}, `Version ${upd.version} is available. `),
    upd.progress != null ? `Downloading… ${upd.progress}%` : [
      btn('Install', () => cmd('update.install'), { class: 'main' }), ' ',
      btn('What is new', () => cmd('update.notes'))]);
  const c = $('#crashed');
  c.hidden = !crash;
  if (crash) fill(c, el('p', { class: 'pre' }, crash), el('div', { class: 'row' },
    btn('Show the log', () => go('log')), btn('Open the log file', () => cmd('open', { what: 'log' })),
    btn('Dismiss', () => { crash = null; home(); })));

  fill('#cards', S.games.map(x => el('div', {
    class: 'card' + (x.key === S.start ? ' on' : '') + (x.available ? '' : ' gone'),
    onclick: () => x.key !== S.start && set('start', x.key),
  }, artImg(x.art, cropOf(x.key)), el('div', { class: 'txt' }, el('b', {}, x.title),
    el('span', { class: 'desc' }, !x.available ? 'Not in the game folder'
      : [x.version && 'version ' + x.version, x.unsupported ? 'no shader preparation for this version'
        : x.prepared === true ? 'shaders prepared' : x.prepared === false ? 'shaders not prepared' : null]
        .filter(Boolean).join(' · '))))));

  const status = run && run.status || S.status && S.status.text || '';
  fill('#status', el('span', { class: run && run.status ? 'gold' : (S.status || {}).kind || 'muted' }, status));
  // With play_main_menu off, Play goes straight on from the last save.
  const cont = S.cont, straight = !st.play_main_menu && cont;
  fill('#playrow', S.running
    ? btn('Stop', () => cmd('stop'), { class: 'main big' })
    : [btn(straight ? 'Continue' : 'Play', () => straight ? cmd('continue', { game: cont.game })
        : cmd('play', { game: S.start, prepare: false, collection: false, bench: false }), { class: 'main big' }),
       cont && !straight && btn('Continue', () => cmd('continue', { game: cont.game }))]);
  fill('#cont', cont ? 'Last save: ' + [cont.known ? chapter(cont.chapter, cont.chapterTitle) : cont.chapterTitle,
    cont.date].filter(Boolean).join(' · ') : '');

  const ps = S.prepStatus || {}, text = run && run.prep || ps.text || '';
  const pct = run && run.prep ? run.percent : ps.percent;
  fill('#prep', el('span', { class: ps.kind || '' }, text));
  $('#prepbar').hidden = !(pct >= 0);
  $('#prepbar > div').style.width = (pct || 0) + '%';
  fill('#preprow',
    g && g.prepared === true ? btn('Prepare again', () => cmd('prepAgain'), { disabled: S.running })
      : btn('Prepare', () => cmd('play', { game: S.start, prepare: true, collection: false, bench: false }),
        { disabled: S.running || !g || g.prepared == null || !!g.unsupported }),
    btn('Prepare all', () => cmd('prepareAll'), { disabled: S.running }));

  fill('#homefoot',
    el('label', {}, el('input', { type: 'checkbox', checked: !!st.launcher_music,
      onchange: e => set('launcher_music', e.target.checked) }), ' Menu music '),
    el('input', { type: 'range', min: 0, max: 100, step: 1, value: st.launcher_music_volume ?? 50,
      oninput: e => { $('#music').volume = e.target.value / 100; },
      onchange: e => set('launcher_music_volume', Number(e.target.value)) }),
    el('span', { class: 'grow' }),
    btn('Release notes', () => cmd('notes', { card: true })));
  music();
}

// The menu music plays while launcher_music is on and no game runs.
function music() {
  const a = $('#music'), st = S.settings;
  a.volume = (st.launcher_music_volume ?? 50) / 100;
  if (!st.launcher_music || S.running) a.pause();
  else if (a.getAttribute('src')) a.play().catch(() => {});
  else if (!musicAsked) { musicAsked = true; cmd('music'); }
}

// -- Game --

function folderRow(key, label, desc) {
  return el('div', { class: 'opt' }, el('div', {}, el('div', {}, label), el('div', { class: 'desc' }, desc),
    el('div', { class: 'row' },
      el('input', { type: 'text', key, value: S.settings[key] || '', placeholder: 'Not chosen',
        onchange: e => set(key, e.target.value) }),
      btn('Browse…', () => cmd('pickFolder', { key })),
      btn('Open', () => cmd('open', { what: key })))));
}

function game() {
  fill('#folders',
    folderRow('game_dir', 'Game folder', 'The folder with eboot.bin, or the one that holds all three games.'),
    S.games.map(g => folderRow('game_dir_' + g.key, title(g.key), 'Only when this game is in a folder of its own.')),
    folderRow('user_dir', 'Saves and shader cache', 'Empty: the port\'s own user folder.'));
  fill('#ready', S.ready);
  fill('#arts', S.games.map(g => el('div', { class: 'item' }, artImg(g.art, cropOf(g.key)),
    el('div', { class: 'grow' }, g.title),
    btn('Choose a picture…', () => cmd('art.pick', { key: g.key })),
    g.art && S.settings['art_' + g.key] && btn('Crop', () => cropDialog(g.key, g.art, 'current')),
    S.settings['art_' + g.key] && btn('Back to ours', () => cmd('art', { key: g.key, reset: true })))));
  fill('#shortcuts', btn('Desktop shortcut', () => cmd('shortcut')), btn('Add to Steam', () => cmd('steam', {})));
}

function cropDialog(key, url, source) {
  const c = Object.assign({ zoom: 1, x: .5, y: .5 }, crops()[key]);
  const view = el('div');
  const draw = () => fill(view, artImg(url, c));
  const slider = (name, label, min, max) => el('div', { class: 'row' }, el('span', { class: 'grow' }, label),
    el('input', { type: 'range', min, max, step: 0.01, value: c[name],
      oninput: e => { c[name] = Number(e.target.value); draw(); } }));
  draw();
  dialog('A picture for ' + title(key), [view, slider('zoom', 'Zoom', 1, 3),
    slider('x', 'Left to right', 0, 1), slider('y', 'Top to bottom', 0, 1)],
    [{ label: 'Save', main: true, run: () => cmd('art.save', { key, source, crop: c }) }, { label: 'Cancel' }]);
}

// -- Settings, drawn from the schema --

function shown(o) {
  // "a=1,b!=2": every condition on the game's settings must hold.
  return o.when.split(',').filter(Boolean).every(c => {
    const i = c.indexOf('='), not = c[i - 1] === '!';
    return ((S.store[c.slice(0, not ? i - 1 : i)] ?? '') === c.slice(i + 1)) !== not;
  });
}

function optCtl(o) {
  const v = S.store[o.key] ?? o.default, disabled = S.fixedEnv.includes(o.key);
  if (o.kind === 'toggle')
    return el('input', { type: 'checkbox', checked: v === '1', disabled, onchange: e => opt(o.key, e.target.checked ? '1' : '0') });
  if (o.kind === 'choice') {
    let vals = o.values;
    if (o.key === 'fullscreen_resolution') vals = vals.filter(x => S.fsres.includes(x[0]));
    if (o.key === 'upscaler') vals = vals.filter(x => S.aa.includes(x[0]));
    return el('select', { disabled, onchange: e => opt(o.key, e.target.value) },
      vals.map(([val, label]) => el('option', { value: val, selected: val === v }, label)));
  }
  if (o.kind === 'slider') {
    const [min, max, step, unit] = o.slider, out = el('span', { class: 'val' }, `${v} ${unit}`);
    return [el('input', { type: 'range', min, max, step, value: v, disabled,
      oninput: e => fill(out, `${e.target.value} ${unit}`), onchange: e => opt(o.key, e.target.value) }), out];
  }
  return el('input', { type: 'text', key: 'opt.' + o.key, value: v, disabled, onchange: e => opt(o.key, e.target.value) });
}

function optRow(o) {
  const fixed = S.fixedEnv.includes(o.key);
  return el('div', { class: 'opt' + (fixed ? ' off' : ''), hidden: !shown(o) },
    el('div', {}, el('div', {}, o.label), el('div', { class: 'desc' }, o.desc,
      fixed && ` Set by the environment (${o.env.join(', ')}).`)), optCtl(o));
}

const cap = s => s ? s[0].toUpperCase() + s.slice(1).replace(/_/g, ' ') : '';

function settings() {
  const d = S.display;
  fill('#chain', el('div', {}, 'Render chain: ', el('b', {}, S.chain && S.chain.text)),
    el('div', { class: 'desc' }, [d && `Display ${d.w} × ${d.h}` + (d.hz > 0 ? ` at ${d.hz} Hz` : ''),
      S.vram > 0 && `video memory ${S.vram} MiB`].filter(Boolean).join(' · ')),
    S.vramNote && el('p', { class: 'error' }, S.vramNote));
  if (!schema) return;
  // Grouped by page, then section, in the schema's order; options sharing a row sit side by side.
  const pages = new Map();
  for (const o of schema.options) {
    if (!pages.has(o.page)) pages.set(o.page, new Map());
    const secs = pages.get(o.page);
    if (!secs.has(o.section)) secs.set(o.section, []);
    const list = secs.get(o.section), last = list[list.length - 1];
    if (o.row && last && last.row === o.row) last.opts.push(o);
    else list.push({ row: o.row, opts: [o] });
  }
  fill('#options', [...pages].map(([p, secs]) => [el('h2', {}, cap(p)), [...secs].map(([s, rows]) =>
    [el('h3', {}, cap(s)), rows.map(r => r.opts.length > 1 ? el('div', { class: 'row' }, r.opts.map(o => el('div', { class: 'grow' }, optRow(o)))) : optRow(r.opts[0]))])]));
}

// -- Controls --

// The launcher's own settings (PageSettings): [key, label, min, max, step]; no range is a switch.
const FEEL = [
  ['mouse_look', 'Look around with the mouse'], ['mouse_invert_y', 'Invert the mouse up and down'],
  ['mouse_sensitivity', 'Mouse sensitivity', 0.1, 10, 0.1], ['mouse_aim_sensitivity', 'Sensitivity while aiming', 0.25, 4, 0.05],
  ['mouse_vertical', 'Vertical mouse speed', 0.25, 4, 0.05], ['mouse_camera_vertical', 'Vertical camera speed', 0.25, 8, 0.05],
  ['walk_speed', 'Walk speed (%)', 50, 100, 1], ['pad_invert_y', 'Invert the controller up and down'],
  ['pad_vibration', 'Controller vibration'], ['pad_vibration_strength', 'Vibration strength (%)', 0, 100, 1],
];

function setting(key, label, min, max, step, desc) {
  const v = S.settings[key];
  if (min == null)
    return el('div', { class: 'opt' }, el('div', {}, label, desc && el('div', { class: 'desc' }, desc)),
      el('input', { type: 'checkbox', checked: !!v, onchange: e => set(key, e.target.checked) }));
  const out = el('span', { class: 'val' }, String(v));
  return el('div', { class: 'opt' }, el('div', {}, label),
    el('input', { type: 'range', min, max, step, value: v, oninput: e => fill(out, e.target.value),
      onchange: e => set(key, Number(e.target.value)) }), out);
}

function controls() {
  fill('#controller', ctl ? [el('b', {}, ctl.name || 'No controller'), el('p', { class: 'muted' }, ctl.status)]
    : el('p', { class: 'muted' }, 'Looking for a controller…'),
    el('div', { class: 'row' }, btn('Look again', () => cmd('controller', { test: false })),
      ctl && ctl.canTest && btn('Test vibration', () => cmd('controller', { test: true }))));
  fill('#feel', FEEL.map(f => setting(...f)));
  fill('#keys', Object.entries(S.keys).map(([action, key]) => el('div', { class: 'opt' },
    el('div', {}, cap(action)), btn(capturing === action ? 'Press a key…' : key,
      () => { capturing = action; controls(); }, { class: 'key' + (capturing === action ? ' main' : '') }))),
    el('div', { class: 'row' }, btn('Default keys', () => set('key_bindings', {}))));
  if (!schema) return;
  const mine = S.settings.pad_bindings || {}, actions = [...schema.l_button_actions, ...schema.l_menu_action];
  fill('#pad', schema.l_pad_buttons.map(b => el('div', { class: 'opt' }, el('div', {}, cap(b)),
    el('select', { onchange: e => {
      const p = Object.assign({}, mine);
      if (e.target.value) p[b] = e.target.value; else delete p[b];
      set('pad_bindings', p);
    } }, el('option', { value: '' }, 'Default'),
      actions.map(a => el('option', { value: a, selected: mine[b] === a }, cap(a)))))),
    el('div', { class: 'row' }, btn('Default buttons', () => set('pad_bindings', {}))));
}

// A key or mouse button for the binding being changed, named as the game's input file names them.
function bind(name) {
  set('key_bindings', Object.assign({}, S.keys, { [capturing]: name }));
  capturing = null;
}
addEventListener('keydown', e => {
  if (!capturing) return;
  e.preventDefault();
  bind(e.code.replace(/^(Key|Digit)/, ''));
}, true);
addEventListener('mousedown', e => {
  if (!capturing || e.target.classList.contains('key')) return;
  e.preventDefault();
  bind(['MouseLeft', 'MouseMiddle', 'MouseRight'][e.button] || 'Mouse' + e.button);
}, true);
addEventListener('contextmenu', e => { if (capturing) e.preventDefault(); });

// -- Saves, checkpoints, trophies --

function loadSaves() {
  savesPage.game = savesPage.game || S && S.start || 'u1';
  const game = savesPage.game;
  if (savesPage.view === 'saves') cmd('saves', { game });
  else if (savesPage.view === 'checkpoints') cmd('checkpoints', { game });
  else cmd('trophies', { game, force: false });
  saves();
}

function saves() {
  if (!S) return;
  const game = savesPage.game;
  fill('#savegames', S.games.map(g => btn(g.title, () => { savesPage.game = g.key; loadSaves(); }, { class: g.key === game ? 'on' : '' })));
  fill('#saveviews', [['saves', 'Saves'], ['checkpoints', 'Checkpoints'], ['trophies', 'Trophies']].map(([v, label]) =>
    btn(label, () => { savesPage.view = v; loadSaves(); }, { class: v === savesPage.view ? 'on' : '' })));
  const m = savesPage[savesPage.view];
  if (!m || m.game !== game) return fill('#savelist', el('p', { class: 'muted' }, 'Loading…'));
  if (savesPage.view === 'saves') savesList(m);
  else if (savesPage.view === 'checkpoints') checkpointList(m);
  else trophyList(m);
}

function savesList(m) {
  const game = m.game;
  const item = (s, kind) => el('div', { class: 'item' }, artImg(s.picture || `img/${game}.jpg`),
    el('div', { class: 'grow' }, el('span', {}, s.known ? chapter(s.chapter, s.chapterTitle) : s.chapterTitle,
      s.playing && tag('being played'), s.new && tag('new')),
      el('span', { class: 'muted' }, [s.name, s.date].filter(Boolean).join(' · '))),
    btn('Load', () => cmd('saves.load', { game, kind, digit: s.digit })),
    btn('Delete', () => ask('Delete this save?', 'It cannot be brought back.',
      [{ id: 'yes', label: 'Delete', main: true }, { id: 'no', label: 'Cancel' }],
      id => id === 'yes' && cmd('saves.delete', { game, kind, digit: s.digit }))));
  fill('#savelist', el('div', { class: 'row' }, el('span', { class: 'grow muted' }, m.folder || ''),
    btn('Open folder', () => cmd('saves.open', { game }), { disabled: m.noFolder })),
  m.running ? el('p', { class: 'muted' }, 'Close the game to see its saves.')
    : m.noFolder ? el('p', { class: 'muted' }, 'No save folder for this game yet: play it once.')
    : [el('h3', {}, 'Games'), m.games.length ? m.games.map(s => item(s, 'game')) : el('p', { class: 'muted' }, 'No saves yet.'),
       m.practice.length > 0 && [el('h3', {}, 'Practice'), m.practice.map(s => item(s, 'practice'))],
       m.undo && [el('h3', {}, 'Undo: the game before the last checkpoint load'), item(m.undo, 'undo')]]);
}

function checkpointList(m) {
  fill('#savelist', m.nowName && el('p', { class: 'gold' }, 'Your save is at: ' + m.nowName.replace(/^(Chapter \d+) · \1\b/, '$1')),
    m.list.map(c => el('div', { class: 'item' + (c.row === m.nowRow ? ' now' : '') },
      el('div', { class: 'grow' }, el('span', {}, chapter(c.chapter, c.chapterTitle)),
        el('span', { class: 'muted' }, `Checkpoint ${c.number}: ${c.name}`)),
      btn('Play from here', () => cmd('checkpoints.play', { game: m.game, task: c.task })))));
}

const GRADES = { P: 'Platinum', G: 'Gold', S: 'Silver', B: 'Bronze' };
function trophyList(m) {
  const refresh = btn('Read again', () => cmd('trophies', { game: m.game, force: true }));
  if (m.none) return fill('#savelist', el('p', { class: 'muted' }, 'No trophy list for this game in its folder.'), refresh);
  const got = m.list.filter(t => t.when).length;
  fill('#savelist', el('div', { class: 'row' }, el('b', { class: 'grow' }, `${m.title} · ${got} of ${m.list.length}`), refresh),
    m.list.map(t => el('div', { class: 'item' + (t.when ? '' : ' locked') }, el('img', { src: t.icon, alt: '' }),
      el('div', { class: 'grow' }, el('span', {}, t.hidden && !t.when ? 'Hidden trophy' : t.name, tag(GRADES[t.grade] || t.grade)),
        el('span', { class: 'muted' }, t.hidden && !t.when ? '' : t.detail)),
      el('span', { class: 'muted' }, t.when || 'Locked'))));
}

// -- Benchmark --

// A new run clears what the last one showed.
function benchRun(quick) {
  benchNow = {};
  if (hist) hist.latest = null;
  cmd('bench', { quick });
}

function bench() {
  fill('#benchrow', btn('Run the benchmark', () => benchRun(false), { class: 'main', disabled: S.running }),
    btn('Quick speed check', () => benchRun(true), { disabled: S.running }));
  const f = benchNow.failed, d = benchNow.done, l = hist && hist.latest, p = hist && hist.previous;
  const box = $('#benchnow');
  box.hidden = !(S.running || benchNow.note || benchNow.fps || f || d || l);
  fill(box, S.running && el('p', { class: 'gold' }, run && run.status || 'The game is running.'),
    benchNow.note && el('p', { class: 'muted' }, benchNow.note),
    benchNow.fps && !d && el('p', {}, 'Now: ', el('b', {}, benchNow.fps), ' fps'),
    d && el('p', {}, el('b', {}, `Average ${d.avg} fps`), ` · low ${d.low} · worst ${d.worst} · ${d.windows} windows`),
    f && [el('p', { class: 'error' }, f.text),
      f.offer === 'prepare' && btn('Prepare the shaders', () => { benchNow = {}; bench(); cmd('play', { game: f.game, prepare: true, collection: false, bench: false }); }),
      f.offer === 'quick' && btn('Run the quick check instead', () => benchRun(true))],
    l && el('p', {}, el('b', {}, `Result: ${l.avg} fps average`), ` · 1% low ${l.low1} · worst ${l.worst} ms`,
      p && el('span', { class: 'muted' }, ` (before: ${p.avg} fps, ${p.time})`)));
  const runs = hist ? hist.history : [];
  fill('#benchhist', runs.length ? el('table', {}, el('tr', {}, ['When', 'Scene', 'Average', '1% low', 'Worst ms', 'Settings'].map(h => el('th', {}, h))),
    runs.map(r => el('tr', {}, [r.time, r.sceneName, r.avg, r.low1, r.worst, r.settings + (r.notComparable ? ' (not comparable)' : '')]
      .map(x => el('td', {}, x ?? ''))))) : el('p', { class: 'muted' }, 'No benchmark runs yet.'));
}

// -- Versions --

function versions() {
  const busy = ver.updating || ver.stuck;
  const n = $('#vnote');
  n.hidden = !ver.note;
  n.className = 'box ' + (ver.kind || '');
  fill(n, ver.note || '');
  fill('#vbody', el('p', {}, 'Installed: ', el('b', {}, ver.installed)),
    upd && el('div', { class: 'box gold' }, `Version ${upd.version} is available. `,
      upd.progress != null ? `Downloading… ${upd.progress}%` : btn('Install', () => cmd('update.install'), { class: 'main' })),
    el('div', { class: 'row' }, btn('Check for updates', () => cmd('update.check', { manual: true })),
      btn('Repair', () => cmd('versions.repair'), { disabled: ver.updating }),
      el('label', {}, el('input', { type: 'checkbox', checked: !!(S && S.settings.show_test_builds),
        onchange: e => set('show_test_builds', e.target.checked) }), ' Show test builds')),
    el('h2', {}, 'Releases'),
    // The message with the loaded list still says loading, so a list wins over that flag.
    ver.list.length ? ver.list.map(r => el('div', { class: 'item' }, el('span', { class: 'grow' }, r.name, r.test && tag('test')),
        r.installed ? tag('installed') : btn('Change to this', () => cmd('versions.change', { name: r.name }), { disabled: busy })))
      : el('p', { class: 'muted' }, ver.loading ? 'Loading the list…' : 'No list of releases.'),
    el('h2', {}, 'Kept versions'),
    ver.kept.length ? ver.kept.map(k => el('div', { class: 'item' }, el('span', { class: 'grow' }, k.version),
      btn('Go back to this', () => cmd('versions.back', { path: k.path }), { disabled: busy })))
      : el('p', { class: 'muted' }, 'None kept.'),
    ver.removable && btn(`Remove backups (${ver.mb} MB)`, () => cmd('versions.remove', {}), { disabled: ver.updating }));
}

// -- Log --

function addLog(text, max) {
  const pre = $('#log'), bottom = pre.scrollTop + pre.clientHeight >= pre.scrollHeight - 4;
  logLines.push(...text.replace(/\n$/, '').split('\n'));
  if (logLines.length > max) logLines = logLines.slice(-max);
  pre.textContent = logLines.join('\n');
  if (bottom) pre.scrollTop = pre.scrollHeight;
}

// -- Advanced --

function advanced() {
  const st = S.settings;
  fill('#adv',
    el('div', { class: 'opt' }, el('div', {}, 'Extra environment variables for the game',
      el('div', { class: 'desc' }, 'NAME=value pairs separated by spaces.'),
      el('input', { type: 'text', key: 'extra_env', value: st.extra_env || '', onchange: e => set('extra_env', e.target.value) }))),
    setting('check_updates', 'Check for updates when the launcher opens'),
    setting('close_on_play', 'Minimize the launcher while the game runs'),
    setting('play_main_menu', 'Play opens the main menu', null, null, null, 'Off: Play goes straight on from the last save.'),
    setting('notes_hide_after_update', 'Do not show the release notes after an update'),
    el('div', { class: 'opt' }, el('div', {}, 'Text size'), el('select', { onchange: e => set('launcher_text_size', e.target.value) },
      [['', 'Normal'], ['large', 'Large'], ['larger', 'Larger']].map(([v, l]) =>
        el('option', { value: v, selected: (st.launcher_text_size || '') === v }, l)))),
    setting('rail_wide', 'Wide page list'),
    el('div', { class: 'opt' }, el('div', {}, 'Portable', el('div', { class: 'desc' }, 'Keep the launcher\'s settings beside the launcher.')),
      el('input', { type: 'checkbox', checked: !!S.portable, onchange: e => set('portable', e.target.checked) })));
  fill('#advprep', setting('prep_unknown_versions', 'Prepare shaders for game versions the port does not know'));
  fill('#fsr4', fsr4 ? fsr4.text : S.fsr4);
  fill('#fsr4btn', btn('Download FSR 4', () => cmd('fsr4', {}), { disabled: !!(fsr4 && fsr4.busy) }));
  fill('#maint', btn('Clear the shader cache', () => cmd('clearCache')),
    btn('Read the settings again', () => cmd('refresh')),
    btn('Release notes', () => cmd('notes', { card: false })),
    btn('Reset everything', () => ask('Reset everything?', 'All settings go back to their defaults. Game folders, saves and pictures stay.',
      [{ id: 'yes', label: 'Reset', main: true }, { id: 'no', label: 'Cancel' }], id => cmd('reset', { id }))));
}

// -- toasts, dialogs, links --

function toast(text, kind) {
  const t = el('div', { class: 'toast ' + (kind || ''), onclick: () => t.remove() }, text);
  $('#toasts').append(t);
  setTimeout(() => t.remove(), kind === 'error' ? 12000 : 6000);
}

function dialog(head, body, buttons) {
  fill('#dialog', el('h2', {}, head), body, el('div', { class: 'row' }, buttons.map(b =>
    btn(b.label, () => { $('#shade').hidden = true; if (b.run) b.run(); }, { class: b.main ? 'main' : '' }))));
  $('#shade').hidden = false;
}

// Links to https pages in a text; a click on one goes out through `url`.
const linked = text => String(text).split(/(https:\/\/[^\s)<>"]+)/).map((part, i) => i % 2 ? el('a', { href: part }, part) : part);

function ask(head, text, buttons, pick) {
  dialog(head, el('p', { class: 'pre' }, linked(text)), buttons.map(b => ({ label: b.label, main: b.main, run: () => pick(b.id) })));
}

function notes(m) {
  dialog(m.afterUpdate ? 'What is new in this version' : 'Release notes',
    m.notes.length ? m.notes.map(n => [el('h3', {}, 'Version ' + n.version), el('p', { class: 'pre' }, linked(n.text))])
      : el('p', { class: 'muted' }, 'No release notes here.'), [{ label: 'Close', main: true }]);
}

document.addEventListener('click', e => {
  const a = e.target.closest('a[href]');
  if (!a) return;
  e.preventDefault();
  if (a.href.startsWith('https:')) cmd('url', { url: a.href });
});
document.querySelectorAll('.nav').forEach(b => b.onclick = () => go(b.dataset.page));
$('#win-min').onclick = () => send({ t: 'win', a: 'min' });
$('#win-close').onclick = () => send({ t: 'win', a: 'close' });
fill('#logrow', btn('Open the log file', () => cmd('open', { what: 'log' })), btn('Make a report', () => cmd('report')));

// -- what the backend says --

const on = {
  schema: m => { schema = m; render(); },
  state: m => { S = m; if (!S.running) run = null; else crash = null; render(); if (cur === 'saves') saves(); },
  toast: m => toast(m.text, m.kind),
  ask: m => ask(m.title, m.text, m.buttons, id => send({ t: 'cmd', c: m.reply, id, ctx: m.ctx })),
  go: m => go(m.page),
  notes,
  log: m => addLog(m.text, m.max),
  run: m => { run = m; if (S) { home(); bench(); } },
  crashed: m => { crash = m.text; if (S) home(); },
  cont: m => { if (S) { S.cont = m.cont; home(); } },
  bench: m => {
    if (m.note) benchNow = { note: m.note };
    if (m.live) benchNow.fps = m.fps;
    if (m.done) benchNow.done = m;
    if (m.failed) benchNow.failed = m;
    if (S) bench();
  },
  benchHistory: m => { hist = m; if (S) bench(); },
  versions: m => { ver = m; versions(); },
  update: m => { upd = m; if (S) home(); if (ver) versions(); },
  saves: m => { savesPage.saves = m; saves(); },
  checkpoints: m => { savesPage.checkpoints = m; saves(); },
  trophies: m => { savesPage.trophies = m; saves(); },
  artpicked: m => cropDialog(m.key, m.url, 'picked'),
  // WebKitGTK's media player does not load from the page's own scheme: the element gets a blob of it.
  music: m => { if (m.url) fetch(m.url).then(r => r.blob()).then(b => { $('#music').src = URL.createObjectURL(b); if (S) music(); }); },
  fsr4: m => { fsr4 = m; if (S) advanced(); },
  controller: m => { ctl = m; if (S) controls(); },
};

// The listener exists before "ready" goes out: the backend's first posts wait for it.
window.external.receiveMessage(s => {
  const m = JSON.parse(s);
  if (on[m.t]) on[m.t](m);
});
send({ t: 'ready' });
go(location.hash.slice(1) || 'home');
