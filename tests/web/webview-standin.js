// Test stand-in for WebView2's window.chrome.webview, loaded before the page's own script. It
// answers every command with the state below (two servers for the server commands, an error for
// vpn.disconnect), then clicks each control and writes what each click sent, and the notice the
// page showed, to #standin-result as JSON.
(() => {
  const events = new EventTarget();
  const sent = [];
  const server = (id, label, pingMs) => ({ id, label, city: label, host: '127.0.0.2', pingMs });
  const servers = [server('de-fra', 'Frankfurt', 12), server('nl-ams', 'Amsterdam', 20)];
  const state = {
    loggedIn: true, account: { accountId: '1001', planStatus: 'active' }, selectedServerId: 'de-fra',
    connection: { status: 'connected', server: servers[0], connectedAtMs: 1, killSwitch: true, exitIp: '203.0.113.7', rxBytes: 2048, txBytes: 512, verified: true },
    settings: { autoConnect: false, killSwitch: true, launchOnStartup: false }, version: '1.2.3', serviceOk: true,
  };
  const deliver = (data) => setTimeout(() => events.dispatchEvent(new MessageEvent('message', { data })));
  window.chrome = {
    webview: {
      addEventListener: (type, fn) => events.addEventListener(type, fn),
      postMessage(msg) {
        sent.push(msg);
        if (msg.cmd === 'vpn.disconnect') return deliver({ id: msg.id, ok: false, error: 'the service is not running' });
        const data = { 'servers.list': servers, 'servers.refresh': servers, 'network.repair': { message: 'network repaired' } }[msg.cmd] ?? state;
        deliver({ id: msg.id, ok: true, data });
      },
    },
  };
  const pause = () => new Promise((r) => setTimeout(r, 50));
  const text = (id) => document.getElementById(id).textContent;
  window.addEventListener('load', async () => {
    await pause();
    const result = { first: sent[0], status: text('status'), server: text('server'), exitIp: text('exit-ip'), traffic: text('traffic'), servers: document.querySelectorAll('#servers li').length, clicks: {}, notices: {} };
    const click = async (selector, act = (el) => el.click()) => {
      const from = sent.length;
      act(document.querySelector(selector));
      await pause();
      result.clicks[selector] = sent.slice(from).map((m) => m.args ? [m.cmd, m.args] : [m.cmd]);
      result.notices[selector] = text('notice');
    };
    for (const selector of ['#refresh-plan', '#refresh-servers', '#servers li:nth-child(2)', '#connect', '#set-killSwitch',
      '#set-autoConnect', '#set-launchOnStartup', '#repair', '#diagnostics', '#minimize', '#close', '#quit', '#site', '#logout']) await click(selector);
    deliver({ event: 'notice', data: { message: 'your plan has ended', warning: true } });
    await pause();
    result.pushedNotice = text('notice');
    deliver({ event: 'state', data: { ...state, loggedIn: false, account: null } });
    await pause();
    document.getElementById('account-input').value = ' 4242 ';
    result.loginShown = !document.getElementById('login').hidden;
    await click('#login-btn');
    document.body.insertAdjacentHTML('beforeend', '<pre id="standin-result"></pre>');
    document.getElementById('standin-result').textContent = JSON.stringify(result);
  });
})();
