// Stand-in for the Electron host (ElectronNET.Host of ElectronNET.API 13.5.1). The Electron binary
// can't be installed here, so this plain Node.js program does the host's part: it runs the socket.io
// server the .NET program connects to, starts the .NET program with /electronPort=N
// /electronWebPort=M, and answers its calls (windows, menu, dialogs, notifications, IPC, app exit).
// No person or renderer sits at a window here: a loopback HTTP control endpoint stands in for both.
// Protocol: shared/notes/electron-host.md. Usage and control API: README.md beside this file.
'use strict';
const http = require('http');
const net = require('net');
const { spawn } = require('child_process');

const log = (...parts) => {
    const line = parts.map(p => (typeof p === 'string' ? p : JSON.stringify(p))).join(' ');
    process.stderr.write(`[ElectronHost] ${line.length > 300 ? line.slice(0, 300) + '...' : line}\n`);
};

function parseArgs(argv) {
    const opts = { cwd: process.cwd(), controlPort: 0, webPort: 0, command: [] };
    for (let i = 0; i < argv.length; i++) {
        if (argv[i] === '--') { opts.command = argv.slice(i + 1); break; }
        else if (argv[i] === '--cwd') opts.cwd = argv[++i];
        else if (argv[i] === '--control-port') opts.controlPort = Number(argv[++i]);
        else if (argv[i] === '--web-port') opts.webPort = Number(argv[++i]);
        else throw new Error(`unknown argument ${argv[i]}`);
    }
    if (opts.command.length === 0) throw new Error('usage: node main.js --cwd <appdir> [--control-port P] [--web-port M] -- <command> [args...]');
    return opts;
}

// Listens on host:port; resolves to the bound port, or null when that address family is missing.
function listen(server, port, host) {
    return new Promise((resolve, reject) => {
        const onError = err => {
            server.removeListener('listening', onListening);
            if (err.code === 'EADDRNOTAVAIL' || err.code === 'EAFNOSUPPORT') resolve(null); else reject(err);
        };
        const onListening = () => { server.removeListener('error', onError); resolve(server.address().port); };
        server.once('error', onError).once('listening', onListening);
        server.listen(port, host);
    });
}

// The .NET side says "localhost", which may resolve to 127.0.0.1 or ::1: a port must be free on both.
async function freePort(exclude) {
    for (;;) {
        const a = net.createServer(), b = net.createServer();
        const port = await listen(a, 0, '127.0.0.1');
        const ok = !exclude.includes(port) && await listen(b, port, '::1').then(() => true, () => false);
        a.close(); if (b.listening) b.close();
        if (ok) return port;
    }
}

// ---- what the "desktop" holds ----
const state = {
    windows: new Map(), nextWindowId: 1, menu: null, channels: new Set(), quitOnAllClosed: true,
    sent: [], dialogs: [], seq: 0, queues: { open: [], save: [], message: [] },
};
let socket = null;       // the .NET program's socket.io connection
let waiters = [];        // GET ...&wait=ms requests waiting for a record

function record(list, item) {
    list.push({ seq: ++state.seq, time: new Date().toISOString(), ...item });
    const ready = waiters; waiters = []; ready.forEach(w => w());
}

function emit(event, ...args) {
    log('->', event, ...args);
    if (socket) socket.emit(event, ...args);
}

// What a renderer does with a URL: fetch it, so /windows shows whether the page answered.
function load(win, url) {
    win.url = url; win.status = null; win.loadError = null;
    if (!/^https?:/i.test(url)) return;
    fetch(url, { signal: AbortSignal.timeout(15000) })
        .then(res => { win.status = res.status; return res.arrayBuffer(); })
        .catch(err => { win.loadError = String(err.cause ? err.cause.message || err.cause.code : err.message); });
}

