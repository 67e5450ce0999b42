#!/usr/bin/env node
// Stand-in for mongorestore (runs and tests only), see tools.js.
require('./tools')('mongorestore');
