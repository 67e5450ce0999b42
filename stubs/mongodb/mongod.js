#!/usr/bin/env node
// Stand-in for mongod (runs and tests only): answers OP_MSG hello, ping, getCmdLineOpts and shutdown on 127.0.0.1;
// its data are JSON files under --dbpath (<db>/<collection>.json), kept by the stand-in tools.
'use strict';
const fs = require('fs');
const net = require('net');
const path = require('path');
const { opMsg, readMessages, option } = require('./bson');

const args = process.argv.slice(2);
const dbPath = path.resolve(option(args, '--dbpath') || 'data');
const port = Number(option(args, '--port') || 27017);
const logPath = option(args, '--logpath');
fs.mkdirSync(dbPath, { recursive: true });
const storage = path.join(dbPath, 'storage.json');
if (!fs.existsSync(storage)) fs.writeFileSync(storage, JSON.stringify({ engine: 'stand-in', createdAt: new Date().toISOString() }));
const lock = path.join(dbPath, 'mongod.lock');
fs.writeFileSync(lock, String(process.pid));
const log = line => { if (logPath) fs.appendFileSync(logPath, `${new Date().toISOString()} ${line}\n`); };

function stop(code) {
  try { fs.unlinkSync(lock); } catch { }
  log('shutdown');
  process.exit(code);
}

const server = net.createServer(socket => {
  socket.on('error', () => { });
  readMessages(socket, (requestId, doc) => {
    const name = Object.keys(doc)[0];
    let reply;
    switch (name) {
      case 'hello': case 'isMaster': case 'ismaster':
        reply = { helloOk: true, isWritablePrimary: true, maxWireVersion: 21, ok: 1 }; break;
      case 'ping': reply = { ok: 1 }; break;
      case 'getCmdLineOpts':
        reply = { argv: ['mongod', ...args], parsed: { storage: { dbPath }, net: { port } }, ok: 1 }; break;
      case 'shutdown':
        socket.end(opMsg(0, requestId, { ok: 1 }), () => stop(0)); return;
      default:
        reply = { ok: 0, errmsg: `no such command: '${name}'`, code: 59 };
    }
    socket.write(opMsg(0, requestId, reply));
  });
});
server.on('error', err => { log(`listen failed: ${err.message}`); stop(48); });
server.listen(port, '127.0.0.1', () => log(`waiting for connections on port ${port}, pid ${process.pid}`));
process.on('SIGTERM', () => stop(0));
process.on('SIGINT', () => stop(0));
