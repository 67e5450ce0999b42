// Stand-in for mongodump, mongorestore and mongosh (runs and tests only). Each finds the data folder of the
// running mongod stand-in through getCmdLineOpts and works on its files (<db>/<collection>.json); inside a container of
// the docker stand-in, MONGO_STANDIN_DBPATH names that folder instead.
// Archive: gzip of JSON {"<db>": {"<collection>": [documents]}}.
'use strict';
const fs = require('fs');
const path = require('path');
const vm = require('vm');
const zlib = require('zlib');
const { dbPathOf: askMongod, option } = require('./bson');

const readCollection = file => JSON.parse(fs.readFileSync(file, 'utf8'));
const collections = dir => fs.existsSync(dir) ? fs.readdirSync(dir).filter(f => f.endsWith('.json')).map(f => f.slice(0, -5)) : [];
const databases = dbPath => fs.readdirSync(dbPath, { withFileTypes: true }).filter(e => e.isDirectory()).map(e => e.name);
// "<db>.*" → db name
const dbOfPattern = ns => ns.endsWith('.*') ? ns.slice(0, -2) : ns;
const dbPathOf = async uri => process.env.MONGO_STANDIN_DBPATH || askMongod(uri);

async function dump(args) {
  const uri = option(args, '--uri');
  const dbPath = await dbPathOf(uri);
  const archive = {}, only = option(args, '--db');
  for (const db of databases(dbPath).filter(db => !only || db === only)) {
    archive[db] = Object.fromEntries(collections(path.join(dbPath, db)).map(c => [c, readCollection(path.join(dbPath, db, c + '.json'))]));
  }
  const gzip = zlib.gzipSync(JSON.stringify(archive));
  const file = option(args, '--archive'); // without a file name: to stdout
  if (file) fs.writeFileSync(file, gzip); else process.stdout.write(gzip);
}

async function restore(args) {
  const dbPath = await dbPathOf(option(args, '--uri'));
  const archive = JSON.parse(zlib.gunzipSync(fs.readFileSync(option(args, '--archive'))));
  const from = dbOfPattern(option(args, '--nsFrom') || option(args, '--nsInclude'));
  const to = dbOfPattern(option(args, '--nsTo') || from);
  const source = archive[from];
  if (!source) throw new Error(`archive holds no database ${from}`);
  fs.mkdirSync(path.join(dbPath, to), { recursive: true });
  for (const [name, documents] of Object.entries(source)) {
    fs.writeFileSync(path.join(dbPath, to, name + '.json'), JSON.stringify(documents));
    console.error(`${to}.${name}: ${documents.length} document(s) restored`);
  }
}

async function shell(args) {
  const uri = args.find(a => a.startsWith('mongodb://'));
  const dbPath = await dbPathOf(uri);
  const database = name => ({
    getSiblingDB: database,
    getCollectionInfos: () => collections(path.join(dbPath, name)).map(c => ({ name: c, type: 'collection' })),
    getCollection: c => ({ countDocuments: () => readCollection(path.join(dbPath, name, c + '.json')).length }),
    // the mongod stand-in is always the writable primary
    hello: () => ({ isWritablePrimary: true, ok: 1 }),
    stats: () => ({ db: name, dataSize: collections(path.join(dbPath, name)).reduce((sum, c) => sum + fs.statSync(path.join(dbPath, name, c + '.json')).size, 0) }),
  });
  const defaultDb = (/^mongodb:\/\/[^/]+\/([^?]+)/.exec(uri) || [])[1] || 'test';
  const result = vm.runInNewContext(option(args, '--eval'), { db: database(defaultDb), JSON, Object });
  if (result !== undefined) console.log(typeof result === 'string' ? result : JSON.stringify(result));
}

module.exports = tool => ({ mongodump: dump, mongorestore: restore, mongosh: shell })[tool](process.argv.slice(2))
  .catch(err => { console.error(err.message); process.exit(1); });