// As Electron does: 'close' (not on destroy), 'closed', BrowserWindowClosed, and quit when none is left.
function closeWindow(id) {
    const win = state.windows.get(Number(id));
    if (!win || win.closed) return false;
    if (!win.destroyed && win.registered.includes('close')) emit(`browserWindow-close${win.id}`);
    win.closed = true;
    if (win.registered.includes('closed')) emit(`browserWindow-closed${win.id}`);
    const open = [...state.windows.values()].filter(w => !w.closed).map(w => w.id);
    emit('BrowserWindowClosed', open);
    // Electron quits then; a second's grace lets the program's own close handler run first.
    if (open.length === 0 && state.quitOnAllClosed) setTimeout(() => quit('all windows closed'), 1000);
    return true;
}

function findMenuItem(items, label) {
    const plain = s => String(s || '').replace(/&/g, '').trim().toLowerCase();
    for (const item of items || []) {
        if (item.id && plain(item.label) === plain(label)) return item;
        const found = findMenuItem(item.submenu, label);
        if (found) return found;
    }
    return null;
}

// ---- the socket.io side: every event of ElectronNET.API that this program uses ----
const win = id => state.windows.get(Number(id && typeof id === 'object' ? id.id : id)) || { registered: [] };
const handlers = {
    createBrowserWindow(options, url) {
        const w = { id: state.nextWindowId++, options, title: (options && options.title) || '', shown: !!(options && options.show !== false),
            maximized: false, alwaysOnTop: false, menuRemoved: false, reloads: 0, closed: false, registered: [] };
        state.windows.set(w.id, w);
        load(w, url || '');
        emit('BrowserWindowCreated', w.id);
    },
    'register-browserWindow-ready-to-show'(id) {
        win(id).registered.push('ready-to-show');
        setTimeout(() => { if (!win(id).closed) emit(`browserWindow-ready-to-show${id}`); }, 100);
    },
    'register-browserWindow-close'(id) { win(id).registered.push('close'); },
    'register-browserWindow-closed'(id) { win(id).registered.push('closed'); },
    'register-browserWindow-unresponsive'(id) { win(id).registered.push('unresponsive'); },
    'register-webContents-crashed'(id) { win(id).registered.push('crashed'); }, // never crashes here
    'webContents-session-clearCache'(id, guid) { emit(`webContents-session-clearCache-completed${guid}`); },
    browserWindowShow(id) { win(id).shown = true; },
    browserWindowHide(id) { win(id).shown = false; },
    browserWindowMaximize(id) { win(id).maximized = true; },
    browserWindowReload(id) { const w = win(id); w.reloads++; if (w.url) load(w, w.url); },
    browserWindowClose(id) { closeWindow(id); },
    browserWindowDestroy(id) { win(id).destroyed = true; closeWindow(id); },
    browserWindowRemoveMenu(id) { win(id).menuRemoved = true; },
    browserWindowLoadURL(id, url) { const w = win(id); if (w.id) load(w, url); },
    browserWindowSetTitle(id, title) { win(id).title = title; },
    browserWindowSetAlwaysOnTop(id, flag) { win(id).alwaysOnTop = !!flag; },
    showOpenDialog(w, options, guid) {
        let answer = state.queues.open.length ? state.queues.open.shift() : [];
        if (!Array.isArray(answer)) answer = answer ? [String(answer)] : [];
        record(state.dialogs, { kind: 'open', windowId: w && w.id, options, answer });
        emit(`showOpenDialogComplete${guid}`, answer);
    },
    showSaveDialog(w, options, guid) {
        const answer = String((state.queues.save.length ? state.queues.save.shift() : '') || '');
        record(state.dialogs, { kind: 'save', windowId: w && w.id, options, answer });
        emit(`showSaveDialogComplete${guid}`, answer);
    },
    showMessageBox(a, b, c) {
        const withWindow = a && typeof a === 'object' && 'id' in a;
        const [w, options, guid] = withWindow ? [a, b, c] : [null, a, b];
        let answer = state.queues.message.length ? state.queues.message.shift() : 0;
        if (Array.isArray(answer)) answer = [Number(answer[0]) || 0, !!answer[1]];
        else if (answer && typeof answer === 'object') answer = [Number(answer.response) || 0, !!answer.checkboxChecked];
        else answer = [Number(answer) || 0, false];
        record(state.dialogs, { kind: 'message', windowId: w && w.id, options, answer });
        emit(`showMessageBoxComplete${guid}`, answer);
    },
    showErrorBox(title, content) { record(state.dialogs, { kind: 'error', title, content }); },
    createNotification(options) { record(state.dialogs, { kind: 'notification', options }); },
    'menu-setApplicationMenu'(template) { state.menu = template; },
    'quit-app-window-all-closed-event'(flag) { state.quitOnAllClosed = !!flag; },
    appExit(code) { quit('appExit', Number(code) || 0); },
    appQuit() { quit('appQuit'); },
    appCommandLineHasSwitch() { emit('appCommandLineHasSwitchCompleted', false); },
    appCommandLineGetSwitchValue() { emit('appCommandLineGetSwitchValueCompleted', ''); },
    registerIpcMainChannel(channel) { state.channels.add(channel); },
    registerOnceIpcMainChannel(channel) { state.channels.add(channel); },
    removeAllListenersIpcMainChannel(channel) { state.channels.delete(channel); },
    sendToIpcRenderer(w, channel, ...data) {
        record(state.sent, { channel, payload: data.length === 1 ? data[0] : data, args: data, windowId: w && w.id });
    },
};

