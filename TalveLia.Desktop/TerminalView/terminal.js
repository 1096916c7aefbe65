'use strict';
// Terminal page for MainWindow (both panes) and MonitorTerminalPanel. The host posts JSON messages
// and gets JSON back through chrome.webview; output is acknowledged per sequence, because the host
// reads the next chunk from the server only after the ack (and drops the session after 15 s).
const host = window.chrome.webview;
const send = message => host.postMessage(message);
const term = new Terminal({
  allowTransparency: true, cursorBlink: true, scrollback: 10000, fontSize: 14,
  fontFamily: '"Cascadia Mono", Consolas, "Courier New", monospace',
  // OSC 8 hyperlinks open only through the host, which checks them with UrlGuard.
  linkHandler: { activate: (event, url) => send({ type: 'openUrl', url }) }
});
const fit = new FitAddon.FitAddon(), search = new SearchAddon.SearchAddon();
term.loadAddon(fit);
term.loadAddon(search);
term.open(document.getElementById('term'));

const encoder = new TextEncoder();
const find = document.getElementById('find'), findText = document.getElementById('findText');
let generation = null, connected = false, hotkeys = new Map(), theme = {}, background = null;

function toBase64(bytes) {
  let text = '';
  for (let i = 0; i < bytes.length; i += 8192) text += String.fromCharCode.apply(null, bytes.subarray(i, i + 8192));
  return btoa(text);
}

function fromBase64(data) {
  const text = atob(data), bytes = new Uint8Array(text.length);
  for (let i = 0; i < text.length; i++) bytes[i] = text.charCodeAt(i);
  return bytes;
}

// 16,384 bytes encode to 21,848 base64 characters, the most the host accepts in one message.
function sendInput(bytes, requestId) {
  if (!connected || generation === null) return;
  for (let i = 0; i < bytes.length; i += 16384)
    send({ type: 'input', generation, data: toBase64(bytes.subarray(i, i + 16384)), ...(requestId ? { requestId } : {}) });
}

term.onData(data => sendInput(encoder.encode(data)));
term.onBinary(data => sendInput(Uint8Array.from(data, c => c.charCodeAt(0) & 255)));
term.onResize(({ cols, rows }) => send({ type: 'resize', cols, rows }));
new ResizeObserver(() => fit.fit()).observe(document.getElementById('term'));

// Same form as the host's ResolveHotkey: Ctrl, Alt, Shift, then A–Z, 0–9 or F1–F12, read from the
// physical key so that the keyboard layout does not matter.
function gesture(event) {
  if (event.metaKey) return null;
  const key = /^Key([A-Z])$|^Digit(\d)$|^(F\d{1,2})$/.exec(event.code);
  return key && [event.ctrlKey && 'Ctrl', event.altKey && 'Alt', event.shiftKey && 'Shift', key[1] || key[2] || key[3]].filter(Boolean).join('+');
}

function copySelection() {
  const text = term.getSelection();
  send(text.length > 1048576 ? { type: 'copyTooLarge' } : { type: 'copy', text });
}

// Hotkeys, paste and copy go to the host instead of the terminal. The clipboard is read by the
// host, which can also attach images and files from it.
term.attachCustomKeyEventHandler(event => {
  if (event.type !== 'keydown') return true;
  const action = hotkeys.get(gesture(event));
  const ctrl = event.ctrlKey && !event.altKey && !event.metaKey;
  if (action) {
    if (!event.repeat) send({ type: 'hotkey', action });
  } else if (ctrl && event.code === 'KeyV' || event.shiftKey && !event.ctrlKey && event.code === 'Insert') {
    if (!event.repeat) send({ type: 'paste', generation });
  } else if (ctrl && (event.code === 'KeyC' || event.code === 'Insert') && term.hasSelection()) {
    copySelection();
  } else return true;
  event.preventDefault();
  return false;
});

