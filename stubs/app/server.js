// Stand-in for the Evralin app (runs and tests only), started by the host as node <slot>/app/server.js.
// It serves start.json's health and shutdown paths and the update API the host and the updater call, and
// appends every request to requests.log in its working folder (data/app); app.pid names its process.
// update-config.json and update-scheduled.json in that folder, when present, are its update settings.
// Like the app, it makes its own certificate (key.pem, cert.pem, self-signed for localhost, by openssl) and answers TLS on
// the same port as plain HTTP; over it the setup registers the initial account (kept in accounts.json).
// A file `unhealthy` next to server.js (make-slot … unhealthy) makes the health path answer 503.
'use strict';
const fs = require('fs');
const http = require('http');
const https = require('https');
const net = require('net');
const { execFileSync } = require('child_process');

const port = Number(process.env.PORT || 3000);
const version = process.env.EVRALIN_SLOT_VERSION || 'unbekannt';
fs.writeFileSync('app.pid', String(process.pid));
const healthy = !fs.existsSync(`${__dirname}/unhealthy`);
const readJson = (file, fallback) => fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : fallback;

const handler = (req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    fs.appendFileSync('requests.log', `${req.method} ${req.url} ${body}\n`);
    const send = (status, json) => { res.writeHead(status, { 'content-type': 'application/json' }); res.end(JSON.stringify(json)); };
    switch (`${req.method} ${req.url}`) {
      case 'GET /api/health': return send(healthy ? 200 : 503, { status: healthy ? 'ok' : 'unhealthy', version });
      case 'POST /api/shutdown': res.on('finish', () => process.exit(0)); return send(200, { stopping: true });
      case 'GET /api/update/config': return send(200, readJson('update-config.json', { mode: 'manual', nightlyWindow: null }));
      case 'GET /api/update/scheduled': return send(200, readJson('update-scheduled.json', { _id: `update-${version}`, scheduled: null, applied: false }));
      case 'POST /api/update/apply': case 'POST /api/update/info': return send(200, { ok: true });
      case 'GET /api/account-registrations/available': return send(200, !fs.existsSync('accounts.json'));
      case 'POST /api/account-registrations': {
        const { user, password } = JSON.parse(body || '{}');
        if (fs.existsSync('accounts.json')) return send(409, { message: 'Es ist bereits ein Konto eingerichtet.' });
        if (!user || !password) return send(400, { message: 'Benutzer und Passwort fehlen.' });
        fs.writeFileSync('accounts.json', JSON.stringify([{ user, password }]));
        return send(201, { user });
      }
      default: return send(404, { error: 'unbekannt' });
    }
  });
};

if (!fs.existsSync('cert.pem')) {
  execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', 'key.pem', '-out', 'cert.pem',
    '-days', '365', '-subj', '/CN=localhost'], { stdio: 'ignore' });
}
const plain = http.createServer(handler);
const secure = https.createServer({ key: fs.readFileSync('key.pem'), cert: fs.readFileSync('cert.pem') }, handler);
// Ein TLS-Handshake beginnt mit 0x16; alles andere ist HTTP.
net.createServer(socket => socket.once('data', first => {
  socket.pause();
  socket.unshift(first);
  (first[0] === 0x16 ? secure : plain).emit('connection', socket);
  process.nextTick(() => socket.resume());
})).listen(port, '127.0.0.1');
process.on('SIGTERM', () => process.exit(0));
