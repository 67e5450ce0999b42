#!/usr/bin/env node
// Stand-in for the docker CLI (runs and tests only): the calls the setup's DockerCli makes — info, ps -a --format
// {{.Names}}, inspect -f <format>, start, stop, update --restart=<policy>, exec -e <VAR> … <container> sh -c <script> —
// answered from docker.json beside the path it is started as (a link to this file in the stand-in machine's folder):
//   {"daemon": "stopped"?, "containers": {"<name>": {"running", "restart", "env": ["K=V"], "ports": {PortBindings}, "data"}}}
// exec runs the script with the mongo tool stand-ins of stubs/mongodb working on the container's data folder.
// Each call is appended to docker.log beside docker.json (the script of an exec not).
'use strict';
const fs = require('fs');
const path = require('path');
const { spawnSync } = require('child_process');

const stateFile = path.join(path.dirname(process.argv[1]), 'docker.json');
const state = JSON.parse(fs.readFileSync(stateFile, 'utf8'));
const [command, ...args] = process.argv.slice(2);
const fail = message => { console.error(message); process.exit(1); };
const container = name => state.containers[name] || fail(`Error response from daemon: No such container: ${name}`);
const save = name => { fs.writeFileSync(stateFile, JSON.stringify(state, null, 2)); console.log(name); };
const pair = entry => entry.split(/=(.*)/s);
fs.appendFileSync(path.join(path.dirname(stateFile), 'docker.log'), process.argv.slice(2, command === 'exec' ? -1 : undefined).join(' ') + '\n');

if (state.daemon === 'stopped') fail('Cannot connect to the Docker daemon. Is the docker daemon running?');
switch (command) {
  case 'info': console.log(`Containers: ${Object.keys(state.containers).length}`); break;
  case 'ps': console.log(Object.keys(state.containers).join('\n')); break;
  case 'inspect': {
    const c = container(args[2]);
    const fields = { '.State.Running': c.running, '.HostConfig.RestartPolicy.Name': c.restart || 'no',
      '.Config.Env': c.env || null, '.HostConfig.PortBindings': c.ports || {} };
    console.log(args[1].replace(/\{\{(json )?([.\w]+)\}\}/g, (_, json, field) => json ? JSON.stringify(fields[field]) : String(fields[field])));
    break;
  }
  case 'start': case 'stop': container(args[0]).running = command === 'start'; save(args[0]); break;
  case 'update': container(args[1]).restart = args[0].slice('--restart='.length); save(args[1]); break;
  case 'exec': {
    const env = { PATH: process.env.PATH };
    while (args[0] === '-e') { const [key, value] = pair(args.splice(0, 2)[1]); env[key] = value ?? process.env[key] ?? ''; }
    const [name, shell, dashC, script] = args;
    const c = container(name);
    if (!c.running) fail(`Error response from daemon: container ${name} is not running`);
    for (const [key, value] of (c.env || []).map(pair)) env[key] ??= value;
    // Inside the container: the MongoDB tools (stand-ins) on its data folder.
    env.MONGO_STANDIN_DBPATH = c.data;
    const tools = ['mongosh', 'mongodump', 'mongorestore']
      .map(tool => `${tool}() { node '${path.join(__dirname, '..', 'mongodb', tool + '.js')}' "$@"; }\n`).join('');
    process.exit(spawnSync(shell, [dashC, tools + script], { stdio: 'inherit', env }).status ?? 1);
  }
  default: fail(`docker: '${command}' is not a docker command (stand-in)`);
}