function onConnection(s) {
    log('.NET program connected', s.id);
    socket = s;
    s.use((packet, next) => {
        log('<-', ...packet, handlers[packet[0]] ? '' : '(not handled)');
        next();
    });
    for (const [event, fn] of Object.entries(handlers)) {
        s.on(event, (...args) => { try { fn(...args); } catch (err) { log('error in', event, err.stack); } });
    }
    s.on('disconnect', reason => { log('.NET program disconnected:', reason); if (socket === s) socket = null; });
}

// ---- the control endpoint: the person and the renderer ----
function listQuery(list, key, query) {
    const after = Number(query.get('after') || 0), value = query.get(key);
    return list.filter(r => r.seq > after && (!value || r[key] === value));
}

// Answers at once when something matches (or no wait was asked), else at the first match or after ms.
function waitFor(find, ms) {
    const found = find();
    if (found.length || !(ms > 0)) return Promise.resolve(found);
    return new Promise(resolve => {
        const check = () => { const f = find(); if (f.length) { clearTimeout(timer); resolve(f); } else waiters.push(check); };
        const timer = setTimeout(() => { waiters = waiters.filter(w => w !== check); resolve(find()); }, Math.min(ms, 600000));
        waiters.push(check);
    });
}

async function control(req, res, body) {
    const url = new URL(req.url, 'http://127.0.0.1');
    const route = `${req.method} ${url.pathname}`;
    const wait = Number(url.searchParams.get('wait') || 0);
    const input = body ? JSON.parse(body) : {};
    const reply = (code, value) => { res.writeHead(code, { 'Content-Type': 'application/json' }); res.end(JSON.stringify(value, null, 1) + '\n'); };
    switch (route) {
        case 'POST /ipc':
            if (!socket) return reply(409, { error: '.NET program not connected' });
            if (!state.channels.has(input.channel)) return reply(409, { error: `channel ${input.channel} not registered (yet)` });
            log('renderer ->', input.channel, input.payload);
            emit(input.channel, [null, input.payload]);
            return reply(200, { ok: true });
        case 'POST /menu': {
            if (!socket) return reply(409, { error: '.NET program not connected' });
            const item = input.id ? { id: String(input.id) } : findMenuItem(state.menu, input.label);
            if (!item) return reply(404, { error: `no menu item labelled ${input.label}` });
            emit('menuItemClicked', item.id);
            return reply(200, { ok: true, id: item.id });
        }
        case 'POST /dialog':
            if (!state.queues[input.kind]) return reply(400, { error: 'kind must be open, save or message' });
            state.queues[input.kind].push(input.answer);
            return reply(200, { ok: true, queued: state.queues[input.kind].length });
        case 'POST /close-window':
            return closeWindow(input.id) ? reply(200, { ok: true }) : reply(404, { error: `no open window ${input.id}` });
        case 'GET /sent':
            return reply(200, await waitFor(() => listQuery(state.sent, 'channel', url.searchParams), wait));
        case 'GET /dialogs':
            return reply(200, await waitFor(() => listQuery(state.dialogs, 'kind', url.searchParams), wait));
        case 'GET /windows':
            return reply(200, [...state.windows.values()].map(({ options, registered, ...w }) => w));
        case 'GET /menu':
            return reply(200, state.menu);
        case 'GET /state':
            return reply(200, { electronPort: ports.electron, webPort: ports.web, controlPort: ports.control, childPid: child && child.pid,
                connected: !!socket, channels: [...state.channels], queued: Object.fromEntries(Object.entries(state.queues).map(([k, q]) => [k, q.length])) });
        default:
            return reply(404, { error: `no route ${route}` });
    }
}

