// Stand-in for the local service src/server.js of the install bundle: only what LocalService and
// HostForm call, in plain Node.js. HTTPS on PORT with the PEM files at CERT_PATH and KEY_PATH; every
// request needs the host token; exit code 75 tells LocalService that the port is taken.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const https = require('https');

const env = process.env;
let sharing = false;
let stopping = false;

function readJson(path, fallback) {
  return fs.existsSync(path) ? JSON.parse(fs.readFileSync(path, 'utf8')) : fallback;
}

const routes = {
  'GET /api/host/status': () => ({
    control: env.ENABLE_TRACKPAD === '1' && env.MAC_REMOTE_NATIVE_INPUT === '1' ? 'ready' : 'off',
    voice: env.AUDIO_ROUTE_DEVICE || 'off',
    screen: sharing ? 'sharing' : 'idle'
  }),
  'GET /api/config': () => ({
    hotkey: readJson(env.MAC_REMOTE_CONFIG_PATH, {}).hotkey || 'control+shift+d',
    trackpadReady: fs.existsSync(env.MAC_REMOTE_POINTER_HELPER_PATH)
  }),
  'POST /api/config': body => {
    if (!body.hotkey) return [400, { error: '快捷键不能为空' }];
    fs.writeFileSync(env.MAC_REMOTE_CONFIG_PATH, JSON.stringify({ hotkey: body.hotkey }));
    return { hotkey: body.hotkey };
  },
  'POST /api/pairing/code': () => ({
    code: crypto.randomBytes(8).toString('hex'),
    expiresAt: Date.now() + 5 * 60 * 1000
  }),
  'GET /api/pairing/devices': () => ({
    devices: readJson(env.MAC_REMOTE_PAIRING_PATH, { devices: [] }).devices.map(({ id, name }) => ({ id, name }))
  }),
  'POST /api/pairing/revoke': body => {
    const pairing = readJson(env.MAC_REMOTE_PAIRING_PATH, { devices: [] });
    const devices = pairing.devices.filter(device => device.id !== body.id);
    if (devices.length === pairing.devices.length) return [404, { error: '未找到该设备' }];
    fs.writeFileSync(env.MAC_REMOTE_PAIRING_PATH, JSON.stringify({ ...pairing, devices }));
    return { ok: true };
  },
  'POST /api/screen/stop': () => {
    sharing = false;
    return { ok: true };
  },
  'POST /api/host/stop': () => {
    stopping = true;
    return { ok: true };
  }
};

const server = https.createServer({ cert: fs.readFileSync(env.CERT_PATH), key: fs.readFileSync(env.KEY_PATH) }, (request, response) => {
  let text = '';
  request.setEncoding('utf8');
  request.on('data', chunk => { text += chunk; });
  request.on('end', () => {
    const route = routes[`${request.method} ${request.url}`];
    let result;
    if (request.headers['x-macremote-host-token'] !== env.MAC_REMOTE_HOST_TOKEN) result = [401, { error: '未授权' }];
    else if (!route) result = [404, { error: '未找到' }];
    else {
      try {
        result = route(JSON.parse(text || '{}'));
      } catch (error) {
        result = [400, { error: '请求无效' }];
      }
    }
    const [status, body] = Array.isArray(result) ? result : [200, result];
    console.log(`${request.method} ${request.url} ${status}`);
    response.writeHead(status, { 'content-type': 'application/json; charset=utf-8', connection: 'close' });
    // Connections are not kept alive, so a pooled socket that the service has closed is never reused.
    response.end(JSON.stringify(body), () => stopping && process.exit(0));
  });
});
server.on('error', error => {
  console.error(error.message);
  process.exit(error.code === 'EADDRINUSE' ? 75 : 1);
});
server.listen(Number(env.PORT), () => console.log(`listening on ${env.PORT}`));
