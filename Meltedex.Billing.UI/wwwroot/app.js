/*
 * The page functions the screens call through JS interop (IJSRuntime) and through
 * CoreWebView2.ExecuteScriptAsync: focus and scrolling, theme, accent and text size, the bulk
 * entry grids, the barcode wedge and scan box, downloads, the guided-tour card, the sidebar
 * reveal, entry motion and the caption translation round trip. Loaded by index.html before the
 * Blazor script.
 */
(() => {
  'use strict';

  // An element by id, or by CSS selector when the text starts like one.
  const find = target => !target ? null
    : /^[.#\[]/.test(target) ? document.querySelector(target) : document.getElementById(target);

  // Interop calls often run before the render that adds their element arrives: wait a few frames.
  const later = (lookup, act, tries = 30) => {
    const el = lookup();
    if (el) act(el);
    else if (tries > 0) requestAnimationFrame(() => later(lookup, act, tries - 1));
  };

  const focusables = box => [...box.querySelectorAll(
    'a[href],button:not([disabled]),input:not([disabled]):not([type=hidden]),select:not([disabled]),textarea:not([disabled]),[tabindex]:not([tabindex="-1"])')]
    .filter(el => el.offsetParent !== null);

  // Sets an input's value the way typing does, so the component's oninput handler sees it.
  const type = (input, value) => {
    input.value = value;
    input.dispatchEvent(new Event('input', { bubbles: true }));
  };

  const store = {
    get: key => { try { return localStorage.getItem(key); } catch { return null; } },
    set: (key, value) => { try { localStorage.setItem(key, value); } catch { } },
    remove: key => { try { localStorage.removeItem(key); } catch { } }
  };

  // ---- Focus and scrolling ----

  window.dalrovioFocus = id => later(() => find(id), el => el.focus());
  window.dalrovioFocusTop = selector => {
    window.scrollTo(0, 0);
    if (selector) later(() => find(selector), el => el.focus({ preventScroll: true }));
  };
  window.dalrovioScrollIntoView = id => later(() => find(id), el => el.scrollIntoView({ block: 'center' }));
  window.dalrovioScrollNearest = id => later(() => find(id), el => el.scrollIntoView({ block: 'nearest' }));
  window.dalrovioScrollStart = id => later(() => find(id), el => el.scrollIntoView({ block: 'start', behavior: 'smooth' }));
  window.dalrovioSetValue = (input, value) => { if (input) input.value = value ?? ''; };
  window.dalrovioAskFocusOption = () => later(() => document.querySelector('.askoptions button'), el => el.focus());
  window.dalrovioShowSuggestions = (id, selectText) => {
    const input = find(id);
    if (!input) return;
    if (selectText) input.select();
    try { input.showPicker(); } catch { /* the list opens on typing instead */ }
  };

  let remembered = null;
  window.dalrovioRememberFocus = () => { remembered = document.activeElement; };
  window.dalrovioRestoreFocus = () => {
    if (remembered && remembered.isConnected) remembered.focus();
    remembered = null;
  };

  // Keeps Tab inside a dialog: the target is the dialog (a selector) or a field in it (an id),
  // which then takes the focus.
  let trap = null;
  const trapBox = () => {
    const el = find(trap);
    return !el ? null : /^[.#\[]/.test(trap) ? el : el.closest('[role=dialog],[aria-modal=true]') || el;
  };
  window.dalrovioTrapFocus = target => {
    trap = target;
    later(trapBox, box => {
      if (box.contains(document.activeElement)) return;
      const start = /^[.#\[]/.test(target) ? focusables(box)[0] : find(target);
      if (start) start.focus();
    });
  };
  window.dalrovioReleaseTrap = () => { trap = null; };
  document.addEventListener('keydown', e => {
    if (e.key !== 'Tab' || !trap) return;
    const box = trapBox();
    const items = box ? focusables(box) : [];
    if (!items.length) return;
    const first = items[0], last = items[items.length - 1], inside = box.contains(document.activeElement);
    if (e.shiftKey && (!inside || document.activeElement === first)) { e.preventDefault(); last.focus(); }
    else if (!e.shiftKey && (!inside || document.activeElement === last)) { e.preventDefault(); first.focus(); }
  });

  // Escape with no dialog open asks the window to close the full-window screen; the window
  // itself decides (only a modal one, only with nothing unsaved).
  document.addEventListener('keydown', e => {
    if (e.key !== 'Escape' || e.defaultPrevented || document.querySelector('[aria-modal=true]')) return;
    window.chrome?.webview?.postMessage('dalrovio:exit-fullwindow');
  });

  // ---- Theme, accent and text size ----

  const root = document.documentElement;
  window.dalrovioToggleTheme = () => {
    root.dataset.theme = root.dataset.theme === 'dark' ? 'light' : 'dark';
    store.set('dalrovio.theme', root.dataset.theme);
  };
  window.dalrovioAccent = { apply: name => { root.dataset.accent = name; } };
  window.dalrovioTextSize = {
    apply: (size, remember) => {
      root.dataset.textSize = size;
      if (remember) store.set('dalrovio.textSize', size);
    }
  };
  // Every screen is its own page, so the saved choices are put back on each one.
  if (store.get('dalrovio.theme')) root.dataset.theme = store.get('dalrovio.theme');
  if (store.get('dalrovio.textSize')) root.dataset.textSize = store.get('dalrovio.textSize');

  // ---- Files ----

  window.dalrovioDownload = (fileName, contentType, text) => {
    const url = URL.createObjectURL(new Blob([text], { type: contentType }));
    const link = Object.assign(document.createElement('a'), { href: url, download: fileName });
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
  };

  // ---- Scanning ----

  // A barcode reader types like a keyboard, but with a few milliseconds between keys and Enter at
  // the end: such a burst goes to HandleBarcodeScan instead of the field it landed in.
  const wedge = { owner: null, ref: null, text: '', last: 0, field: null, before: '' };
  window.dalrovioBarcodeWedge = {
    attach: (owner, ref) => Object.assign(wedge, { owner, ref, text: '' }),
    detach: owner => { if (wedge.owner === owner) Object.assign(wedge, { owner: null, ref: null, text: '' }); },
    feedback: ok => beep(ok ? 880 : 220, ok ? 0.08 : 0.25)
  };
  window.addEventListener('keydown', e => {
    if (!wedge.ref) return;
    const now = performance.now();
    if (now - wedge.last > 35) {
      const field = e.target;
      Object.assign(wedge, { text: '', field, before: 'value' in field ? field.value : '' });
    }
    wedge.last = now;
    if (e.key === 'Enter') {
      if (wedge.text.length >= 4) {
        e.preventDefault();
        e.stopPropagation();
        if (wedge.field && 'value' in wedge.field) type(wedge.field, wedge.before);
        wedge.ref.invokeMethodAsync('HandleBarcodeScan', wedge.text);
      }
      wedge.text = '';
    } else if (e.key.length === 1 && !e.ctrlKey && !e.altKey) {
      wedge.text += e.key;
    }
  }, true);

  let audio = null;
  const beep = (frequency, seconds) => {
    try {
      audio ??= new AudioContext();
      const tone = audio.createOscillator();
      tone.frequency.value = frequency;
      tone.connect(audio.destination);
      tone.start();
      tone.stop(audio.currentTime + seconds);
    } catch { /* no sound device */ }
  };

  // The serial box: Enter hands the typed or scanned text to Scanned, and an inward box is
  // emptied for the next piece.
  window.dalrovioScanBox = (input, ref) => {
    input.addEventListener('keydown', e => {
      if (e.key !== 'Enter') return;
      e.preventDefault();
      const text = input.value;
      if (input.hasAttribute('data-clear-on-enter')) input.value = '';
      ref.invokeMethodAsync('Scanned', text);
    });
  };

  // ---- Bulk entry grids ----

  // Each grid is a table of inputs carrying data-row, data-col and data-field (and data-suggest
  // for a field with a suggestion list); its component takes the calls back.
  const grids = new Map();
  const gridOf = el => {
    for (const [id, grid] of grids) {
      const box = document.getElementById(id);
      if (box && box.contains(el)) return Object.assign(grid, { box });
    }
    return null;
  };
  const cell = (box, row, col) => box.querySelector(`input[data-row="${row}"][data-col="${col}"]`);
  const at = input => ({ row: +input.dataset.row, col: +input.dataset.col });
  const call = (grid, method, ...args) => grid.ref.invokeMethodAsync(method, ...args).catch(() => null);
  const focusCell = (grid, row, col) => later(() => cell(document.getElementById(grid.id) || document, row, col), el => el.focus());

  // The first suggestion that starts with what was typed, or null.
  const suggestion = (grid, input) => {
    const list = grid.suggestions[input.dataset.suggest];
    const typed = input.value.toLowerCase();
    return !list || !typed ? null
      : list.find(s => s.toLowerCase().startsWith(typed) && s.length > typed.length) || null;
  };
  const showGhost = (grid, input) => {
    const ghost = input.parentElement.querySelector('.bulkghost');
    if (!ghost) return;
    const match = suggestion(grid, input);
    ghost.textContent = match ? match.slice(input.value.length) : '';
  };

  // The next number after the cell above: 7 gives 8, INV-009 gives INV-010.
  const nextInSeries = text => text.replace(/(\d+)(?!.*\d)/, digits =>
    String(+digits + 1).padStart(digits.length, '0'));

  const selectRows = (grid, first, last) => {
    grid.selected = first === null ? null : [Math.min(first, last), Math.max(first, last)];
    grid.box.querySelectorAll('tr[data-row]').forEach(tr => {
      const row = +tr.dataset.row;
      tr.toggleAttribute('aria-selected', !!grid.selected && row >= grid.selected[0] && row <= grid.selected[1]);
    });
  };

  const onGridKey = async e => {
    const grid = gridOf(e.target);
    if (!grid) return;
    const key = e.key, ctrl = e.ctrlKey || e.metaKey;
    if (ctrl && key.toLowerCase() === 's') { e.preventDefault(); call(grid, 'SaveAll'); return; }
    if (key === 'Delete' && e.target === grid.box && grid.selected) {
      e.preventDefault();
      const [first, last] = grid.selected;
      selectRows(grid, null);
      call(grid, 'DeleteRows', first, last);
      return;
    }
    const input = e.target.matches('input[data-row]') ? e.target : null;
    if (!input) return;
    const { row, col } = at(input);
    const above = cell(grid.box, row - 1, col);
    const fill = (target, value) => { if (target && !target.readOnly) type(target, value); };
    if (key === 'Tab' && !e.shiftKey && input.dataset.suggest) {
      const match = suggestion(grid, input);
      if (match) {
        type(input, match);
        showGhost(grid, input);
        call(grid, 'SuggestionAccepted', row, input.dataset.field, match);
      }
    } else if (key === 'Enter' || key === 'ArrowDown') {
      e.preventDefault();
      if (!cell(grid.box, row + 1, col)) await call(grid, 'EnsureRows', row + 2);
      focusCell(grid, row + 1, col);
    } else if (key === 'ArrowUp' && row > 0) {
      e.preventDefault();
      focusCell(grid, row - 1, col);
    } else if (ctrl && e.shiftKey && key.toLowerCase() === 'd') {
      e.preventDefault();
      call(grid, 'DuplicateRow', row);
    } else if (ctrl && e.shiftKey && key.toLowerCase() === 'i') {
      e.preventDefault();
      if (above) fill(input, nextInSeries(above.value));
    } else if (ctrl && (key === '+' || key === '=')) {
      e.preventDefault();
      call(grid, 'InsertRow', row);
    } else if (ctrl && key.toLowerCase() === 'd') {
      e.preventDefault();
      if (above) fill(input, above.value);
    } else if (ctrl && key.toLowerCase() === 'r') {
      e.preventDefault();
      const left = cell(grid.box, row, col - 1);
      if (left) fill(input, left.value);
    } else if (key === 'F6') {
      e.preventDefault();
      const bad = [...grid.box.querySelectorAll('input[aria-invalid=true]')];
      const next = bad.find(el => +el.dataset.row > row || (+el.dataset.row === row && +el.dataset.col > col)) || bad[0];
      if (next) next.focus();
    }
  };

  // A block copied from a spreadsheet fills the cells from the focused one, rows added as needed.
  const onGridPaste = async e => {
    const grid = gridOf(e.target);
    const text = e.clipboardData?.getData('text/plain') ?? '';
    if (!grid || !e.target.matches('input[data-row]') || !/[\t\n]/.test(text.trim())) return;
    e.preventDefault();
    const rows = text.replace(/\r/g, '').replace(/\n$/, '').split('\n').map(line => line.split('\t'));
    const { row, col } = at(e.target);
    await call(grid, 'EnsureRows', row + rows.length);
    later(() => cell(grid.box, row + rows.length - 1, col), () => rows.forEach((values, i) =>
      values.forEach((value, j) => {
        const target = cell(grid.box, row + i, col + j);
        if (target && !target.readOnly) type(target, value.trim());
      })));
  };

  const onGridClick = e => {
    const grid = gridOf(e.target);
    const number = e.target.closest?.('th.rowno');
    if (!grid || !number || !number.parentElement.dataset.row) return;
    const row = +number.parentElement.dataset.row;
    selectRows(grid, e.shiftKey && grid.selected ? grid.selected[0] : row, row);
    grid.box.tabIndex = -1;
    grid.box.focus();
  };

  const onGridInput = e => {
    const grid = gridOf(e.target);
    if (grid && e.target.dataset?.suggest) showGhost(grid, e.target);
  };

  const onGridChange = e => {
    const grid = gridOf(e.target);
    if (grid && grid.validateCells && e.target.matches('input[data-row]'))
      call(grid, 'ValidateCell', +e.target.dataset.row, e.target.dataset.field);
  };

  const onGridFocus = e => {
    const grid = gridOf(e.target);
    if (grid && e.target.matches('input[data-row]')) grid.last = at(e.target);
  };

  const gridEvents = { keydown: onGridKey, paste: onGridPaste, click: onGridClick, input: onGridInput, change: onGridChange, focusin: onGridFocus };

  window.dalrovioBulkGrid = {
    // Called after each render that rebuilt the grid; suggestions come only when they changed.
    init: (id, ref, suggestions, existingNames, options) => {
      const first = !grids.size;
      const known = grids.get(id);
      const grid = known || { id, suggestions: {}, last: null, selected: null };
      Object.assign(grid, { ref, validateCells: !!options?.validateCells });
      if (suggestions) grid.suggestions = suggestions;
      grids.set(id, grid);
      if (first) for (const [name, handler] of Object.entries(gridEvents)) document.addEventListener(name, handler);
      if (!known && options?.autoFocus !== false) focusCell(grid, 0, 0);
      // A rebuilt grid loses the focused cell: it goes back to the last one used.
      else if (known && grid.last && document.activeElement === document.body) focusCell(grid, grid.last.row, grid.last.col);
    },
    refocus: (id, row, col) => { const grid = grids.get(id); if (grid) focusCell(grid, row, col); },
    focusSelector: selector => later(() => find(selector), el => el.focus()),
    dispose: id => {
      grids.delete(id);
      if (!grids.size) for (const [name, handler] of Object.entries(gridEvents)) document.removeEventListener(name, handler);
    },
    loadPreference: key => store.get('dalrovio.grid.columns.' + key),
    savePreference: (key, json) => store.set('dalrovio.grid.columns.' + key, json),
    loadDraft: key => store.get('dalrovio.grid.draft.' + key),
    saveDraft: (key, json) => store.set('dalrovio.grid.draft.' + key, json),
    clearDraft: key => store.remove('dalrovio.grid.draft.' + key)
  };

  // ---- Sidebar, motion and the guided tour ----

  window.meltedexSidebar = {
    reveal: key => later(() => document.querySelector(`[data-key="${CSS.escape(key)}"]`),
      el => el.scrollIntoView({ block: 'nearest', behavior: 'smooth' }))
  };

  const still = () => matchMedia('(prefers-reduced-motion: reduce)').matches;
  const entered = new WeakSet();
  window.meltedexMotion = {
    // The screen's blocks rise into place one after another.
    enter: box => {
      if (!box || still()) return;
      entered.add(box);
      [...box.children].forEach((el, i) => el.animate(
        [{ opacity: 0, transform: 'translateY(8px)' }, { opacity: 1, transform: 'none' }],
        { duration: 220, delay: Math.min(i, 8) * 40, easing: 'ease-out', fill: 'backwards' }));
    },
    enterOnce: box => { if (box && !entered.has(box)) window.meltedexMotion.enter(box); },
    // New figures fade in where the old ones stood.
    refresh: box => {
      if (box && !still()) box.animate([{ opacity: 0.4 }, { opacity: 1 }], { duration: 200, easing: 'ease-out' });
    }
  };

  // The card tells the window (MainForm) of its Back, Next and Stop, and of the step done on the
  // page: the click, change or value its completion names, watched until the card goes.
  let coachCard = null, coachTarget = null, coachWatch = null;
  const coachPost = type => window.chrome?.webview?.postMessage('dalrovio:coach:' + type);
  window.dalrovioCoachHide = () => {
    coachWatch?.abort();
    coachWatch = null;
    coachCard?.remove();
    coachCard = null;
    if (coachTarget) coachTarget.style.outline = '';
    coachTarget = null;
  };
  const coachDone = (step, el, watch) => {
    const done = () => { if (!watch.signal.aborted) { watch.abort(); coachPost('action'); } };
    if (step.completion === 'Click' || step.completion === 'Change') {
      el.addEventListener(step.completion.toLowerCase(), done, { signal: watch.signal });
      return;
    }
    const start = el.value, count = () => find(step.completionTarget)?.childElementCount ?? 0, before = count();
    const met = {
      PositiveNumber: () => Number(el.value) > 0,
      TargetValueChange: () => el.value !== start,
      TargetCountIncrease: () => count() > before,
      SelectedRecord: () => !!el.value && el.value !== start
    }[step.completion];
    if (!met) return;
    const timer = setInterval(() => { if (met()) done(); }, 250);
    watch.signal.addEventListener('abort', () => clearInterval(timer));
  };
  window.dalrovioCoachShow = step => {
    window.dalrovioCoachHide();
    const watch = coachWatch = new AbortController();
    coachCard = document.createElement('aside');
    coachCard.setAttribute('role', 'status');
    coachCard.style.cssText = 'position:fixed;right:16px;bottom:16px;z-index:100;max-width:360px;padding:12px 16px;'
      + 'background:#10223f;color:#fff;border-radius:8px;box-shadow:0 6px 24px rgba(0,0,0,.3);font-size:14px';
    const line = (tag, text) => { if (text) coachCard.appendChild(document.createElement(tag)).textContent = text; };
    line('small', step.guideTitle + (step.tourTitle ? ' · ' + step.tourTitle : ''));
    line('div', `${step.nowLabel} ${step.stepNo}/${step.stepCount}`);
    line('p', step.text);
    line('small', step.hint);
    const buttons = coachCard.appendChild(document.createElement('div'));
    const button = (label, type) => {
      const b = buttons.appendChild(document.createElement('button'));
      b.type = 'button';
      b.textContent = label;
      b.onclick = () => coachPost(type);
    };
    if (step.stepNo > 1) button(step.backLabel, 'back');
    if (step.allowNext) button(step.final ? step.doneLabel : step.nextLabel, 'next');
    button(step.stopLabel, 'stop');
    document.body.appendChild(coachCard);
    // A screen opened for this step may still be rendering its target: wait up to some seconds.
    if (step.selector) later(() => watch.signal.aborted ? null : find(step.selector), el => {
      coachTarget = el;
      el.style.outline = '3px solid #f5a25c';
      el.scrollIntoView({ block: 'nearest' });
      coachDone(step, el, watch);
    }, 600);
  };

  // ---- Caption translation ----

  // Visible captions go to the window as 'dalrovio:i18n:' + a JSON array; it answers with
  // dalrovioApplyTranslations(map). Each text node keeps the caption it was first given, so a
  // later language matches the source text, and a new text from the component starts over.
  const original = new WeakMap(), shown = new WeakMap(), requested = new Set();
  const captions = () => {
    const found = [], walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    for (let n; (n = walker.nextNode());) {
      if (!n.parentElement || n.parentElement.closest('script,style')) continue;
      if (shown.get(n) !== n.nodeValue) original.set(n, n.nodeValue);
      const caption = (original.get(n) || '').trim();
      if (/\p{L}/u.test(caption)) found.push([n, caption]);
    }
    return found;
  };
  window.dalrovioI18nScan = () => {
    const fresh = [];
    for (const [, caption] of captions())
      if (!requested.has(caption)) { requested.add(caption); fresh.push(caption); }
    if (fresh.length) window.chrome?.webview?.postMessage('dalrovio:i18n:' + JSON.stringify(fresh));
  };
  window.dalrovioApplyTranslations = map => {
    for (const [n, caption] of captions()) {
      if (map[caption] == null) continue;
      const raw = original.get(n);
      n.nodeValue = raw.match(/^\s*/)[0] + map[caption] + raw.match(/\s*$/)[0];
      shown.set(n, n.nodeValue);
    }
  };
  window.dalrovioResetTranslations = () => {
    requested.clear();
    window.dalrovioI18nScan();
  };
  let scanQueued = false;
  document.addEventListener('DOMContentLoaded', () => {
    new MutationObserver(() => {
      if (scanQueued) return;
      scanQueued = true;
      setTimeout(() => { scanQueued = false; window.dalrovioI18nScan(); }, 150);
    }).observe(document.body, { subtree: true, childList: true, characterData: true });
  });
})();