// ---- the .NET program's life ----
const ports = {};
let child = null, quitting = false, exitCode = null; // exitCode: set by appExit(code), else the child's

function quit(reason, code) {
    if (quitting) return;
    quitting = true;
    if (code !== undefined) exitCode = code;
    log(`quitting (${reason}): ending the .NET program`);
    if (!child || child.exitCode !== null || child.signalCode) return process.exit(exitCode || 0);
    child.kill('SIGTERM');
    setTimeout(() => { log('.NET program still running: SIGKILL'); child.kill('SIGKILL'); }, 10000).unref();
}

async function main() {
    const opts = parseArgs(process.argv.slice(2));
    const io = require('socket.io')();
    const server = http.createServer();
    io.attach(server);
    io.on('connection', onConnection);
    for (;;) { // one port, on 127.0.0.1 and (where it exists) ::1, which forwards to it
        ports.electron = await listen(server, 0, '127.0.0.1');
        const v6 = net.createServer(c => {
            const t = net.connect(ports.electron, '127.0.0.1');
            c.pipe(t).pipe(c);
            c.on('error', () => t.destroy()); t.on('error', () => c.destroy());
        });
        if (await listen(v6, ports.electron, '::1').then(() => true, () => false)) break;
        await new Promise(r => server.close(r));
    }
    ports.web = opts.webPort || await freePort([ports.electron]);
    const controlServer = http.createServer((req, res) => {
        let body = '';
        req.setEncoding('utf8').on('data', d => { body += d; }).on('end', () => control(req, res, body).catch(err => {
            res.writeHead(400, { 'Content-Type': 'application/json' }); res.end(JSON.stringify({ error: err.message }) + '\n');
        }));
    });
    ports.control = await listen(controlServer, opts.controlPort, '127.0.0.1');
    console.log(`ElectronHost control: http://127.0.0.1:${ports.control}`);
    console.log(`ElectronHost web: http://localhost:${ports.web}`);

    const [command, ...args] = opts.command;
    args.push(`/electronPort=${ports.electron}`, `/electronWebPort=${ports.web}`);
    log(`starting in ${opts.cwd}:`, [command, ...args].join(' '));
    child = spawn(command, args, { cwd: opts.cwd, stdio: ['ignore', 'inherit', 'inherit'] });
    child.on('error', err => { log('cannot start the .NET program:', err.message); process.exit(127); });
    child.on('exit', (code, signal) => {
        log(`.NET program exited (code ${code}, signal ${signal})`);
        process.exit(exitCode !== null ? exitCode : code !== null ? code : 128 + (require('os').constants.signals[signal] || 0));
    });
    for (const sig of ['SIGINT', 'SIGTERM']) {
        process.on(sig, () => { if (quitting && child) child.kill('SIGKILL'); else quit(sig); });
    }
}

main().catch(err => { log(err.message); process.exit(2); });
