// The page's logic: every control sends a Bridge command through window.chrome.webview, and every
// state that comes back, as a reply or a push, is drawn again.
const webview = window.chrome.webview;
const pending = new Map();
let nextId = 1;
let state = null;

const $ = (id) => document.getElementById(id);

function send(cmd, args) {
  const id = nextId++;
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    webview.postMessage(args === undefined ? { id, cmd } : { id, cmd, args });
  });
}

// Runs a command; a state in the reply is drawn, an error reply is shown.
async function run(cmd, args) {
  try {
    const data = await send(cmd, args);
    if (data && typeof data.loggedIn === 'boolean') show(data);
    return data;
  } catch (e) {
    notify(e.message, true);
  }
}

webview.addEventListener('message', (e) => {
  const msg = e.data;
  if (msg.event === 'state') show(msg.data);
  else if (msg.event === 'notice') notify(msg.data.message, msg.data.warning);
  else if (pending.has(msg.id)) {
    const p = pending.get(msg.id);
    pending.delete(msg.id);
    msg.ok ? p.resolve(msg.data) : p.reject(new Error(msg.error));
  } else if (msg.ok === false) notify(msg.error, true);
});

function notify(message, warning) {
  const n = $('notice');
  n.textContent = message;
  n.className = warning ? 'warn' : '';
  n.hidden = false;
  clearTimeout(notify.timer);
  notify.timer = setTimeout(() => (n.hidden = true), 8000);
}

function bytes(n) {
  if (n < 1024) return n + ' B';
  if (n < 1024 * 1024) return (n / 1024).toFixed(1) + ' KB';
  return (n / 1024 / 1024).toFixed(1) + ' MB';
}

function show(s) {
  const wasLoggedIn = state?.loggedIn;
  state = s;
  $('version').textContent = 'v' + s.version;
  $('service-down').hidden = s.serviceOk;
  $('login').hidden = s.loggedIn;
  $('main').hidden = !s.loggedIn;
  if (!s.loggedIn) return;
  $('account-id').textContent = s.account.accountId;
  $('plan').textContent = s.account.planStatus || 'none';
  const c = s.connection;
  $('status').textContent = c.status + (c.killSwitch && c.status !== 'disconnected' ? ' · kill switch on' : '');
  $('server').textContent = c.server ? (c.server.label || c.server.city) : '—';
  $('exit-ip').textContent = c.exitIp ? c.exitIp + (c.verified ? ' (protected)' : ' (not verified)') : '—';
  $('traffic').textContent = '↓ ' + bytes(c.rxBytes) + ' ↑ ' + bytes(c.txBytes);
  $('connect').textContent = c.status === 'disconnected' ? 'connect' : 'disconnect';
  for (const key of ['autoConnect', 'killSwitch', 'launchOnStartup']) $('set-' + key).checked = s.settings[key];
  if (!wasLoggedIn) send('servers.list').then(showServers, () => {});
  else markSelected();
}

function showServers(servers) {
  const list = $('servers');
  list.replaceChildren(...servers.map((server) => {
    const li = document.createElement('li');
    li.dataset.id = server.id;
    const name = document.createElement('span');
    name.textContent = server.label + ' · ' + server.city;
    const ping = document.createElement('span');
    ping.textContent = server.pingMs == null ? '—' : server.pingMs + ' ms';
    li.append(name, ping);
    li.addEventListener('click', () => run('servers.select', { serverId: server.id }));
    return li;
  }));
  markSelected();
}

function markSelected() {
  for (const li of $('servers').children) li.classList.toggle('selected', li.dataset.id === state.selectedServerId);
}

$('login-form').addEventListener('submit', (e) => {
  e.preventDefault();
  run('auth.login', { accountId: $('account-input').value.trim() });
});
$('logout').addEventListener('click', () => run('auth.logout'));
$('refresh-plan').addEventListener('click', () => run('auth.refresh'));
$('refresh-servers').addEventListener('click', async () => {
  const servers = await run('servers.refresh');
  if (servers) showServers(servers);
});
$('connect').addEventListener('click', () => run(state.connection.status === 'disconnected' ? 'vpn.connect' : 'vpn.disconnect'));
for (const key of ['autoConnect', 'killSwitch', 'launchOnStartup'])
  $('set-' + key).addEventListener('change', (e) => run('settings.set', { key, value: e.target.checked }));
$('repair').addEventListener('click', async () => {
  const r = await run('network.repair');
  if (r) notify(r.message, false);
});
$('diagnostics').addEventListener('click', async () => {
  try {
    await send('diagnostics.copy');
    notify('diagnostics copied to the clipboard', false);
  } catch (e) {
    notify(e.message, true);
  }
});
$('minimize').addEventListener('click', () => run('window.minimize'));
$('close').addEventListener('click', () => run('window.close'));
$('quit').addEventListener('click', () => run('app.quit'));
$('site').addEventListener('click', (e) => {
  e.preventDefault();
  run('open.external', { url: e.currentTarget.href });
});

run('app.init');
