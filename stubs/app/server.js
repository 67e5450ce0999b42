// Stand-in for the Evralin app (runs and tests only), started by the host as node <slot>/app/server.js.
// It serves start.json's health and shutdown paths and the update API the host and the updater call, and
// appends every request to requests.log in its working folder (data/app); app.pid names its process.
// update-config.json and update-scheduled.json in that folder, when present, are its update settings.
// A file `unhealthy` next to server.js (make-slot … unhealthy) makes the health path answer 503.
'use strict';
const fs = require('fs');
const http = require('http');

const port = Number(process.env.PORT || 3000);
const version = process.env.EVRALIN_SLOT_VERSION || 'unbekannt';
fs.writeFileSync('app.pid', String(process.pid));
const healthy = !fs.existsSync(`${__dirname}/unhealthy`);
const readJson = (file, fallback) => fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : fallback;

const server = http.createServer((req, res) => {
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
      default: return send(404, { error: 'unbekannt' });
    }
  });
});
server.listen(port, '127.0.0.1');
process.on('SIGTERM', () => process.exit(0));
