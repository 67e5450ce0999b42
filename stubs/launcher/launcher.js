#!/usr/bin/env node
// Stand-in for the EvralinLauncher service (runs and tests only): starts `<agent> host --root <DataRoot> --slot
// <InstallRoot>/versions/<active>` with EVRALIN_STOP_EVENT, stops it on SIGTERM/SIGINT, and when the host ends
// with 10 flips `current` to flip-request.json's slot, writes state/launcher.json and starts the host again.
// It flips back to the previous slot when flip-request.json says `rollback`, or when the host on a freshly flipped,
// not yet confirmed slot ends with an error or is not healthy within --confirm-timeout seconds (default 300);
// every rollback flip writes state/rollback.json (everHealthy = lastFlipConfirmed) for the host's RestoreEngine.
//   launcher.js --install-root <I> --data-root <D> [--confirm-timeout <s>] -- <agent command…>   (e.g. -- dotnet ZalneTro.dll)
'use strict';
const fs = require('fs');
const path = require('path');
const { spawn } = require('child_process');

const args = process.argv.slice(2);
const opt = name => args[args.indexOf(name) + 1];
const installRoot = path.resolve(opt('--install-root'));
const dataRoot = path.resolve(opt('--data-root'));
const confirmTimeout = args.includes('--confirm-timeout') ? Number(opt('--confirm-timeout')) : 300;
const agent = args.slice(args.indexOf('--') + 1);
const stateFile = path.join(dataRoot, 'state', 'launcher.json');
const flipFile = path.join(dataRoot, 'state', 'flip-request.json');
const rollbackFile = path.join(dataRoot, 'state', 'rollback.json');
const current = path.join(installRoot, 'current');
const log = line => console.log(`[launcher] ${line}`);
let host = null;
let stopping = false;
let watched = null;   // a freshly flipped, not yet confirmed slot
let rollingBack = false;
let confirmTimer = null;

const readState = () => JSON.parse(fs.readFileSync(stateFile, 'utf8'));
const writeState = state => fs.writeFileSync(stateFile, JSON.stringify(state, null, 2));

function start() {
  const slot = readState().activeSlot;
  log(`starte Host für ${slot}`);
  host = spawn(agent[0], [...agent.slice(1), 'host', '--root', dataRoot, '--slot', path.join(installRoot, 'versions', slot)],
    { stdio: 'inherit', env: { ...process.env, EVRALIN_STOP_EVENT: 'Evralin-Launcher-Stop' } });
  host.on('exit', code => {
    log(`Host beendet mit ${code}`);
    if (!stopping && watched === slot && (rollingBack || (code !== 0 && code !== 10))) return flip(readState().previousSlot, true);
    if (stopping || code === 0) return process.exit(0);
    if (code === 10) {
      const request = JSON.parse(fs.readFileSync(flipFile, 'utf8'));
      return flip(request.targetSlot, request.reason === 'rollback');
    }
    if (code === 11) return process.exit(11);
    setTimeout(start, 2000);
  });
}

function flip(target, rollback) {
  const state = readState();
  const link = `${current}.new`;
  fs.rmSync(link, { force: true });
  fs.symlinkSync(path.join(installRoot, 'versions', target), link);
  fs.renameSync(link, current);
  const at = new Date().toISOString();
  if (rollback) {
    fs.writeFileSync(rollbackFile, JSON.stringify({ fromSlot: state.activeSlot, toSlot: target, everHealthy: state.lastFlipConfirmed, at }));
  }
  writeState({
    activeSlot: target, previousSlot: state.activeSlot, lastFlipAt: at, lastFlipConfirmed: false,
    flipHistory: [...(state.flipHistory || []), `${state.activeSlot}->${target}`],
  });
  fs.rmSync(flipFile, { force: true });
  log(`current → ${target}${rollback ? ' (Rollback)' : ''}`);
  watched = rollback ? null : target;
  rollingBack = false;
  start();
  confirmWhenHealthy(target);
}

function confirmWhenHealthy(slot) {
  const deadline = Date.now() + confirmTimeout * 1000;
  clearInterval(confirmTimer);
  confirmTimer = setInterval(() => {
    if (watched === slot && Date.now() > deadline) {
      log(`${slot} nach ${confirmTimeout} s nicht gesund — Rollback`);
      clearInterval(confirmTimer);
      rollingBack = true;
      return host.kill('SIGTERM');
    }
    try {
      const health = JSON.parse(fs.readFileSync(path.join(dataRoot, 'state', 'health.json'), 'utf8'));
      if (health.slot === slot && health.status === 'healthy') {
        writeState({ ...readState(), lastFlipConfirmed: true });
        log(`${slot} bestätigt`);
        watched = null;
        clearInterval(confirmTimer);
      }
    } catch { }
  }, 500);
}

for (const signal of ['SIGTERM', 'SIGINT']) {
  process.on(signal, () => { stopping = true; if (host) host.kill('SIGTERM'); else process.exit(0); });
}
start();
