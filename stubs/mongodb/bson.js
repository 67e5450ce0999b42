// Stand-in support for the MongoDB tools (runs and tests only): minimal BSON and OP_MSG for the stand-ins.
'use strict';
const net = require('net');

function encode(doc) {
  const parts = [];
  for (const [key, value] of Object.entries(doc)) {
    const name = Buffer.from(key + '\0', 'utf8');
    if (value === null || value === undefined) parts.push(Buffer.from([0x0a]), name);
    else if (typeof value === 'boolean') parts.push(Buffer.from([0x08]), name, Buffer.from([value ? 1 : 0]));
    else if (typeof value === 'number' && Number.isInteger(value) && Math.abs(value) < 2 ** 31) {
      const b = Buffer.alloc(4); b.writeInt32LE(value); parts.push(Buffer.from([0x10]), name, b);
    } else if (typeof value === 'number') {
      const b = Buffer.alloc(8); b.writeDoubleLE(value); parts.push(Buffer.from([0x01]), name, b);
    } else if (typeof value === 'string') {
      const s = Buffer.from(value + '\0', 'utf8'); const len = Buffer.alloc(4); len.writeInt32LE(s.length);
      parts.push(Buffer.from([0x02]), name, len, s);
    } else if (Array.isArray(value)) parts.push(Buffer.from([0x04]), name, encode(Object.fromEntries(value.map((v, i) => [String(i), v]))));
    else parts.push(Buffer.from([0x03]), name, encode(value));
  }
  const body = Buffer.concat(parts);
  const out = Buffer.alloc(body.length + 5);
  out.writeInt32LE(out.length); body.copy(out, 4);
  return out;
}

function decode(buf, asArray = false) {
  const doc = {};
  let pos = 4;
  const end = buf.readInt32LE(0) - 1;
  while (pos < end) {
    const type = buf[pos++];
    const nameEnd = buf.indexOf(0, pos);
    const name = buf.toString('utf8', pos, nameEnd);
    pos = nameEnd + 1;
    switch (type) {
      case 0x01: doc[name] = buf.readDoubleLE(pos); pos += 8; break;
      case 0x02: { const len = buf.readInt32LE(pos); doc[name] = buf.toString('utf8', pos + 4, pos + 3 + len); pos += 4 + len; break; }
      case 0x03: case 0x04: { const len = buf.readInt32LE(pos); doc[name] = decode(buf.subarray(pos, pos + len), type === 0x04); pos += len; break; }
      case 0x08: doc[name] = buf[pos++] === 1; break;
      case 0x0a: doc[name] = null; break;
      case 0x10: doc[name] = buf.readInt32LE(pos); pos += 4; break;
      case 0x12: doc[name] = Number(buf.readBigInt64LE(pos)); pos += 8; break;
      default: throw new Error(`BSON type ${type} not supported`);
    }
  }
  return asArray ? Object.values(doc) : doc;
}

function opMsg(requestId, responseTo, doc) {
  const body = encode(doc);
  const header = Buffer.alloc(21);
  header.writeInt32LE(21 + body.length, 0);
  header.writeInt32LE(requestId, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(2013, 12);
  return Buffer.concat([header, body]);
}

/** Reads OP_MSG messages from a socket: onMessage(requestId, doc). */
function readMessages(socket, onMessage) {
  let pending = Buffer.alloc(0);
  socket.on('data', chunk => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const message = pending.subarray(0, length);
      pending = pending.subarray(length);
      if (message.readInt32LE(12) === 2013 && message[20] === 0) onMessage(message.readInt32LE(4), decode(message.subarray(21)));
    }
  });
}

/** One command against 127.0.0.1:port; resolves with the reply document. */
function command(port, doc) {
  return new Promise((resolve, reject) => {
    const socket = net.connect(port, '127.0.0.1', () => socket.write(opMsg(1, 0, doc)));
    readMessages(socket, (_, reply) => { socket.end(); resolve(reply); });
    socket.on('error', reject);
  });
}

/** Port of a mongodb:// URI (first host). */
function portOf(uri) {
  const m = /^mongodb:\/\/(?:[^@/]*@)?[^:/,]+:(\d+)/.exec(uri);
  return m ? Number(m[1]) : 27017;
}

/** The data folder of the mongod behind the URI, asked through getCmdLineOpts. */
async function dbPathOf(uri) {
  const reply = await command(portOf(uri), { getCmdLineOpts: 1, $db: 'admin' });
  return reply.parsed.storage.dbPath;
}

function option(args, name) {
  const i = args.indexOf(name);
  if (i >= 0) return args[i + 1];
  const inline = args.find(a => a.startsWith(name + '='));
  return inline ? inline.slice(name.length + 1) : undefined;
}

module.exports = { encode, decode, opMsg, readMessages, command, portOf, dbPathOf, option };
