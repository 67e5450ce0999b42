#!/usr/bin/env node
// Stand-in for mongodump (runs and tests only), see tools.js.
require('./tools')('mongodump');