// Plain URLs in the output become links; cells are mapped so wide characters keep positions right.
term.registerLinkProvider({
  provideLinks(y, done) {
    const line = term.buffer.active.getLine(y - 1), cells = [];
    let text = '';
    for (let x = 0; line && x < line.length; x++) {
      const cell = line.getCell(x), chars = cell && cell.getWidth() ? cell.getChars() || ' ' : '';
      text += chars;
      for (let i = 0; i < chars.length; i++) cells.push(x + 1);
    }
    const links = [...text.matchAll(/https?:\/\/[^\s<>"'`]+[^\s<>"'`.,;:!?)\]}]/g)].map(match => ({
      text: match[0],
      range: { start: { x: cells[match.index], y }, end: { x: cells[match.index + match[0].length - 1], y } },
      activate: (event, url) => send({ type: 'openUrl', url })
    }));
    done(links.length ? links : undefined);
  }
});

addEventListener('dragover', event => { event.preventDefault(); event.dataTransfer.dropEffect = 'copy'; });
addEventListener('drop', event => {
  event.preventDefault();
  const files = event.dataTransfer.files;
  if (!files.length) send({ type: 'dropEmpty' });
  else if (!host.postMessageWithAdditionalObjects) send({ type: 'dropUnsupported' });
  else host.postMessageWithAdditionalObjects({ type: 'dropFiles', generation }, files);
});

findText.addEventListener('input', () => search.findNext(findText.value, { incremental: true }));
findText.addEventListener('keydown', event => {
  if (event.key === 'Enter') event.shiftKey ? search.findPrevious(findText.value) : search.findNext(findText.value);
  else if (event.key === 'Escape') { find.hidden = true; term.clearSelection(); term.focus(); }
  else return;
  event.preventDefault();
});

function setConnected(value) {
  connected = value;
  document.body.classList.toggle('offline', !value);
}

// With an image the terminal background turns transparent (same colour, alpha 0) over the body,
// which keeps the theme colour, so the image shows between them.
function paint() {
  const layer = document.getElementById('bg'), image = background;
  document.body.style.background = theme.background || '#0b0f15';
  layer.style.display = image ? 'block' : 'none';
  if (image) Object.assign(layer.style, {
    backgroundImage: `url("${image.animate ? image.animatedDataUrl : image.staticDataUrl}")`,
    opacity: image.opacity, backgroundSize: image.fit === 'tile' ? 'auto' : image.fit,
    backgroundRepeat: image.fit === 'tile' ? 'repeat' : 'no-repeat'
  });
  const clear = /^#[0-9a-f]{6}$/i.test(theme.background || '') ? theme.background + '00' : 'transparent';
  term.options.theme = image ? { ...theme, background: clear } : theme;
  fit.fit();
}

host.addEventListener('message', ({ data: message }) => {
  switch (message.type) {
    case 'reset':
      // A new session: everything tagged with an older generation is ignored from now on.
      generation = message.generation;
      setConnected(false);
      term.reset();
      break;
    case 'connection':
      if (message.generation === undefined || message.generation === generation) setConnected(!!message.connected);
      break;
    case 'output': {
      const ack = () => send({ type: 'ack', sequence: message.sequence });
      if (message.generation !== null && message.generation === generation) term.write(fromBase64(message.data), ack);
      else ack();
      break;
    }
    case 'pasteText': {
      // Inserted like a terminal paste, without Enter; a requestId is confirmed once all chunks are sent.
      if (message.generation !== generation || !connected) break;
      let text = String(message.text).replace(/\r?\n/g, '\r');
      if (term.modes.bracketedPasteMode) text = '\x1b[200~' + text + '\x1b[201~';
      sendInput(encoder.encode(text), message.requestId);
      if (message.requestId) send({ type: 'pasted', requestId: message.requestId, generation });
      break;
    }
    case 'focus':
      term.focus();
      break;
    case 'openFind':
      find.hidden = false;
      findText.focus();
      findText.select();
      break;
    case 'hotkeys':
      hotkeys = new Map((message.bindings || []).filter(b => b.gesture).map(b => [b.gesture, b.action]));
      break;
    case 'appearance':
      theme = message.theme || {};
      if (message.fontSize) term.options.fontSize = message.fontSize;
      term.options.minimumContrastRatio = message.minimumContrastRatio || 1;
      // Absent keeps the image, null clears it, a full object sets it, { animate } only switches motion.
      if ('terminalBackground' in message) {
        const next = message.terminalBackground;
        background = !next ? null : 'staticDataUrl' in next ? next : background && { ...background, animate: next.animate };
      }
      paint();
      break;
  }
});

// The host starts at 80×24, the terminal's own size, so only a change from it is reported.
fit.fit();
send({ type: 'ready' });
